// STAND-IN for the KoSIT validator (validator-*-standalone.jar), which can't be had here.
// It takes the same command line as the program builds it:
//   java -jar validator-stub.jar -s <scenario file> [other options] <xml file> -o <output folder> [-h]
// and does plain, real work: it checks that the file is well-formed XML and that it holds what each rule of
// the scenario file asks for (its own small format: one rule a line, "<XPath expression> | <message>",
// with the prefixes rsm, ram, udt and qdt of UN/CEFACT CII D16B). It writes <name>-report.xml (and
// <name>-report.html with -h) into the output folder, prints "Acceptable: N Rejected: M" and exits 1 on rejection.
import java.io.File;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Path;
import java.util.ArrayList;
import java.util.Iterator;
import java.util.List;
import javax.xml.XMLConstants;
import javax.xml.namespace.NamespaceContext;
import javax.xml.parsers.DocumentBuilderFactory;
import javax.xml.xpath.XPath;
import javax.xml.xpath.XPathConstants;
import javax.xml.xpath.XPathFactory;
import org.w3c.dom.Document;

public class Validator {
    static final String[][] NAMESPACES = {
        {"rsm", "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100"},
        {"ram", "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100"},
        {"udt", "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100"},
        {"qdt", "urn:un:unece:uncefact:data:standard:QualifiedDataType:100"}};

    public static void main(String[] args) throws Exception {
        String scenario = null, output = ".";
        boolean html = false;
        List<String> files = new ArrayList<>();
        for (int i = 0; i < args.length; i++) {
            switch (args[i]) {
                case "-s": scenario = args[++i]; break;
                case "-o": output = args[++i]; break;
                case "-h": html = true; break;
                default: if (!args[i].startsWith("-")) files.add(args[i]);
            }
        }
        if (scenario == null || files.isEmpty()) {
            System.out.println("usage: -s <scenario file> <xml file> ... -o <output folder> [-h]");
            System.exit(2);
        }
        List<String[]> rules = new ArrayList<>();
        for (String line : Files.readAllLines(Path.of(scenario), StandardCharsets.UTF_8)) {
            int bar = line.lastIndexOf('|');
            if (line.isBlank() || line.startsWith("#") || bar < 0) continue;
            rules.add(new String[] {line.substring(0, bar).trim(), line.substring(bar + 1).trim()});
        }
        Files.createDirectories(Path.of(output));

        int acceptable = 0, rejected = 0;
        for (String file : files) {
            List<String[]> results = check(file, rules);
            boolean valid = results.stream().allMatch(r -> r[0].equals("passed"));
            if (valid) acceptable++; else rejected++;
            String name = new File(file).getName().replaceFirst("\\.[^.]*$", "");
            StringBuilder xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            xml.append("<report file=\"").append(escape(file)).append("\" valid=\"").append(valid).append("\">\n");
            StringBuilder page = new StringBuilder("<!DOCTYPE html>\n<html><body><h1>").append(escape(name)).append(": ")
                .append(valid ? "acceptable" : "rejected").append("</h1><ul>\n");
            for (String[] r : results) {
                xml.append("  <rule status=\"").append(r[0]).append("\" test=\"").append(escape(r[1])).append("\">").append(escape(r[2])).append("</rule>\n");
                page.append("<li>").append(r[0]).append(": ").append(escape(r[2])).append("</li>\n");
            }
            Files.writeString(Path.of(output, name + "-report.xml"), xml.append("</report>\n"), StandardCharsets.UTF_8);
            if (html) Files.writeString(Path.of(output, name + "-report.html"), page.append("</ul></body></html>\n"), StandardCharsets.UTF_8);
        }
        System.out.println("Acceptable: " + acceptable + " Rejected: " + rejected);
        System.exit(rejected > 0 ? 1 : 0);
    }

    // Each rule's result: status, test, message
    static List<String[]> check(String file, List<String[]> rules) {
        List<String[]> results = new ArrayList<>();
        Document document;
        try {
            DocumentBuilderFactory factory = DocumentBuilderFactory.newInstance();
            factory.setNamespaceAware(true);
            factory.setFeature(XMLConstants.FEATURE_SECURE_PROCESSING, true);
            document = factory.newDocumentBuilder().parse(new File(file));
        } catch (Exception e) {
            results.add(new String[] {"failed", "well-formed", "The file is no well-formed XML: " + e.getMessage()});
            return results;
        }
        XPath xpath = XPathFactory.newInstance().newXPath();
        xpath.setNamespaceContext(new NamespaceContext() {
            public String getNamespaceURI(String prefix) {
                for (String[] ns : NAMESPACES) if (ns[0].equals(prefix)) return ns[1];
                return XMLConstants.NULL_NS_URI;
            }
            public String getPrefix(String uri) { return null; }
            public Iterator<String> getPrefixes(String uri) { return null; }
        });
        for (String[] rule : rules) {
            String status;
            try {
                status = (Boolean) xpath.evaluate("boolean(" + rule[0] + ")", document, XPathConstants.BOOLEAN) ? "passed" : "failed";
            } catch (Exception e) {
                status = "failed";
            }
            results.add(new String[] {status, rule[0], rule[1]});
        }
        return results;
    }

    static String escape(String s) {
        return s.replace("&", "&amp;").replace("<", "&lt;").replace(">", "&gt;").replace("\"", "&quot;");
    }
}
