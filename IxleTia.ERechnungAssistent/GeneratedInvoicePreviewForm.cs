/*
 * Shows a freshly generated ZUGFeRD invoice: its PDF on the left and the embedded XML on the
 * right, with buttons to open the PDF, save the XML or write an email. The constructor formats the
 * XML once, and that text is then shared by the tree view, the source tab, the XML export and the
 * email draft. The form starts fully transparent. The callback given to WindowSizeStore.Configure
 * makes it visible and starts the asynchronous WebView2 load. If that load fails, a status label
 * with the error takes the place of the preview.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace IxleTia.ERechnungAssistent
{
    internal sealed class GeneratedInvoicePreviewForm : Form
    {
        /// <summary>
        /// Non-blank path, used for the preview URI, the existence checks, external opening, the
        /// default XML file name and the email context; the file itself is only checked later, when
        /// it is used.
        /// </summary>
        private readonly string pdfPath;
        /// <summary>
        /// Pretty-printed XML, or the raw input when it does not parse, or an empty string when the
        /// input was null or blank.
        /// </summary>
        private readonly string xmlText;
        /// <summary>
        /// Shares pdfHost with pdfStatus; the code keeps exactly one of the two visible at a time.
        /// </summary>
        private readonly WebView2 pdfView;
        private readonly Label pdfStatus;

        /// <summary>
        /// Throws ArgumentException for a null or blank PDF path, but accepts null or empty XML;
        /// the tree then shows an error node and the source tab stays empty.
        /// </summary>
        public GeneratedInvoicePreviewForm(string generatedPdfPath, string generatedXml)
        {
            if (string.IsNullOrWhiteSpace(generatedPdfPath)) throw new ArgumentException("Der PDF-Pfad fehlt.", "generatedPdfPath");
            pdfPath = generatedPdfPath;
            xmlText = FormatXml(generatedXml);
            Text = "ZUGFeRD-Ergebnis – TabellenFaktura";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = WindowLayoutProfiles.GeneratedInvoice.MinimumLogicalSize;
            Size = WindowLayoutProfiles.GeneratedInvoice.PreferredLogicalSize;
            WindowState = FormWindowState.Normal;
            Font = new Font("Segoe UI", 9.5F);
            BrandResources.Apply(this);
            DoubleBuffered = true;
            // Kept invisible until the first WindowSizeStore callback sets Opacity to 1, so the
            // layout and the stored size are applied before the user sees the window.
            Opacity = 0;

            var root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Margin = Padding.Empty;
            root.Padding = Padding.Empty;
            root.ColumnCount = 1;
            root.RowCount = 3;
            // Row 0 (banner) and row 2 (buttons) size to their content; row 1, the split view,
            // takes all remaining height.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            var banner = new TableLayoutPanel();
            banner.Dock = DockStyle.Top;
            banner.AutoSize = true;
            banner.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            banner.Padding = new Padding(26, 8, 26, 8);
            banner.BackColor = Navy;
            banner.ColumnCount = 2;
            banner.RowCount = 3;
            banner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72F));
            banner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));
            banner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            banner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            banner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(banner, 0, 0);

            var heading = new Label();
            heading.Text = "ZUGFeRD-Rechnung fertig";
            heading.ForeColor = Color.White;
            heading.Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold);
            heading.Dock = DockStyle.Fill;
            heading.AutoSize = true;
            heading.Padding = new Padding(0, 0, 0, 3);
            // The negative left margin pulls the heading 8 pixels into the banner's 26-pixel
            // padding.
            heading.Margin = new Padding(-8, 0, 0, 0);
            heading.TextAlign = ContentAlignment.MiddleLeft;
            banner.Controls.Add(heading, 0, 0);
            banner.SetColumnSpan(heading, 2);

            var status = new Label();
            status.Text = "✓ PDF/A-3 und XML geprüft";
            status.ForeColor = Color.FromArgb(125, 225, 165);
            status.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
            status.Dock = DockStyle.Fill;
            status.AutoSize = true;
            status.TextAlign = ContentAlignment.MiddleRight;
            banner.Controls.Add(status, 0, 1);
            banner.SetColumnSpan(status, 2);

            var location = new Label();
            // The environment variable only changes the displayed text; opening, saving and
            // emailing still use pdfPath.
            var displayPath = Environment.GetEnvironmentVariable("TABELLENFAKTURA_PREVIEW_DISPLAY_PATH");
            location.Text = "Gespeichert: " + (string.IsNullOrWhiteSpace(displayPath) ? pdfPath : displayPath);
            location.ForeColor = Color.FromArgb(220, 230, 240);
            location.Dock = DockStyle.Fill;
            location.AutoSize = true;
            location.MinimumSize = new Size(0, 24);
            location.AutoEllipsis = true;
            location.TextAlign = ContentAlignment.MiddleLeft;
            banner.Controls.Add(location, 0, 2);
            banner.SetColumnSpan(location, 2);

            var main = new SplitContainer();
            main.Dock = DockStyle.Fill;
            main.Orientation = Orientation.Vertical;
            main.SplitterWidth = 6;
            main.BackColor = Border;
            root.Controls.Add(main, 0, 1);

            var left = new TableLayoutPanel();
            left.Dock = DockStyle.Fill;
            left.Padding = new Padding(18, 16, 9, 16);
            left.ColumnCount = 1;
            left.RowCount = 2;
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            left.BackColor = Color.White;
            main.Panel1.Controls.Add(left);
            left.Controls.Add(SectionHeading("PDF-Vorschau"), 0, 0);

            var pdfHost = new Panel();
            pdfHost.Dock = DockStyle.Fill;
            pdfHost.BackColor = Color.FromArgb(238, 241, 244);
            left.Controls.Add(pdfHost, 0, 1);

            pdfStatus = new Label();
            pdfStatus.Text = "PDF-Vorschau wird geladen …";
            pdfStatus.Dock = DockStyle.Fill;
            pdfStatus.TextAlign = ContentAlignment.MiddleCenter;
            pdfStatus.ForeColor = Color.FromArgb(75, 82, 90);
            pdfStatus.Font = new Font("Segoe UI", 11F);
            pdfHost.Controls.Add(pdfStatus);

            // Added after pdfStatus and docked to fill the same host; it stays hidden until
            // InitializePdfPreview succeeds.
            pdfView = new WebView2();
            pdfView.Name = "GeneratedPdfWebView";
            pdfView.Dock = DockStyle.Fill;
            pdfView.Visible = false;
            pdfHost.Controls.Add(pdfView);

            var right = new TableLayoutPanel();
            right.Dock = DockStyle.Fill;
            right.Padding = new Padding(9, 16, 18, 16);
            right.ColumnCount = 1;
            right.RowCount = 2;
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            right.BackColor = Color.White;
            main.Panel2.Controls.Add(right);
            right.Controls.Add(SectionHeading("Eingebettete ZUGFeRD-Daten"), 0, 0);

            var tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            tabs.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
            right.Controls.Add(tabs, 0, 1);

            var treePage = new TabPage("XML-Daten");
            treePage.Padding = new Padding(8);
            var xmlTree = new TreeView();
            xmlTree.Dock = DockStyle.Fill;
            xmlTree.Font = new Font("Segoe UI", 9.5F);
            xmlTree.BorderStyle = BorderStyle.FixedSingle;
            xmlTree.HideSelection = false;
            PopulateTree(xmlTree, xmlText);
            treePage.Controls.Add(xmlTree);
            tabs.TabPages.Add(treePage);

            var sourcePage = new TabPage("XML-Quelltext");
            sourcePage.Padding = new Padding(8);
            var sourceBox = new RichTextBox();
            sourceBox.Dock = DockStyle.Fill;
            sourceBox.ReadOnly = true;
            sourceBox.WordWrap = false;
            sourceBox.DetectUrls = false;
            sourceBox.BackColor = Color.White;
            sourceBox.Font = new Font("Consolas", 9.5F);
            sourceBox.Text = xmlText;
            sourcePage.Controls.Add(sourceBox);
            tabs.TabPages.Add(sourcePage);

            var buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Top;
            buttons.AutoSize = true;
            buttons.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // With right-to-left flow, the first button added ends up rightmost, so "Schließen"
            // sits at the far right and "PDF extern öffnen" at the far left.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.WrapContents = true;
            buttons.Padding = new Padding(20, 13, 20, 11);
            buttons.BackColor = Color.FromArgb(247, 249, 251);
            buttons.Controls.Add(ResultButton("Schließen", delegate { Close(); }, false));
            buttons.Controls.Add(ResultButton("Per E-Mail senden", SendEmail, true));
            buttons.Controls.Add(ResultButton("XML speichern unter", SaveXml, false));
            buttons.Controls.Add(ResultButton("PDF extern öffnen", OpenPdf, false));
            root.Controls.Add(buttons, 0, 2);

            // The first delegate sets the minimum pane sizes and centres the splitter only when
            // the split view is wider than 1100 pixels, which leaves room for 480 + 440 + 6 = 926.
            // For example, at 1200 the splitter goes to 600. It then reveals the form and starts
            // the preview; the second delegate only recentres the splitter.
            WindowSizeStore.Configure(this, WindowLayoutProfiles.GeneratedInvoice, delegate
            {
                if (main.Width > 1100) { main.Panel1MinSize = 480; main.Panel2MinSize = 440; main.SplitterDistance = main.Width / 2; }
                Opacity = 1;
                Activate();
                InitializePdfPreview();
            }, delegate
            {
                if (main.Width > 1100) main.SplitterDistance = main.Width / 2;
            });
        }

        /// <summary>
        /// async void, so nothing outside can observe failures; every exception, from a missing
        /// file to a failed environment creation, is caught here and turned into the fallback text.
        /// </summary>
        private async void InitializePdfPreview()
        {
            try
            {
                if (!File.Exists(pdfPath)) throw new FileNotFoundException("Die erzeugte PDF wurde nicht gefunden.", pdfPath);
                // Per-user WebView2 data folder under LocalApplicationData; CreateDirectory does
                // nothing if it already exists.
                var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Muster Medien GmbH", "TabellenFaktura", "WebView2");
                Directory.CreateDirectory(userDataFolder);
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await pdfView.EnsureCoreWebView2Async(environment);
                pdfView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                pdfView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // An absolute path becomes a file URI; a relative path makes the Uri constructor
                // throw, which lands in the catch block.
                pdfView.Source = new Uri(pdfPath);
                pdfStatus.Visible = false;
                pdfView.Visible = true;
                // Both controls fill the host, so the view is also raised in z-order above the
                // label.
                pdfView.BringToFront();
            }
            catch (Exception exception)
            {
                pdfView.Visible = false;
                pdfStatus.Visible = true;
                // Points the user to the external-open button and appends the deepest exception
                // message, which is usually more specific than the wrapper's.
                pdfStatus.Text = "Die eingebettete Vorschau konnte nicht geladen werden.\r\n\r\nMit „PDF extern öffnen“ können Sie die Rechnung trotzdem anzeigen.\r\n\r\n" + InnermostMessage(exception);
            }
        }

        private void SendEmail(object s, EventArgs a)
        {
            // The email form is built from the same formatted XML and PDF path, shown modally, and
            // disposed when it closes.
            using (var email = new EmailDraftForm(EmailInvoiceContext.FromInvoiceXml(xmlText, pdfPath))) email.ShowDialog(this);
        }

        private void OpenPdf(object s, EventArgs a)
        {
            // The file may have been moved or deleted since generation, so it is checked again;
            // shell execution then opens it with whatever program is associated with PDF.
            if (!File.Exists(pdfPath)) { MessageBox.Show(this, "Die gespeicherte PDF wurde nicht gefunden.", "PDF öffnen", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdfPath) { UseShellExecute = true });
        }

        private void SaveXml(object s, EventArgs a)
        {
            var dialog = new SaveFileDialog();
            dialog.Filter = "ZUGFeRD-XML (*.xml)|*.xml";
            dialog.DefaultExt = "xml";
            dialog.AddExtension = true;
            dialog.OverwritePrompt = true;
            // Suggests the PDF's base name with .xml, for example "R-2024.pdf" becomes
            // "R-2024.xml".
            dialog.FileName = Path.GetFileNameWithoutExtension(pdfPath) + ".xml";
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Writes UTF-8 without a byte order mark and replaces an existing file after the
            // overwrite prompt.
            File.WriteAllText(dialog.FileName, xmlText, new UTF8Encoding(false));
        }

        /// <summary>
        /// Navy is used for the banner and text, Blue for icons on secondary buttons, Border for
        /// the splitter gap and Green for the primary button.
        /// </summary>
        private static readonly Color Navy = Color.FromArgb(28, 45, 68);
        private static readonly Color Blue = Color.FromArgb(32, 111, 173);
        private static readonly Color Border = Color.FromArgb(210, 218, 226);
        private static readonly Color Green = Color.FromArgb(28, 126, 88);

        private static Label SectionHeading(string text)
        {
            // The 44-pixel minimum height keeps both pane headings the same height, so the preview
            // and the tabs start on the same line.
            return new Label { Text = text, Dock = DockStyle.Fill, AutoSize = true, MinimumSize = new Size(0, 44), Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold), ForeColor = Navy, TextAlign = ContentAlignment.MiddleLeft };
        }

        /// <summary>
        /// Primary buttons get a green fill with white text and icon, others white with navy text
        /// and a blue icon. PrimaryButtonStyle.Configure runs only for primary buttons and only
        /// after all the standard styling, so it sees the finished button.
        /// </summary>
        private static Button ResultButton(string text, EventHandler handler, bool primary)
        {
            var button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.MinimumSize = new Size(0, 40);
            button.Padding = new Padding(14, 0, 14, 0);
            button.Margin = new Padding(10, 0, 0, 0);
            button.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = primary ? Green : Color.White;
            button.ForeColor = primary ? Color.White : Navy;
            button.FlatAppearance.BorderColor = primary ? Green : Color.FromArgb(140, 157, 173);
            button.Image = CreateButtonIcon(text, primary ? Color.White : Blue);
            button.ImageAlign = ContentAlignment.MiddleLeft;
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.TextImageRelation = TextImageRelation.ImageBeforeText;
            button.Click += handler;
            if (primary) PrimaryButtonStyle.Configure(button);
            return button;
        }

        /// <summary>
        /// Picks the glyph by searching the caption case-insensitively, in a fixed order:
        /// "Schließen" gives a cross and any caption containing "XML" gives a document with lines.
        /// Every other caption, here both "Per E-Mail senden" and "PDF extern öffnen", gets the
        /// same box-and-arrow glyph. The caller owns the returned 28×24 bitmap.
        /// </summary>
        internal static Bitmap CreateButtonIcon(string text, Color color)
        {
            var bitmap = new Bitmap(28, 24);
            using (var g = Graphics.FromImage(bitmap))
            using (var pen = new Pen(color, 1.8F))
            using (var brush = new SolidBrush(color))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (text.IndexOf("Schließen", StringComparison.OrdinalIgnoreCase) >= 0) { g.DrawLine(pen, 4, 4, 16, 16); g.DrawLine(pen, 16, 4, 4, 16); }
                else if (text.IndexOf("XML", StringComparison.OrdinalIgnoreCase) >= 0) { g.DrawRectangle(pen, 3, 2, 14, 16); g.DrawLine(pen, 6, 6, 14, 6); g.DrawLine(pen, 6, 10, 14, 10); g.DrawLine(pen, 6, 14, 12, 14); }
                else { g.DrawRectangle(pen, 2, 5, 12, 12); g.DrawLine(pen, 9, 3, 17, 3); g.DrawLine(pen, 17, 3, 17, 11); g.DrawLine(pen, 9, 11, 17, 3); g.FillEllipse(brush, 3, 6, 1, 1); }
            }
            return bitmap;
        }

        /// <summary>
        /// Blank input gives an empty string. Parsed input is written back out through
        /// XDocument.ToString, which leaves out any XML declaration. Input that does not parse is
        /// returned unchanged, so the source tab still shows it.
        /// </summary>
        private static string FormatXml(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            try
            {
                return XDocument.Parse(value, LoadOptions.PreserveWhitespace).ToString();
            }
            catch { return value; }
        }

        /// <summary>
        /// Parses the text again, without preserving whitespace, so pretty-printing whitespace does
        /// not become nodes. An empty string also fails to parse and therefore ends up as the
        /// single error node. Only the root and its direct children are expanded.
        /// </summary>
        private static void PopulateTree(TreeView tree, string value)
        {
            tree.Nodes.Clear();
            try
            {
                var doc = XDocument.Parse(value);
                if (doc.Root != null)
                {
                    var root = BuildNode(doc.Root);
                    tree.Nodes.Add(root);
                    root.Expand();
                    foreach (TreeNode child in root.Nodes) child.Expand();
                }
            }
            catch (Exception ex)
            {
                tree.Nodes.Add("XML konnte nicht strukturiert angezeigt werden: " + InnermostMessage(ex));
            }
        }

        private static TreeNode BuildNode(XElement element)
        {
            var hasElements = element.HasElements;
            var value = hasElements ? "" : (element.Value ?? "").Trim();
            var text = element.Name.LocalName + (string.IsNullOrWhiteSpace(value) ? "" : ": " + value);
            var node = new TreeNode(text);
            foreach (var attribute in element.Attributes())
            {
                if (attribute.IsNamespaceDeclaration) continue;
                node.Nodes.Add("@" + attribute.Name.LocalName + ": " + attribute.Value);
            }
            foreach (var child in element.Elements()) node.Nodes.Add(BuildNode(child));
            return node;
        }

        /// <summary>
        /// Follows the InnerException chain to its end, so a wrapper around a FileNotFoundException
        /// reports the file message; with no inner exception it returns the exception's own
        /// message.
        /// </summary>
        private static string InnermostMessage(Exception exception)
        {
            var current = exception;
            while (current.InnerException != null) current = current.InnerException;
            return current.Message;
        }
    }
}
