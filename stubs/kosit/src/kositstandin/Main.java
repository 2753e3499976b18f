/*
 * Stand-in for the KoSIT validator (validator-1.6.2-standalone.jar) as XRechnungService calls it:
 *   java -jar validator-1.6.2-standalone.jar -s scenarios.xml -r REPOSITORY_DIR   (invoice XML on stdin)
 * This is a small replacement written for this project, not the KoSIT validator: it reads the
 * plain scenarios file of stubs/kosit/scenarios.xml (namespaces, scenarios with a match XPath
 * and rules with an XPath test and a message) and evaluates the rules with javax.xml.xpath.
 * No XML Schema or Schematron is run. -r is accepted and not needed.
 * For each document it writes NAME-report.xml into the working folder (NAME is "stdin" for
 * standard input, else the file name without extension):
 *   <report valid="true|false" scenario=".." document=".."><assessment><accept/> or <reject/></assessment>
 *   <message id="BR-.." level="error">text</message>...</report>
 * Exit code 0 when every document is accepted, 1 when one is rejected, 2 for a wrong call.
 */
package kositstandin;

import java.io.ByteArrayInputStream;
import java.io.ByteArrayOutputStream;
import java.io.File;
import java.io.InputStream;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.util.ArrayList;
import java.util.Collections;
import java.util.HashMap;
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

import org.w3c.dom.Document;
import org.w3c.dom.Element;
import org.w3c.dom.Node;
import org.xml.sax.helpers.DefaultHandler;

public final class Main {

    private final Map<String, String> namespaces = new HashMap<>();
    private final List<Element> scenarios = new ArrayList<>();
    private XPath xpath;

    public static void main(String[] args) {
        String scenariosPath = null;
        List<String> inputs = new ArrayList<>();
        for (int i = 0; i < args.length; i++) {
            if (("-s".equals(args[i]) || "--scenarios".equals(args[i])) && i + 1 < args.length) scenariosPath = args[++i];
            else if (("-r".equals(args[i]) || "--repository".equals(args[i])) && i + 1 < args.length) i++;
            else if (args[i].startsWith("-")) {
                System.err.println("Unknown option " + args[i]);
                System.exit(2);
            } else inputs.add(args[i]);
        }
        if (scenariosPath == null) {
            System.err.println("Usage: -s scenarios.xml [-r repository] [file.xml ...]  (without files the document is read from stdin)");
            System.exit(2);
        }
        try {
            Main validator = new Main(new File(scenariosPath));
            boolean allAccepted = true;
            if (inputs.isEmpty()) {
                allAccepted = validator.check("stdin", readAll(System.in));
            } else {
                for (String input : inputs) {
                    String name = new File(input).getName().replaceFirst("\\.[^.]*$", "");
                    allAccepted &= validator.check(name, Files.readAllBytes(new File(input).toPath()));
                }
            }
            System.exit(allAccepted ? 0 : 1);
        } catch (Exception e) {
            System.err.println("Validation could not run: " + e);
            System.exit(2);
        }
    }

    private Main(File scenariosFile) throws Exception {
        Document config = parse(Files.readAllBytes(scenariosFile.toPath()));
        for (Element ns : children(config.getDocumentElement(), "namespace")) {
            namespaces.put(ns.getAttribute("prefix"), ns.getTextContent().trim());
        }
        scenarios.addAll(children(config.getDocumentElement(), "scenario"));
        xpath = XPathFactory.newInstance().newXPath();
        xpath.setNamespaceContext(new NamespaceContext() {
            @Override
            public String getNamespaceURI(String prefix) {
                String uri = namespaces.get(prefix);
                return uri == null ? XMLConstants.NULL_NS_URI : uri;
            }

            @Override
            public String getPrefix(String namespaceURI) {
                return null;
            }

            @Override
            public Iterator<String> getPrefixes(String namespaceURI) {
                return Collections.<String>emptyList().iterator();
            }
        });
        // Every expression is compiled once up front, so a broken scenarios file fails loudly.
        for (Element scenario : scenarios) {
            xpath.compile(children(scenario, "match").get(0).getTextContent().trim());
            for (Element rule : children(scenario, "rule")) xpath.compile(rule.getAttribute("test"));
        }
    }

    /** Validates one document, writes its report and returns whether it was accepted. */
    private boolean check(String name, byte[] xml) throws Exception {
        List<String[]> messages = new ArrayList<>();
        String scenarioName = "";
        Document document = null;
        try {
            document = parse(xml);
        } catch (Exception e) {
            messages.add(new String[] { "XML", "Das Dokument ist kein wohlgeformtes XML: " + e.getMessage() });
        }
        if (document != null) {
            Element scenario = null;
            for (Element candidate : scenarios) {
                String match = children(candidate, "match").get(0).getTextContent().trim();
                if ((Boolean) xpath.evaluate(match, document, XPathConstants.BOOLEAN)) {
                    scenario = candidate;
                    break;
                }
            }
            if (scenario == null) {
                messages.add(new String[] { "SCENARIO", "Kein passendes Prüfszenario: Das Dokument ist keine XRechnung 3.0 in der CII-Syntax "
                        + "(Spezifikationskennung BT-24 passt nicht)." });
            } else {
                scenarioName = scenario.getAttribute("name");
                for (Element rule : children(scenario, "rule")) {
                    if (!(Boolean) xpath.evaluate(rule.getAttribute("test"), document, XPathConstants.BOOLEAN)) {
                        messages.add(new String[] { rule.getAttribute("id"), rule.getTextContent().trim() });
                    }
                }
            }
        }
        boolean accepted = messages.isEmpty();

        StringBuilder report = new StringBuilder();
        report.append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        report.append("<report valid=\"").append(accepted).append("\" scenario=\"").append(escape(scenarioName))
                .append("\" document=\"").append(escape(name)).append("\">\n");
        report.append("  <assessment>").append(accepted ? "<accept/>" : "<reject/>").append("</assessment>\n");
        for (String[] message : messages) {
            report.append("  <message id=\"").append(escape(message[0])).append("\" level=\"error\">")
                    .append(escape(message[1])).append("</message>\n");
        }
        report.append("</report>\n");
        File reportFile = new File(System.getProperty("user.dir"), name + "-report.xml");
        Files.write(reportFile.toPath(), report.toString().getBytes(StandardCharsets.UTF_8));

        System.out.println(name + ": " + (accepted ? "accept" : "reject")
                + (scenarioName.isEmpty() ? "" : " (" + scenarioName + ")") + ", report " + reportFile.getName());
        for (String[] message : messages) System.out.println("  " + message[1]);
        return accepted;
    }

    private static List<Element> children(Element parent, String localName) {
        List<Element> found = new ArrayList<>();
        for (Node node = parent.getFirstChild(); node != null; node = node.getNextSibling()) {
            if (node instanceof Element && localName.equals(node.getLocalName())) found.add((Element) node);
        }
        return found;
    }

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

    private static byte[] readAll(InputStream in) throws Exception {
        ByteArrayOutputStream buffer = new ByteArrayOutputStream();
        byte[] chunk = new byte[8192];
        for (int read; (read = in.read(chunk)) > 0;) buffer.write(chunk, 0, read);
        return buffer.toByteArray();
    }

    private static String escape(String text) {
        return text.replace("&", "&amp;").replace("<", "&lt;").replace(">", "&gt;").replace("\"", "&quot;");
    }
}
