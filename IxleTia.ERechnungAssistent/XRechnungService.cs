/*
 * Checks an XRechnung file with the KoSIT validator JAR, run on a bundled Java runtime, and turns
 * the report into a pass/fail result with a readable summary. The constructor fixes all tool paths
 * relative to the folder of the running assembly. Validate calls CheckRuntime first, then hands
 * the invoice text to ZugferdService.Run together with a fresh temporary folder. Afterwards it
 * parses the first report found in that folder and deletes the folder. XRechnungValidationResult
 * carries the verdict, the process result, the raw report and the summary.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// IsValid starts false, and ReportXml and Summary start as "", so a run without a report still
    /// yields a usable, negative result.
    /// </summary>
    internal sealed class XRechnungValidationResult
    {
        public bool IsValid;
        public ProcessResult Process;
        public string ReportXml = "";
        public string Summary = "";
    }

    internal sealed class XRechnungService
    {
        private readonly string javaPath;
        private readonly string validatorPath;
        private readonly string scenariosPath;

        public XRechnungService()
        {
            // Tool paths hang off the add-in's own install folder, not the working directory of
            // the host process.
            string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            javaPath = Path.Combine(baseDir, "runtime", "java", "bin", "java.exe");
            validatorPath = Path.Combine(baseDir, "tools", "xrechnung-validator", "validator-1.6.2-standalone.jar");
            scenariosPath = Path.Combine(baseDir, "tools", "xrechnung-validator", "configuration", "scenarios.xml");
        }

        /// <summary>
        /// Throws FileNotFoundException for the first missing piece, checked in this order: Java
        /// runtime, validator JAR, scenario configuration.
        /// </summary>
        public void CheckRuntime()
        {
            if (!File.Exists(javaPath))
            {
                throw new FileNotFoundException("Die mitgelieferte Java-Laufzeit wurde nicht gefunden.", javaPath);
            }
            if (!File.Exists(validatorPath))
            {
                throw new FileNotFoundException("Der offizielle XRechnung-Validator wurde nicht gefunden.", validatorPath);
            }
            if (!File.Exists(scenariosPath))
            {
                throw new FileNotFoundException("Die offizielle XRechnung-Prüfkonfiguration wurde nicht gefunden.", scenariosPath);
            }
        }

        public XRechnungValidationResult Validate(string xmlPath)
        {
            CheckRuntime();
            if (!File.Exists(xmlPath))
            {
                throw new FileNotFoundException("Die zu prüfende XRechnung wurde nicht gefunden.", xmlPath);
            }

            // A GUID in the folder name gives every call its own output folder, so parallel runs
            // never pick up each other's reports.
            string outputDir = Path.Combine(Path.GetTempPath(), "IxleTia-XRechnung-Pruefung-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(outputDir);
            try
            {
                // The -r repository is the folder that holds scenarios.xml, so the scenario file
                // and the rule files it refers to are resolved from the same place.
                string arguments = "-Dfile.encoding=UTF-8 -jar " + ZugferdService.Quote(validatorPath)
                    + " -s " + ZugferdService.Quote(scenariosPath)
                    + " -r " + ZugferdService.Quote(Path.GetDirectoryName(scenariosPath));
                string xml = File.ReadAllText(xmlPath, Encoding.UTF8);
                ProcessResult process = ZugferdService.Run(javaPath, arguments, 180000, outputDir, xml);
                string report = Directory.GetFiles(outputDir, "*-report.xml").FirstOrDefault();
                var result = new XRechnungValidationResult();
                result.Process = process;
                // Without a report the verdict stays false, and the process output is appended so
                // the cause can still be seen.
                if (string.IsNullOrWhiteSpace(report) || !File.Exists(report))
                {
                    result.Summary = "Der KoSIT-Validator hat keinen Prüfbericht erzeugt.\r\n" + process.Combined;
                    return result;
                }

                result.ReportXml = File.ReadAllText(report, Encoding.UTF8);
                var reportDocument = XDocument.Parse(result.ReportXml);
                var valid = reportDocument.Root == null ? null : reportDocument.Root.Attribute("valid");
                bool hasAccept = reportDocument.Descendants().Any(element => element.Name.LocalName == "accept");
                bool hasReject = reportDocument.Descendants().Any(element => element.Name.LocalName == "reject");
                // Acceptance needs every check at once: no timeout, exit code 0, a root valid
                // attribute equal to "true" in any letter case, at least one accept element, and
                // no reject element anywhere. Element names are compared by local name only, so
                // any namespace matches.
                result.IsValid = !process.TimedOut && process.ExitCode == 0 && valid != null
                    && string.Equals(valid.Value, "true", StringComparison.OrdinalIgnoreCase)
                    && hasAccept && !hasReject;
                result.Summary = result.IsValid
                    ? "Die XRechnung wurde von der offiziellen KoSIT-Prüfung akzeptiert."
                    : "Die offizielle KoSIT-Prüfung hat die XRechnung abgelehnt.\r\n" + ExtractMessages(reportDocument, process.Combined);
                return result;
            }
            finally
            {
                // Cleanup errors are swallowed, so a folder that is still locked cannot replace
                // the result or an exception already on its way out.
                try
                {
                    Directory.Delete(outputDir, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Collects the trimmed text of every message, error or description element. Empty texts
        /// and duplicates are dropped, the first 12 in document order are kept, and they are joined
        /// with CRLF. If there are none, the trimmed process output is used, and failing that a
        /// fixed notice. For example, 15 distinct messages yield only the first 12.
        /// </summary>
        private static string ExtractMessages(XDocument report, string processText)
        {
            var messages = report.Descendants()
                .Where(element => element.Name.LocalName == "message" || element.Name.LocalName == "error" || element.Name.LocalName == "description")
                .Select(element => (element.Value ?? "").Trim())
                .Where(value => value.Length > 0)
                .Distinct()
                .Take(12)
                .ToArray();
            if (messages.Length > 0)
            {
                return string.Join("\r\n", messages);
            }

            if (!string.IsNullOrWhiteSpace(processText))
            {
                return processText.Trim();
            }

            return "Keine näheren Angaben verfügbar.";
        }
    }
}
