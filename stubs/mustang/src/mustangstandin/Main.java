/*
 * Stand-in for the Mustang CLI (Mustang-CLI-2.24.0.jar) as the add-in calls it:
 *   java -jar Mustang-CLI-2.24.0.jar --action validate --source FILE [--no-notices] [--disable-file-logging]
 * This is a small replacement written for this project, not the Mustang tool and no veraPDF:
 * it checks the PDF/A-3 markers of a ZUGFeRD/Factur-X PDF and the embedded CII invoice (required
 * parts and sums) with Debian's PDFBox 2 and the JDK's XML/XPath classes.
 * Output on stdout: <validation> with <info>/<error> lines and <summary status="valid"/> or
 * <summary status="invalid"/>; exit code 0 when valid, 1 when not, 2 for a wrong call.
 * A valid result never contains the word "invalid" (ZugferdService.IsValidationSuccessful).
 */
package mustangstandin;

import java.io.ByteArrayInputStream;
import java.io.File;
import java.math.BigDecimal;
import java.math.RoundingMode;
import java.nio.file.Files;
import java.util.ArrayList;
import java.util.Arrays;
import java.util.Iterator;
import java.util.List;
import java.util.Map;

import javax.xml.XMLConstants;
import javax.xml.namespace.NamespaceContext;
import javax.xml.parsers.DocumentBuilder;
import javax.xml.parsers.DocumentBuilderFactory;
import javax.xml.xpath.XPath;
import javax.xml.xpath.XPathConstants;
import javax.xml.xpath.XPathFactory;

import org.apache.pdfbox.cos.COSArray;
import org.apache.pdfbox.cos.COSBase;
import org.apache.pdfbox.cos.COSName;
import org.apache.pdfbox.cos.COSObject;
import org.apache.pdfbox.pdmodel.PDDocument;
import org.apache.pdfbox.pdmodel.PDDocumentCatalog;
import org.apache.pdfbox.pdmodel.PDDocumentNameDictionary;
import org.apache.pdfbox.pdmodel.common.PDNameTreeNode;
import org.apache.pdfbox.pdmodel.common.filespecification.PDComplexFileSpecification;
import org.apache.pdfbox.pdmodel.common.filespecification.PDEmbeddedFile;
import org.apache.pdfbox.pdmodel.graphics.color.PDOutputIntent;
import org.w3c.dom.Document;
import org.w3c.dom.Element;
import org.w3c.dom.Node;
import org.w3c.dom.NodeList;
import org.xml.sax.helpers.DefaultHandler;

public final class Main {

    private static final List<String> INVOICE_NAMES = Arrays.asList("factur-x.xml", "zugferd-invoice.xml", "xrechnung.xml");
    private static final List<String> FX_NAMESPACES = Arrays.asList(
            "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#",
            "urn:zugferd:pdfa:CrossIndustryDocument:invoice:2p0#",
            "urn:ferd:pdfa:CrossIndustryDocument:invoice:1p0#");
    private static final String PDFAID_NS = "http://www.aiim.org/pdfa/ns/id/";
    private static final String RSM = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private static final String RAM = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private static final String UDT = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";

    private final StringBuilder report = new StringBuilder();
    private int errors;

    public static void main(String[] args) {
        // PDFBox logs through commons-logging; its warnings must not reach the caller's output.
        System.setProperty("org.apache.commons.logging.Log", "org.apache.commons.logging.impl.NoOpLog");
        String action = null;
        String source = null;
        for (int i = 0; i < args.length; i++) {
            if ("--action".equals(args[i]) && i + 1 < args.length) action = args[++i];
            else if ("--source".equals(args[i]) && i + 1 < args.length) source = args[++i];
            // Other options (--no-notices, --disable-file-logging, ...) change nothing here.
        }
        if (!"validate".equals(action) || source == null) {
            System.err.println("Usage: --action validate --source <file.pdf|file.xml>");
            System.exit(2);
        }
        Main validator = new Main();
        boolean valid = validator.validate(new File(source));
        System.out.print(validator.report);
        System.out.flush();
        System.exit(valid ? 0 : 1);
    }

    private boolean validate(File source) {
        report.append("<validation>\n");
        byte[] xml = null;
        try {
            byte[] head = new byte[5];
            int read;
            try (java.io.InputStream in = Files.newInputStream(source.toPath())) {
                read = in.read(head);
            }
            if (read == 5 && new String(head, "ISO-8859-1").equals("%PDF-")) {
                report.append("<pdf>\n");
                xml = checkPdf(source);
                report.append("</pdf>\n");
            } else {
                xml = Files.readAllBytes(source.toPath());
            }
        } catch (Exception e) {
            error("file", "The source file cannot be read: " + e.getMessage());
        }
        if (xml != null) {
            report.append("<xml>\n");
            try {
                checkInvoice(xml);
            } catch (RuntimeException e) {
                error("xml", "The invoice XML cannot be checked: " + e);
            }
            report.append("</xml>\n");
        }
        boolean valid = errors == 0;
        report.append("<summary status=\"").append(valid ? "valid" : "invalid").append("\"/>\n");
        report.append("</validation>\n");
        return valid;
    }

    // ---- PDF/A-3 and attachment -------------------------------------------------------------

    /** Checks the PDF/A-3 markers and returns the embedded invoice XML, or null. */
    private byte[] checkPdf(File source) {
        try (PDDocument document = PDDocument.load(source)) {
            PDDocumentCatalog catalog = document.getDocumentCatalog();
            String xmpFileName = checkXmp(catalog);

            List<PDOutputIntent> intents = catalog.getOutputIntents();
            if (intents.isEmpty() || intents.get(0).getDestOutputIntent() == null) {
                error("pdfa", "No output intent with an ICC profile (PDF/A requires one).");
            } else {
                info("Output intent with ICC profile present.");
            }

            String name = null;
            PDComplexFileSpecification spec = null;
            PDDocumentNameDictionary names = catalog.getNames();
            if (names != null && names.getEmbeddedFiles() != null) {
                List<Object[]> found = new ArrayList<>();
                collect(names.getEmbeddedFiles(), found);
                for (Object[] entry : found) {
                    if (INVOICE_NAMES.contains(((String) entry[0]).toLowerCase())) {
                        name = (String) entry[0];
                        spec = (PDComplexFileSpecification) entry[1];
                    }
                }
            }
            if (spec == null || spec.getEmbeddedFile() == null) {
                error("attachment", "No embedded invoice (factur-x.xml, zugferd-invoice.xml or xrechnung.xml).");
                return null;
            }
            info("Embedded invoice " + name + " found.");
            COSBase relationship = spec.getCOSObject().getDictionaryObject(COSName.getPDFName("AFRelationship"));
            if (!(relationship instanceof COSName)) error("attachment", "The embedded invoice has no /AFRelationship.");
            else info("AFRelationship " + ((COSName) relationship).getName() + ".");
            if (!isInAssociatedFiles(catalog, spec)) error("attachment", "The embedded invoice is missing from the catalog's /AF array.");
            PDEmbeddedFile file = spec.getEmbeddedFile();
            if (file.getSubtype() == null) error("attachment", "The embedded invoice has no MIME subtype.");
            if (xmpFileName != null && !xmpFileName.equalsIgnoreCase(name)) {
                error("xmp", "XMP DocumentFileName '" + xmpFileName + "' does not name the embedded file '" + name + "'.");
            }
            return file.toByteArray();
        } catch (Exception e) {
            error("pdf", "The PDF cannot be read: " + e.getMessage());
            return null;
        }
    }

    /** Checks pdfaid:part = 3 and returns the Factur-X/ZUGFeRD DocumentFileName from the XMP, or null. */
    private String checkXmp(PDDocumentCatalog catalog) throws Exception {
        if (catalog.getMetadata() == null) {
            error("xmp", "No XMP metadata in the catalog.");
            return null;
        }
        Document xmp = parse(catalog.getMetadata().toByteArray());
        String part = xmpValue(xmp, PDFAID_NS, "part");
        String conformance = xmpValue(xmp, PDFAID_NS, "conformance");
        if (!"3".equals(part)) error("pdfa", "XMP pdfaid:part is '" + (part == null ? "" : part) + "', expected 3.");
        else if (conformance == null || !Arrays.asList("A", "B", "U").contains(conformance)) {
            error("pdfa", "XMP pdfaid:conformance is missing or not A, B or U.");
        } else info("PDF/A-3" + conformance + " identification in the XMP metadata.");
        for (String ns : FX_NAMESPACES) {
            String fileName = xmpValue(xmp, ns, "DocumentFileName");
            if (fileName != null) {
                info("XMP Factur-X/ZUGFeRD schema: " + fileName + ", " + xmpValue(xmp, ns, "ConformanceLevel") + ".");
                return fileName;
            }
        }
        error("xmp", "No Factur-X/ZUGFeRD extension schema (DocumentFileName) in the XMP metadata.");
        return null;
    }

    /** An XMP simple property, written either as element or as attribute of rdf:Description. */
    private static String xmpValue(Document xmp, String ns, String name) {
        NodeList elements = xmp.getElementsByTagNameNS(ns, name);
        if (elements.getLength() > 0) return elements.item(0).getTextContent().trim();
        NodeList descriptions = xmp.getElementsByTagNameNS("*", "Description");
        for (int i = 0; i < descriptions.getLength(); i++) {
            Element description = (Element) descriptions.item(i);
            if (description.hasAttributeNS(ns, name)) return description.getAttributeNS(ns, name).trim();
        }
        return null;
    }

    private static void collect(PDNameTreeNode<PDComplexFileSpecification> node, List<Object[]> found) throws Exception {
        Map<String, PDComplexFileSpecification> names = node.getNames();
        if (names != null) {
            for (Map.Entry<String, PDComplexFileSpecification> entry : names.entrySet()) {
                found.add(new Object[] { entry.getKey(), entry.getValue() });
            }
        }
        if (node.getKids() != null) {
            for (PDNameTreeNode<PDComplexFileSpecification> kid : node.getKids()) collect(kid, found);
        }
    }

    private static boolean isInAssociatedFiles(PDDocumentCatalog catalog, PDComplexFileSpecification spec) {
        COSBase af = catalog.getCOSObject().getDictionaryObject(COSName.getPDFName("AF"));
        if (!(af instanceof COSArray)) return false;
        for (Iterator<COSBase> it = ((COSArray) af).iterator(); it.hasNext();) {
            COSBase item = it.next();
            if (item instanceof COSObject) item = ((COSObject) item).getObject();
            if (item == spec.getCOSObject()) return true;
        }
        return false;
    }

    // ---- CII invoice --------------------------------------------------------------------------

    private XPath xpath;
    private Node root;

    private void checkInvoice(byte[] xml) {
        Document document;
        try {
            document = parse(xml);
        } catch (Exception e) {
            error("xml", "The invoice XML is not well-formed: " + e.getMessage());
            return;
        }
        root = document.getDocumentElement();
        if (!RSM.equals(root.getNamespaceURI()) || !"CrossIndustryInvoice".equals(root.getLocalName())) {
            error("xml", "The invoice is not a UN/CEFACT CII document (rsm:CrossIndustryInvoice).");
            return;
        }
        xpath = XPathFactory.newInstance().newXPath();
        xpath.setNamespaceContext(new CiiNamespaces());
        info("CII invoice, guideline " + text("rsm:ExchangedDocumentContext/ram:GuidelineSpecifiedDocumentContextParameter/ram:ID") + ".");

        required("rsm:ExchangedDocument/ram:ID", "invoice number (ExchangedDocument ID)");
        required("rsm:ExchangedDocument/ram:TypeCode", "document type code (TypeCode)");
        required("rsm:ExchangedDocument/ram:IssueDateTime/udt:DateTimeString", "issue date (IssueDateTime)");
        String agreement = "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/";
        required(agreement + "ram:SellerTradeParty/ram:Name", "seller name");
        required(agreement + "ram:BuyerTradeParty/ram:Name", "buyer name");
        String settlement = "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/";
        String currency = required(settlement + "ram:InvoiceCurrencyCode", "invoice currency code");

        NodeList lines = nodes("rsm:SupplyChainTradeTransaction/ram:IncludedSupplyChainTradeLineItem", root);
        if (lines.getLength() == 0) error("xml", "The invoice has no line (IncludedSupplyChainTradeLineItem).");
        BigDecimal lineSum = BigDecimal.ZERO;
        for (int i = 0; i < lines.getLength(); i++) {
            BigDecimal amount = amount("ram:SpecifiedLineTradeSettlement/ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount", lines.item(i));
            if (amount == null) {
                error("xml", "Line " + (i + 1) + " has no net amount (LineTotalAmount).");
                lineSum = null;
            } else if (lineSum != null) {
                lineSum = lineSum.add(amount);
            }
        }

        String summation = settlement + "ram:SpecifiedTradeSettlementHeaderMonetarySummation";
        String sums = summation + "/";
        if (nodes(summation, root).getLength() == 0) {
            error("xml", "The monetary summation (SpecifiedTradeSettlementHeaderMonetarySummation) is missing.");
            return;
        }
        BigDecimal lineTotal = requiredAmount(sums + "ram:LineTotalAmount", "LineTotalAmount");
        BigDecimal basis = requiredAmount(sums + "ram:TaxBasisTotalAmount", "TaxBasisTotalAmount");
        BigDecimal grand = requiredAmount(sums + "ram:GrandTotalAmount", "GrandTotalAmount");
        BigDecimal due = requiredAmount(sums + "ram:DuePayableAmount", "DuePayableAmount");
        BigDecimal allowances = sum(sums + "ram:AllowanceTotalAmount");
        BigDecimal charges = sum(sums + "ram:ChargeTotalAmount");
        BigDecimal prepaid = sum(sums + "ram:TotalPrepaidAmount");
        BigDecimal rounding = sum(sums + "ram:RoundingAmount");
        // The VAT total in the invoice currency (a second one may be given in the tax currency).
        BigDecimal taxTotal = sum(sums + (currency.isEmpty() ? "ram:TaxTotalAmount[1]"
                : "ram:TaxTotalAmount[not(@currencyID) or @currencyID = '" + currency.replace("'", "") + "']"));

        if (lineSum != null && lineTotal != null) {
            same(lineSum, lineTotal, "Sum of line net amounts " + lineSum + " differs from LineTotalAmount " + lineTotal + ".");
        }
        if (lineTotal != null && basis != null && allowances != null && charges != null) {
            same(lineTotal.subtract(allowances).add(charges), basis,
                    "LineTotalAmount - AllowanceTotalAmount + ChargeTotalAmount differs from TaxBasisTotalAmount " + basis + ".");
        }
        if (basis != null && taxTotal != null && grand != null) {
            same(basis.add(taxTotal), grand, "TaxBasisTotalAmount + TaxTotalAmount (" + basis.add(taxTotal) + ") differs from GrandTotalAmount " + grand + ".");
        }
        if (grand != null && prepaid != null && rounding != null && due != null) {
            same(grand.subtract(prepaid).add(rounding), due,
                    "GrandTotalAmount - TotalPrepaidAmount (" + grand.subtract(prepaid).add(rounding) + ") differs from DuePayableAmount " + due + ".");
        }

        NodeList taxes = nodes(settlement + "ram:ApplicableTradeTax", root);
        BigDecimal taxSum = BigDecimal.ZERO;
        for (int i = 0; i < taxes.getLength(); i++) {
            Node tax = taxes.item(i);
            BigDecimal calculated = amount("ram:CalculatedAmount", tax);
            BigDecimal taxBasis = amount("ram:BasisAmount", tax);
            BigDecimal rate = amount("ram:RateApplicablePercent", tax);
            if (calculated == null || taxBasis == null) {
                error("xml", "VAT breakdown " + (i + 1) + " lacks CalculatedAmount or BasisAmount.");
                taxSum = null;
                continue;
            }
            if (taxSum != null) taxSum = taxSum.add(calculated);
            BigDecimal expected = taxBasis.multiply(rate == null ? BigDecimal.ZERO : rate).movePointLeft(2);
            same(expected, calculated, "VAT breakdown " + (i + 1) + ": " + taxBasis + " x " + rate + " % is "
                    + cents(expected) + ", not " + calculated + ".");
        }
        if (taxSum != null && taxTotal != null) {
            same(taxSum, taxTotal, "Sum of VAT breakdown amounts " + taxSum + " differs from TaxTotalAmount " + taxTotal + ".");
        }
        if (errors == 0) info("Required invoice parts present and all sums add up.");
    }

    private String text(String path) {
        try {
            return ((String) xpath.evaluate(path, root, XPathConstants.STRING)).trim();
        } catch (Exception e) {
            return "";
        }
    }

    private NodeList nodes(String path, Node context) {
        try {
            return (NodeList) xpath.evaluate(path, context, XPathConstants.NODESET);
        } catch (Exception e) {
            throw new IllegalStateException(e);
        }
    }

    private String required(String path, String what) {
        String value = text(path);
        if (value.isEmpty()) error("xml", "Required " + what + " is missing.");
        return value;
    }

    /** The first amount at path below context; null when absent or not a number (then reported). */
    private BigDecimal amount(String path, Node context) {
        NodeList found = nodes(path, context);
        if (found.getLength() == 0) return null;
        String value = found.item(0).getTextContent().trim();
        try {
            return new BigDecimal(value);
        } catch (NumberFormatException e) {
            error("xml", path + " is not a number: '" + value + "'.");
            return null;
        }
    }

    private BigDecimal requiredAmount(String path, String what) {
        BigDecimal value = amount(path, root);
        if (value == null) error("xml", "Required " + what + " is missing.");
        return value;
    }

    /** Sum of all amounts at path (0 when there are none); null if one is not a number. */
    private BigDecimal sum(String path) {
        NodeList found = nodes(path, root);
        BigDecimal total = BigDecimal.ZERO;
        for (int i = 0; i < found.getLength(); i++) {
            String value = found.item(i).getTextContent().trim();
            try {
                total = total.add(new BigDecimal(value));
            } catch (NumberFormatException e) {
                error("xml", path + " is not a number: '" + value + "'.");
                return null;
            }
        }
        return total;
    }

    private static BigDecimal cents(BigDecimal value) {
        return value.setScale(2, RoundingMode.HALF_UP);
    }

    private void same(BigDecimal actual, BigDecimal expected, String message) {
        if (cents(actual).compareTo(cents(expected)) != 0) error("calculation", message);
    }

    // ---- helpers ------------------------------------------------------------------------------

    private static Document parse(byte[] xml) throws Exception {
        DocumentBuilderFactory factory = DocumentBuilderFactory.newInstance();
        factory.setNamespaceAware(true);
        factory.setFeature("http://apache.org/xml/features/disallow-doctype-decl", true);
        factory.setFeature(XMLConstants.FEATURE_SECURE_PROCESSING, true);
        DocumentBuilder builder = factory.newDocumentBuilder();
        // Parse errors become the exception's message only; nothing is printed on stderr.
        builder.setErrorHandler(new DefaultHandler());
        return builder.parse(new ByteArrayInputStream(xml));
    }

    private void info(String message) {
        report.append("  <info>").append(escape(message)).append("</info>\n");
    }

    private void error(String type, String message) {
        errors++;
        report.append("  <error type=\"").append(type).append("\">").append(escape(message)).append("</error>\n");
    }

    private static String escape(String text) {
        return String.valueOf(text).replace("&", "&amp;").replace("<", "&lt;").replace(">", "&gt;").replace("\"", "&quot;");
    }

    private static final class CiiNamespaces implements NamespaceContext {
        @Override
        public String getNamespaceURI(String prefix) {
            if ("rsm".equals(prefix)) return RSM;
            if ("ram".equals(prefix)) return RAM;
            if ("udt".equals(prefix)) return UDT;
            return XMLConstants.NULL_NS_URI;
        }

        @Override
        public String getPrefix(String namespaceURI) {
            return null;
        }

        @Override
        public Iterator<String> getPrefixes(String namespaceURI) {
            return null;
        }
    }
}
