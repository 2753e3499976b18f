package de.ixletia.erechnung;

import java.awt.color.ColorSpace;
import java.awt.color.ICC_Profile;
import java.io.ByteArrayInputStream;
import java.io.ByteArrayOutputStream;
import java.io.File;
import java.nio.file.Files;
import java.nio.file.StandardCopyOption;
import java.util.Calendar;
import java.util.Collections;
import java.util.TimeZone;

import javax.xml.XMLConstants;
import javax.xml.parsers.DocumentBuilder;
import javax.xml.parsers.DocumentBuilderFactory;

import org.apache.pdfbox.cos.COSArray;
import org.apache.pdfbox.cos.COSName;
import org.apache.pdfbox.pdmodel.PDDocument;
import org.apache.pdfbox.pdmodel.PDDocumentCatalog;
import org.apache.pdfbox.pdmodel.PDDocumentInformation;
import org.apache.pdfbox.pdmodel.PDDocumentNameDictionary;
import org.apache.pdfbox.pdmodel.PDEmbeddedFilesNameTreeNode;
import org.apache.pdfbox.pdmodel.common.PDMetadata;
import org.apache.pdfbox.pdmodel.common.filespecification.PDComplexFileSpecification;
import org.apache.pdfbox.pdmodel.common.filespecification.PDEmbeddedFile;
import org.apache.pdfbox.pdmodel.graphics.color.PDOutputIntent;
import org.apache.xmpbox.XMPMetadata;
import org.apache.xmpbox.schema.AdobePDFSchema;
import org.apache.xmpbox.schema.DublinCoreSchema;
import org.apache.xmpbox.schema.PDFAExtensionSchema;
import org.apache.xmpbox.schema.PDFAIdentificationSchema;
import org.apache.xmpbox.schema.XMPBasicSchema;
import org.apache.xmpbox.schema.XMPSchema;
import org.apache.xmpbox.type.ArrayProperty;
import org.apache.xmpbox.type.Cardinality;
import org.apache.xmpbox.type.PDFAPropertyType;
import org.apache.xmpbox.type.PDFASchemaType;
import org.apache.xmpbox.xml.XmpSerializer;
import org.w3c.dom.Document;
import org.w3c.dom.Element;
import org.w3c.dom.NodeList;
import org.xml.sax.helpers.DefaultHandler;

/**
 * The add-in's PDF/A-3 helper. ZugferdService.Combine starts it as
 * {@code java -cp <tools/java-helper>:<Mustang jar> de.ixletia.erechnung.AzZugferdCombiner source.pdf invoice.xml output.pdf}.
 * It embeds the CII invoice XML as factur-x.xml (Names tree and catalog /AF, AFRelationship
 * Alternative), writes PDF/A-3B XMP metadata with the Factur-X extension schema and adds an sRGB
 * output intent. Exit code 0 on success; on any failure a message goes to stderr and the exit code
 * is 1 (2 for wrong arguments).
 */
public final class AzZugferdCombiner {

    private static final String ATTACHMENT_NAME = "factur-x.xml";
    private static final String FX_NS = "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#";
    private static final String CII_NS = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private static final String RAM_NS = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private static final String PRODUCER = "TabellenFaktura";

    private AzZugferdCombiner() {
    }

    public static void main(String[] args) {
        // PDFBox logs through commons-logging; keep its warnings out of the caller's output.
        System.setProperty("org.apache.commons.logging.Log", "org.apache.commons.logging.impl.NoOpLog");
        if (args.length != 3) {
            System.err.println("Aufruf: AzZugferdCombiner <quelle.pdf> <rechnung.xml> <ausgabe.pdf>");
            System.exit(2);
        }
        try {
            combine(new File(args[0]), new File(args[1]), new File(args[2]));
            System.out.println("PDF/A-3 mit eingebetteter " + ATTACHMENT_NAME + " geschrieben: " + args[2]);
            System.exit(0);
        } catch (Throwable e) {
            System.err.println("PDF/A-3-Erzeugung fehlgeschlagen: " + e);
            System.exit(1);
        }
    }

    static void combine(File sourcePdf, File sourceXml, File outputPdf) throws Exception {
        if (!sourcePdf.isFile()) throw new IllegalArgumentException("PDF nicht gefunden: " + sourcePdf);
        if (!sourceXml.isFile()) throw new IllegalArgumentException("XML nicht gefunden: " + sourceXml);
        byte[] xml = Files.readAllBytes(sourceXml.toPath());
        Document invoice = parseInvoice(xml);
        String guideline = ciiText(invoice, "GuidelineSpecifiedDocumentContextParameter", "ID");
        String invoiceNumber = ciiText(invoice, "ExchangedDocument", "ID");
        String conformance = guideline.toLowerCase().contains("xrechnung") ? "XRECHNUNG" : "EN 16931";

        // PDF/A dates carry whole seconds, so Info and XMP stay identical.
        Calendar now = Calendar.getInstance(TimeZone.getDefault());
        now.set(Calendar.MILLISECOND, 0);

        try (PDDocument document = PDDocument.load(sourcePdf)) {
            document.getDocument().setVersion(1.7f);
            PDDocumentCatalog catalog = document.getDocumentCatalog();
            embedInvoice(document, catalog, xml, now);

            PDDocumentInformation info = document.getDocumentInformation();
            String title = info.getTitle();
            if (title == null || title.trim().isEmpty()) {
                title = invoiceNumber.isEmpty() ? outputPdf.getName() : "Rechnung " + invoiceNumber;
            }
            info.setTitle(title);
            info.setCreator(PRODUCER);
            info.setProducer(PRODUCER);
            if (info.getCreationDate() == null) info.setCreationDate(now);
            Calendar created = info.getCreationDate();
            info.setModificationDate(now);

            XMPMetadata xmp = buildXmp(info, title, created, now, conformance);
            ByteArrayOutputStream packet = new ByteArrayOutputStream();
            new XmpSerializer().serialize(xmp, packet, true);
            PDMetadata metadata = new PDMetadata(document);
            metadata.importXMPMetadata(packet.toByteArray());
            catalog.setMetadata(metadata);

            if (catalog.getOutputIntents().isEmpty()) {
                byte[] icc = ICC_Profile.getInstance(ColorSpace.CS_sRGB).getData();
                PDOutputIntent intent = new PDOutputIntent(document, new ByteArrayInputStream(icc));
                intent.setInfo("sRGB IEC61966-2.1");
                intent.setOutputCondition("sRGB IEC61966-2.1");
                intent.setOutputConditionIdentifier("sRGB IEC61966-2.1");
                intent.setRegistryName("http://www.color.org");
                catalog.addOutputIntent(intent);
            }

            // Written beside the target first, so the source may also be the target.
            File parent = outputPdf.getAbsoluteFile().getParentFile();
            if (parent != null) parent.mkdirs();
            File temporary = File.createTempFile("combine-", ".pdf", parent);
            try {
                document.save(temporary);
                Files.move(temporary.toPath(), outputPdf.toPath(), StandardCopyOption.REPLACE_EXISTING);
            } finally {
                temporary.delete();
            }
        }
    }

    private static Document parseInvoice(byte[] xml) throws Exception {
        DocumentBuilderFactory factory = DocumentBuilderFactory.newInstance();
        factory.setNamespaceAware(true);
        factory.setFeature("http://apache.org/xml/features/disallow-doctype-decl", true);
        factory.setFeature(XMLConstants.FEATURE_SECURE_PROCESSING, true);
        DocumentBuilder builder = factory.newDocumentBuilder();
        // Parse errors become the exception's message only; nothing is printed on stderr.
        builder.setErrorHandler(new DefaultHandler());
        Document document = builder.parse(new ByteArrayInputStream(xml));
        Element root = document.getDocumentElement();
        if (!"CrossIndustryInvoice".equals(root.getLocalName()) || !CII_NS.equals(root.getNamespaceURI())) {
            throw new IllegalArgumentException("Die XML-Datei ist keine CII-Rechnung (rsm:CrossIndustryInvoice).");
        }
        return document;
    }

    /** Text of the first ram:child below the first element named parent (any namespace), or "". */
    private static String ciiText(Document document, String parent, String child) {
        NodeList parents = document.getElementsByTagNameNS("*", parent);
        if (parents.getLength() == 0) return "";
        NodeList children = ((Element) parents.item(0)).getElementsByTagNameNS(RAM_NS, child);
        return children.getLength() == 0 ? "" : children.item(0).getTextContent().trim();
    }

    private static void embedInvoice(PDDocument document, PDDocumentCatalog catalog, byte[] xml, Calendar now) throws Exception {
        PDEmbeddedFile file = new PDEmbeddedFile(document, new ByteArrayInputStream(xml));
        file.setSubtype("text/xml");
        file.setSize(xml.length);
        file.setCreationDate(now);
        file.setModDate(now);

        PDComplexFileSpecification spec = new PDComplexFileSpecification();
        spec.setFile(ATTACHMENT_NAME);
        spec.setFileUnicode(ATTACHMENT_NAME);
        spec.setFileDescription("Factur-X/ZUGFeRD-Rechnung");
        spec.setEmbeddedFile(file);
        spec.setEmbeddedFileUnicode(file);
        spec.getCOSObject().setName(COSName.getPDFName("AFRelationship"), "Alternative");

        // The invoice becomes the document's only attachment (earlier ones are dropped).
        PDEmbeddedFilesNameTreeNode tree = new PDEmbeddedFilesNameTreeNode();
        tree.setNames(Collections.singletonMap(ATTACHMENT_NAME, spec));
        PDDocumentNameDictionary names = catalog.getNames();
        if (names == null) names = new PDDocumentNameDictionary(catalog);
        names.setEmbeddedFiles(tree);
        catalog.setNames(names);

        COSArray associated = new COSArray();
        associated.add(spec);
        catalog.getCOSObject().setItem(COSName.getPDFName("AF"), associated);
    }

    private static XMPMetadata buildXmp(PDDocumentInformation info, String title, Calendar created, Calendar modified,
            String conformance) throws Exception {
        XMPMetadata xmp = XMPMetadata.createXMPMetadata();

        PDFAIdentificationSchema pdfaid = xmp.createAndAddPFAIdentificationSchema();
        pdfaid.setPart(3);
        pdfaid.setConformance("B");

        // Everything in the Info dictionary has its XMP twin (PDF/A requires them to agree).
        DublinCoreSchema dc = xmp.createAndAddDublinCoreSchema();
        dc.setTitle(title);
        dc.setFormat("application/pdf");
        if (notEmpty(info.getAuthor())) dc.addCreator(info.getAuthor());
        if (notEmpty(info.getSubject())) dc.addDescription(null, info.getSubject());

        XMPBasicSchema basic = xmp.createAndAddXMPBasicSchema();
        basic.setCreatorTool(PRODUCER);
        basic.setCreateDate(created);
        basic.setModifyDate(modified);
        basic.setMetadataDate(modified);

        AdobePDFSchema pdf = xmp.createAndAddAdobePDFSchema();
        pdf.setProducer(PRODUCER);
        if (notEmpty(info.getKeywords())) pdf.setKeywords(info.getKeywords());

        XMPSchema fx = new XMPSchema(xmp, FX_NS, "fx");
        fx.setTextPropertyValue("DocumentFileName", ATTACHMENT_NAME);
        fx.setTextPropertyValue("DocumentType", "INVOICE");
        fx.setTextPropertyValue("Version", "1.0");
        fx.setTextPropertyValue("ConformanceLevel", conformance);
        xmp.addSchema(fx);

        // PDF/A only allows custom schemas that are described in the pdfaExtension schema.
        PDFAExtensionSchema extension = xmp.createAndAddPDFAExtensionSchemaWithDefaultNS();
        extension.addNamespace("http://www.aiim.org/pdfa/ns/schema#", "pdfaSchema");
        extension.addNamespace("http://www.aiim.org/pdfa/ns/property#", "pdfaProperty");
        ArrayProperty schemas = extension.createArrayProperty("schemas", Cardinality.Bag);
        PDFASchemaType schema = new PDFASchemaType(xmp);
        schema.addProperty(schema.createTextType("schema", "Factur-X PDFA Extension Schema"));
        schema.addProperty(schema.createTextType("namespaceURI", FX_NS));
        schema.addProperty(schema.createTextType("prefix", "fx"));
        ArrayProperty properties = schema.createArrayProperty("property", Cardinality.Seq);
        addPropertyDescription(xmp, properties, "DocumentFileName", "Name of the embedded XML invoice file");
        addPropertyDescription(xmp, properties, "DocumentType", "Type of the hybrid document");
        addPropertyDescription(xmp, properties, "Version", "Version of the Factur-X XML schema");
        addPropertyDescription(xmp, properties, "ConformanceLevel", "Conformance level of the embedded invoice");
        schema.addProperty(properties);
        schemas.getContainer().addProperty(schema);
        extension.addProperty(schemas);
        return xmp;
    }

    private static void addPropertyDescription(XMPMetadata xmp, ArrayProperty properties, String name, String description) {
        PDFAPropertyType property = new PDFAPropertyType(xmp);
        property.addProperty(property.createTextType("name", name));
        property.addProperty(property.createTextType("valueType", "Text"));
        property.addProperty(property.createTextType("category", "external"));
        property.addProperty(property.createTextType("description", description));
        properties.getContainer().addProperty(property);
    }

    private static boolean notEmpty(String value) {
        return value != null && !value.trim().isEmpty();
    }
}
