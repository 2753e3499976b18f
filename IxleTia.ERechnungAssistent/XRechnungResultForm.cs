/*
 * Presents a generated XRechnung XML in a dialog. A navy header shows a title, a profile note and
 * the file path. Below it are two tabs: one holds four fixed explanatory cards, the other a
 * read-only, reformatted view of the XML. A row of action buttons sits at the bottom. The
 * constructor builds the whole layout and stores the path, the XML text and an optional workbook.
 * The buttons use those fields to copy the text, open the file, select it in Explorer, or start an
 * e-mail draft built from the XML. The card labels are re-wrapped to the available width whenever
 * the scroll host, the card table or a single card changes size.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;

namespace IxleTia.ERechnungAssistent
{
    internal sealed class XRechnungResultForm : Form
    {
        /// <summary>
        /// Shared palette for the header, the card headings and the buttons; Green comes from
        /// PrimaryButtonStyle so primary buttons match elsewhere.
        /// </summary>
        private static readonly Color Navy = Color.FromArgb(28, 45, 68);
        private static readonly Color Blue = Color.FromArgb(32, 111, 173);
        private static readonly Color Green = PrimaryButtonStyle.Green;

        /// <summary>
        /// Never null: a missing path becomes "", and OpenXml and OpenFolder then do nothing
        /// because File.Exists fails.
        /// </summary>
        private readonly string xmlPath;
        /// <summary>
        /// Holds the reformatted XML, or the raw input if it could not be parsed; the view, the
        /// clipboard and the e-mail draft all use this text.
        /// </summary>
        private readonly string xmlText;
        /// <summary>
        /// May be null; this form only passes it on to EmailDraftForm.
        /// </summary>
        private readonly object workbook;

        /// <summary>
        /// Convenience overload for callers without a workbook; it forwards null.
        /// </summary>
        public XRechnungResultForm(string path, string xml)
            : this(path, xml, null)
        {
        }

        public XRechnungResultForm(string path, string xml, object activeWorkbook)
        {
            workbook = activeWorkbook;
            xmlPath = path ?? "";
            // A null XML becomes "", which PrettyXml cannot parse, so "" is returned unchanged.
            xmlText = PrettyXml(xml ?? "");

            Text = "XRechnung anzeigen – TabellenFaktura";
            StartPosition = FormStartPosition.CenterScreen;
            // DPI scaling against a 96 DPI baseline lets the logical sizes below grow with the
            // screen: at 144 DPI they scale by 1.5.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            MinimumSize = WindowLayoutProfiles.XRechnungResult.MinimumLogicalSize;
            Size = WindowLayoutProfiles.XRechnungResult.PreferredLogicalSize;
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.White;
            BrandResources.Apply(this);

            // The root grid has a header row sized to its content, a tab row that takes all the
            // remaining height, and a button row sized to its content.
            var root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Margin = Padding.Empty;
            root.Padding = Padding.Empty;
            root.ColumnCount = 1;
            root.RowCount = 3;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            var header = new TableLayoutPanel();
            header.Dock = DockStyle.Top;
            header.AutoSize = true;
            header.Padding = new Padding(24, 14, 24, 14);
            header.BackColor = Navy;
            header.ColumnCount = 2;
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var title = NewLabel("XRechnung erfolgreich erstellt", 20F, Color.White, true);
            title.Margin = new Padding(-8, 0, 0, 0);
            var profile = NewLabel("XRechnung 3.0.2 · KoSIT-geprüft", 10F, Color.FromArgb(190, 215, 235), false);
            profile.TextAlign = ContentAlignment.MiddleRight;
            profile.AutoSize = true;
            // The 275-pixel minimum stops the profile note from shrinking in the auto-sized column
            // when the title is long.
            profile.MinimumSize = new Size(275, 0);
            profile.Margin = new Padding(20, 5, 0, 0);
            header.Controls.Add(title, 0, 0);
            header.Controls.Add(profile, 1, 0);
            // The path sits in the second header row and spans both columns; a blank path shows a
            // generic caption instead.
            var pathLabel = NewLabel(string.IsNullOrWhiteSpace(xmlPath) ? "XML-Ausgabe" : xmlPath, 9.5F, Color.FromArgb(220, 230, 240), false);
            pathLabel.AutoEllipsis = true;
            header.Controls.Add(pathLabel, 0, 1);
            header.SetColumnSpan(pathLabel, 2);
            root.Controls.Add(header, 0, 0);

            var tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            tabs.Margin = new Padding(20, 16, 20, 10);
            tabs.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);

            var overview = new TabPage("Übersicht");
            overview.BackColor = Color.White;
            overview.Padding = new Padding(18);
            overview.Controls.Add(BuildOverview());

            var xmlPage = new TabPage("XML-Daten");
            xmlPage.BackColor = Color.White;
            xmlPage.Padding = new Padding(8);
            var text = new RichTextBox();
            text.Dock = DockStyle.Fill;
            text.ReadOnly = true;
            // Without wrapping, each XML line stays on one row and long lines scroll horizontally.
            text.WordWrap = false;
            // URL detection is off, so namespace URIs in the XML are not turned into clickable
            // links.
            text.DetectUrls = false;
            text.BorderStyle = BorderStyle.FixedSingle;
            text.BackColor = Color.FromArgb(248, 250, 252);
            text.Font = new Font("Consolas", 10F);
            text.Text = xmlText;
            xmlPage.Controls.Add(text);

            tabs.TabPages.Add(overview);
            tabs.TabPages.Add(xmlPage);
            root.Controls.Add(tabs, 0, 1);

            var buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Top;
            buttons.AutoSize = true;
            buttons.WrapContents = true;
            // With right-to-left flow the first control added ends up rightmost: Close appears at
            // the right edge and XML kopieren furthest left. The order of the Add calls below
            // therefore decides the visual order.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Padding = new Padding(20, 8, 20, 15);
            buttons.BackColor = Color.FromArgb(247, 249, 251);

            var close = ActionButton("Schließen", false);
            close.Click += (sender, e) => Close();
            var email = ActionButton("Per E-Mail senden", true);
            email.Click += (sender, e) =>
            {
                // The draft context is built from the displayed text and the path, and the modal
                // form is disposed as soon as it closes.
                using (var form = new EmailDraftForm(EmailInvoiceContext.FromInvoiceXml(xmlText, xmlPath), false, false, workbook))
                {
                    form.ShowDialog(this);
                }
            };
            var folder = ActionButton("Ordner öffnen", false);
            folder.Click += (sender, e) => OpenFolder();
            var open = ActionButton("XML-Datei öffnen", true);
            open.Click += (sender, e) => OpenXml();
            var copy = ActionButton("XML kopieren", false);
            // Clipboard.SetText refuses an empty string, which a form made without XML holds.
            copy.Click += (sender, e) => { if (xmlText.Length > 0) Clipboard.SetText(xmlText); };

            buttons.Controls.Add(close);
            buttons.Controls.Add(email);
            buttons.Controls.Add(folder);
            buttons.Controls.Add(open);
            buttons.Controls.Add(copy);
            root.Controls.Add(buttons, 0, 2);
            WindowSizeStore.Configure(this, WindowLayoutProfiles.XRechnungResult, null, null);
        }

        /// <summary>
        /// Builds the Übersicht tab. A top-docked, auto-sizing table of cards sits inside an
        /// auto-scrolling panel. The table's width is set by hand from the panel's client width,
        /// less the scrollbar width while that bar is visible, with a floor of 360. For example, a
        /// panel 800 wide with a 17-pixel bar gives 783; a panel 300 wide gives 360, and horizontal
        /// scrolling takes over.
        /// </summary>
        private Control BuildOverview()
        {
            var scrollHost = new Panel();
            scrollHost.Dock = DockStyle.Fill;
            scrollHost.AutoScroll = true;
            scrollHost.BackColor = Color.White;

            var panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Top;
            panel.AutoSize = true;
            panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // FixedSize makes the table throw when more controls are added than the 4 rows hold,
            // so a fifth card also needs RowCount raised.
            panel.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            panel.Margin = Padding.Empty;
            panel.Padding = new Padding(0, 0, 8, 0);
            panel.ColumnCount = 1;
            panel.RowCount = 4;
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Each row gets its own AutoSize style, so every card row is as tall as its wrapped
            // text.
            for (int index = 0; index < panel.RowCount; index++)
            {
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            // The card texts are fixed strings and are not read from the XML or from any
            // validation result.
            panel.Controls.Add(Card("✓ Technische Prüfung bestanden", "Die XML-Datei wurde mit der offiziellen KoSIT-Konfiguration für XRechnung 3.0.2 geprüft und akzeptiert.", Green), 0, 0);
            panel.Controls.Add(Card("Was wurde erstellt?", "Eine strukturierte XRechnung im zulässigen UN/CEFACT-CII-Format. Sie kann direkt an eine Behörde oder deren Rechnungsportal übermittelt werden.", Blue), 0, 1);
            panel.Controls.Add(Card("Leitweg-ID und Empfänger", "Die Käuferreferenz/Leitweg-ID sowie die elektronischen Adressen wurden in die vorgeschriebenen Rechnungsfelder übernommen.", Navy), 0, 2);
            panel.Controls.Add(Card("Wichtig vor dem Versand", "Prüfen Sie zusätzlich die fachlichen Inhalte und die Vorgaben des konkreten Auftraggebers oder Portals. Die technische Prüfung ersetzt keine steuerliche oder rechtliche Einzelfallprüfung.", Color.FromArgb(190, 116, 20)), 0, 3);

            scrollHost.Controls.Add(panel);
            scrollHost.SizeChanged += (sender, e) =>
            {
                panel.Width = Math.Max(360, scrollHost.ClientSize.Width - (scrollHost.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0));
                UpdateCardTextWidths(panel);
            };
            // Both resize paths re-wrap the cards, because the table's width can change without
            // the scroll host changing size.
            panel.SizeChanged += (sender, e) => UpdateCardTextWidths(panel);
            return scrollHost;
        }

        /// <summary>
        /// Builds one card: a tinted two-row table with a bold heading in the accent colour and a
        /// grey body text. Each card re-wraps its own labels when it resizes.
        /// </summary>
        private static TableLayoutPanel Card(string heading, string text, Color accent)
        {
            var card = new TableLayoutPanel();
            card.Dock = DockStyle.Fill;
            card.AutoSize = true;
            card.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            card.ColumnCount = 1;
            card.RowCount = 2;
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The 18-pixel left and right padding adds up to the 36 that UpdateCardTextWidth
            // subtracts through Padding.Horizontal.
            card.Padding = new Padding(18, 14, 18, 14);
            card.Margin = new Padding(0, 0, 0, 12);
            card.BackColor = Color.FromArgb(242, 247, 251);
            var headingLabel = NewLabel(heading, 13F, accent, true);
            var bodyLabel = NewLabel(text, 10F, Color.FromArgb(55, 65, 75), false);
            headingLabel.Name = "CardHeading";
            bodyLabel.Name = "CardBody";
            headingLabel.Dock = DockStyle.Top;
            bodyLabel.Dock = DockStyle.Top;
            bodyLabel.Padding = new Padding(0, 6, 0, 0);
            card.Controls.Add(headingLabel, 0, 0);
            card.Controls.Add(bodyLabel, 0, 1);
            card.SizeChanged += (sender, e) => UpdateCardTextWidth(card);
            return card;
        }

        /// <summary>
        /// Only TableLayoutPanel children are treated as cards; any other control is skipped.
        /// </summary>
        private static void UpdateCardTextWidths(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                var card = control as TableLayoutPanel;
                if (card != null)
                {
                    UpdateCardTextWidth(card);
                }
            }
        }

        private static void UpdateCardTextWidth(TableLayoutPanel card)
        {
            // Usable text width is the card's client width minus its horizontal padding minus 4,
            // never below 280. A card 600 wide gives 600 − 36 − 4 = 560; a card 200 wide gives
            // 280.
            int width = Math.Max(280, card.ClientSize.Width - card.Padding.Horizontal - 4);
            foreach (Control control in card.Controls)
            {
                var label = control as Label;
                if (label != null)
                {
                    // A maximum width with height 0 makes the auto-sized label wrap at that width
                    // and grow downward as far as needed.
                    label.MaximumSize = new Size(width, 0);
                    label.Width = width;
                }
            }
        }

        /// <summary>
        /// Shared label defaults: auto-sized, fill-docked, left-centred and in Segoe UI. Callers
        /// override the margins and alignment where needed.
        /// </summary>
        private static Label NewLabel(string text, float size, Color color, bool bold)
        {
            return new Label
            {
                Text = text,
                ForeColor = color,
                Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
                AutoSize = true,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        /// <summary>
        /// Primary buttons get a green fill with white text; secondary buttons get a white fill
        /// with navy text and a grey-blue border. Both have a 130×38 minimum.
        /// </summary>
        private static Button ActionButton(string text, bool primary)
        {
            var button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.MinimumSize = new Size(130, 38);
            button.Padding = new Padding(12, 4, 12, 4);
            button.Margin = new Padding(6, 0, 0, 0);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = primary ? Green : Color.FromArgb(150, 175, 195);
            button.BackColor = primary ? Green : Color.White;
            button.ForeColor = primary ? Color.White : Navy;
            button.UseVisualStyleBackColor = false;
            if (primary)
            {
                // Runs after the base colours are set, so its settings win wherever they touch the
                // same properties.
                PrimaryButtonStyle.Configure(button);
            }

            return button;
        }

        /// <summary>
        /// Silently does nothing when the file is missing; otherwise the shell opens it with
        /// whatever application is associated with .xml.
        /// </summary>
        private void OpenXml()
        {
            if (!File.Exists(xmlPath))
            {
                return;
            }

            Process.Start(new ProcessStartInfo(xmlPath) { UseShellExecute = true });
        }

        private void OpenFolder()
        {
            if (!File.Exists(xmlPath))
            {
                return;
            }

            // Explorer's /select switch opens the containing folder with the file highlighted; the
            // quotes keep paths with spaces intact.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + xmlPath + "\"") { UseShellExecute = true });
        }

        /// <summary>
        /// Reparses the XML and writes it back out. Whitespace nodes are kept, so XML that is
        /// already indented keeps its layout, while XML without whitespace between elements gets
        /// indented. The XML declaration is dropped. Any parse failure, including empty input,
        /// returns the input unchanged.
        /// </summary>
        private static string PrettyXml(string value)
        {
            try
            {
                return XDocument.Parse(value, LoadOptions.PreserveWhitespace).ToString();
            }
            catch
            {
                return value;
            }
        }
    }
}
