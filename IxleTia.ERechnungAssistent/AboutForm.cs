/*
 * Builds the program's Info window: a navy header with product name, version and subtitle, a
 * scrolling column of four cards, and a footer with two buttons. The constructor lays these out in
 * a three-row table. It calls Card for each card, and Card asks CardIcon for a drawn icon.
 * FooterButton builds both buttons and wires their click handlers. The window starts fully
 * transparent and only becomes visible once the callback given to WindowSizeStore.Configure runs.
 * Version and license status come from LicenseService, and the notices button looks for
 * LICENSE.txt beside the assembly.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    internal sealed class AboutForm : Form
    {
        /// <summary>
        /// Palette shared by the constructor, Card and FooterButton. Accent and Green hold the same
        /// RGB value, so the first two cards get the same stripe and icon color.
        /// </summary>
        private static readonly Color Navy = Color.FromArgb(19, 43, 69);
        private static readonly Color Accent = Color.FromArgb(18, 153, 106);
        private static readonly Color Green = Color.FromArgb(18, 153, 106);
        private static readonly Color Border = Color.FromArgb(210, 218, 226);
        private static readonly Color PaleBlue = Color.FromArgb(242, 247, 251);

        public AboutForm()
        {
            Text = "Info – TabellenFaktura";
            StartPosition = FormStartPosition.CenterScreen;
            // Declaring 96 DPI as the design resolution lets Dpi scaling enlarge the logical sizes
            // below on higher-DPI screens, for example by a factor of 1.5 at 144 DPI.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = WindowLayoutProfiles.About.MinimumLogicalSize;
            Size = WindowLayoutProfiles.About.PreferredLogicalSize;
            Font = new Font("Segoe UI", 9.5F);
            BrandResources.Apply(this);
            this.BackColor = Color.White;
            DoubleBuffered = true;
            // The window stays transparent until the delegate passed to WindowSizeStore.Configure
            // at the end of the constructor sets Opacity back to 1.
            Opacity = 0;

            TableLayoutPanel shell = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                ColumnCount = 1,
                RowCount = 3
            };
            // Header and footer rows take their natural height and the middle row gets all
            // remaining height, so growing the window only enlarges the scrolling content area.
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(shell);

            TableLayoutPanel header = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(30, 14, 30, 12),
                BackColor = Navy,
                ColumnCount = 2,
                RowCount = 2
            };
            // The 72/28 split gives the product name most of the width and leaves the right column
            // for the right-aligned version label.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            shell.Controls.Add(header, 0, 0);

            Label headline = new Label
            {
                Text = "TabellenFaktura",
                Dock = DockStyle.Fill,
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 22F, FontStyle.Bold),
                ForeColor = Color.White,
                Padding = new Padding(0, 0, 0, 5),
                Margin = new Padding(-8, 0, 12, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };
            header.Controls.Add(headline, 0, 0);
            Label version = new Label
            {
                Text = "Version " + LicenseService.CurrentVersion,
                Dock = DockStyle.Fill,
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(190, 215, 235),
                TextAlign = ContentAlignment.MiddleRight,
                Margin = new Padding(12, 7, 0, 0)
            };
            header.Controls.Add(version, 1, 0);

            Label subtitle = new Label
            {
                Text = "ZUGFeRD und XRechnung aus Excel erstellen, prüfen, anzeigen und per Outlook versenden",
                Dock = DockStyle.Fill,
                AutoSize = true,
                MaximumSize = new Size(860, 0),
                Margin = new Padding(0, 0, 0, 4),
                ForeColor = Color.FromArgb(220, 230, 240),
                TextAlign = ContentAlignment.MiddleLeft
            };
            header.Controls.Add(subtitle, 0, 1);
            // The subtitle sits in the second row and spans both columns, so it can use the full
            // header width below name and version.
            header.SetColumnSpan(subtitle, 2);
            // Keeps the subtitle wrapping inside the header. Its maximum width follows the
            // header's client width minus the 60 pixels of horizontal padding, but never drops
            // below 360. A 900-pixel header gives 840 and a 380-pixel one gives 360. The initial
            // 860 only holds until the first size change.
            header.SizeChanged += delegate {
                subtitle.MaximumSize = new Size(Math.Max(360, header.ClientSize.Width - header.Padding.Horizontal), 0);
            };

            // Scroll host for the cards. The card table inside is docked to the top and
            // auto-sized, so when the cards are taller than the middle row the panel shows a
            // scrollbar instead of squeezing them.
            Panel contentViewport = new Panel { Name = "AboutContentViewport", Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
            shell.Controls.Add(contentViewport, 0, 1);
            TableLayoutPanel table = new TableLayoutPanel
            {
                Name = "AboutCardTable",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(28, 22, 28, 12),
                Margin = Padding.Empty,
                ColumnCount = 1,
                RowCount = 4
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // One auto-sized row per card, so each row is as tall as its card's wrapped text.
            for (int index = 0; index < 4; index++) table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            contentViewport.Controls.Add(table);
            // The int argument picks the icon drawn by CardIcon: 0 is a page, 1 a check mark, 2 a
            // house and 3 an exclamation mark. The color tints both the stripe and the icon.
            table.Controls.Add(Card("ZUGFeRD und XRechnung · EN 16931",
                "ZUGFeRD-Hybridrechnungen mit PDF/A-3 sowie reine XRechnung-XML für Behörden.\r\nGeprüfte Ausgaben können als kontrollierter Outlook-Entwurf mit Anlage vorbereitet werden.",
                0, Accent), 0, 0);
            table.Controls.Add(Card("Lokale Verarbeitung",
                "Rechnungsinhalte werden ausschließlich auf diesem Computer verarbeitet.\r\nEs findet keine Übertragung der Rechnungsdaten an einen Cloud-Dienst statt.",
                1, Green), 0, 1);
            // The status text is read once when the form is built, so it shows the license state
            // at the moment the window opened.
            table.Controls.Add(Card("Lizenz und Updates", LicenseService.StatusText + "\r\nGeprüfte Updates direkt aus Excel über updates.example.",
                2, Navy), 0, 2);
            table.Controls.Add(Card("Fachlicher Hinweis",
                "Die Software unterstützt die formale und technische Prüfung.\r\nSie ersetzt keine steuerliche oder rechtliche Beurteilung des Einzelfalls.",
                3, Color.FromArgb(176, 112, 25)), 0, 3);

            TableLayoutPanel footer = new TableLayoutPanel
            {
                Name = "AboutFooter",
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(0, 72),
                Padding = new Padding(28, 14, 28, 14),
                BackColor = Color.FromArgb(247, 249, 251),
                ColumnCount = 3,
                RowCount = 1
            };
            // The 100-percent first column stays empty and takes up the slack, pushing the two
            // auto-sized buttons to the right edge.
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Button close = FooterButton("Schließen", delegate { Close(); }, true);
            Button notices = FooterButton("Lizenzhinweise öffnen", OpenLicenseNotices, false);
            // FooterButton gives each button a 10-pixel left margin. These overrides move the gap
            // to the right of the notices button and leave the close button flush with the footer
            // padding.
            notices.Margin = new Padding(0, 0, 10, 0);
            close.Margin = Padding.Empty;
            footer.Controls.Add(notices, 1, 0);
            footer.Controls.Add(close, 2, 0);
            shell.Controls.Add(footer, 0, 2);
            // BeginInvoke posts the reveal to the message queue, so Opacity becomes 1 and the
            // window is activated only after the call that invoked the delegate has returned.
            WindowSizeStore.Configure(this, WindowLayoutProfiles.About, delegate { BeginInvoke(new MethodInvoker(delegate { Opacity = 1; Activate(); })); }, null);
            // Close is both the accept and the cancel button, so Enter and Escape each close the
            // window.
            AcceptButton = close;
            CancelButton = close;
        }

        /// <summary>
        /// Builds one card as a three-column table. The first column is a 6-pixel colored stripe
        /// and the second a 68-pixel icon column, fitting a 42-pixel icon plus 13-pixel margins on
        /// each side. The third holds a bold heading over the body text. The card auto-sizes to its
        /// text but is never shorter than 100 pixels, and its 10-pixel bottom margin spaces the
        /// cards apart.
        /// </summary>
        private static Panel Card(string title, string text, int iconIndex, Color accent)
        {
            TableLayoutPanel card = new TableLayoutPanel
            {
                Name = "AboutCard",
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 1
            };
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 6F));
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68F));
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            card.MinimumSize = new Size(0, 100);
            card.Margin = new Padding(0, 0, 0, 10);
            card.BackColor = PaleBlue;
            card.BorderStyle = BorderStyle.FixedSingle;

            Panel stripe = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = accent };
            card.Controls.Add(stripe, 0, 0);
            PictureBox icon = new PictureBox
            {
                Size = new Size(42, 42),
                Margin = new Padding(13, 20, 13, 18),
                SizeMode = PictureBoxSizeMode.CenterImage,
                Image = CardIcon(iconIndex, accent)
            };
            card.Controls.Add(icon, 1, 0);
            TableLayoutPanel textPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(6, 12, 18, 14)
            };
            textPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            textPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            textPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label heading = new Label { Text = title, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 4), Font = new Font("Segoe UI Semibold", 13F, FontStyle.Bold), ForeColor = Navy };
            textPanel.Controls.Add(heading, 0, 0);
            Label body = new Label { Text = text, AutoSize = true, Dock = DockStyle.Top, Margin = Padding.Empty, ForeColor = Color.FromArgb(58, 67, 76), AutoEllipsis = false };
            textPanel.Controls.Add(body, 0, 1);
            card.Controls.Add(textPanel, 2, 0);
            // Rewraps heading and body whenever the card resizes. The text width is the card's
            // client width minus 100, roughly the 74 pixels of stripe and icon columns plus the
            // text panel's 24 pixels of side margins, and never less than 160. A 700-pixel card
            // gives 600. Comparing with the heading's current maximum skips reassigning both
            // labels when the width hasn't changed.
            card.SizeChanged += delegate {
                int availableText = Math.Max(160, card.ClientSize.Width - 100);
                if (heading.MaximumSize.Width != availableText)
                {
                    heading.MaximumSize = new Size(availableText, 0);
                    body.MaximumSize = new Size(availableText, 0);
                }
            };
            return card;
        }

        /// <summary>
        /// Draws a 40x40 anti-aliased outline icon in the given color. Index 0 is a page with three
        /// text lines, 1 a circle with a check mark, 2 a house with door and window, and any other
        /// value a circle with a filled exclamation dot. The Graphics, pen and brush are disposed
        /// before returning, while the bitmap goes to the caller.
        /// </summary>
        private static Bitmap CardIcon(int index, Color color)
        {
            Bitmap image = new Bitmap(40, 40);
            using (Graphics graphics = Graphics.FromImage(image))
            using (Pen pen = new Pen(color, 2.2F))
            using (SolidBrush brush = new SolidBrush(color))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                if (index == 0)
                {
                    graphics.DrawRectangle(pen, 8, 3, 23, 32);
                    graphics.DrawLine(pen, 13, 13, 26, 13);
                    graphics.DrawLine(pen, 13, 19, 26, 19);
                    graphics.DrawLine(pen, 13, 25, 23, 25);
                }
                else if (index == 1)
                {
                    graphics.DrawEllipse(pen, 4, 4, 31, 31);
                    graphics.DrawLine(pen, 11, 21, 17, 27);
                    graphics.DrawLine(pen, 17, 27, 29, 13);
                }
                else if (index == 2)
                {
                    graphics.DrawRectangle(pen, 6, 14, 28, 21);
                    graphics.DrawLine(pen, 4, 14, 20, 4);
                    graphics.DrawLine(pen, 20, 4, 36, 14);
                    graphics.DrawRectangle(pen, 11, 20, 5, 15);
                    graphics.DrawRectangle(pen, 23, 20, 5, 6);
                }
                else
                {
                    graphics.DrawEllipse(pen, 4, 4, 31, 31);
                    graphics.DrawLine(pen, 20, 11, 20, 23);
                    graphics.FillEllipse(brush, 18, 28, 4, 4);
                }
            }
            return image;
        }

        /// <summary>
        /// Creates a flat, auto-sized button at least 42 pixels tall. Primary buttons are filled
        /// with the accent color and carry white text and icon. Other buttons are white with navy
        /// text, a grey-blue border and an accent-colored icon. The icon comes from
        /// AssistantForm.CreateButtonIcon given the button's label, and the handler is attached to
        /// Click.
        /// </summary>
        private static Button FooterButton(string text, EventHandler handler, bool primary)
        {
            Button button = new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(0, 42),
                Padding = new Padding(15, 0, 15, 0),
                Margin = new Padding(10, 0, 0, 0),
                Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Accent : Color.White,
                ForeColor = primary ? Color.White : Navy
            };
            button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(140, 157, 173);
            button.Image = AssistantForm.CreateButtonIcon(text, primary ? Color.White : Accent);
            button.ImageAlign = ContentAlignment.MiddleLeft;
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.TextImageRelation = TextImageRelation.ImageBeforeText;
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// Looks for LICENSE.txt in the directory of the assembly that holds this form. If the file
        /// is missing, a warning is shown and nothing is started. On a failed launch the warning
        /// includes the full path and the exception message, so the user can open the file by hand.
        /// </summary>
        private void OpenLicenseNotices(object sender, EventArgs args)
        {
            string root = Path.GetDirectoryName(typeof(AboutForm).Assembly.Location);
            string license = Path.Combine(root, "LICENSE.txt");
            if (!File.Exists(license))
            {
                MessageBox.Show(this, "Die Lizenzhinweise wurden nicht gefunden.", "Lizenzhinweise", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Shell execution opens the file with whatever application Windows associates with
            // .txt. Where that fails (Mono refuses shell execution of a .txt), the path is shown.
            try { Process.Start(new ProcessStartInfo(license) { UseShellExecute = true }); }
            catch (Exception exception) { MessageBox.Show(this, "Die Lizenzhinweise konnten nicht geöffnet werden:" + Environment.NewLine + license + Environment.NewLine + Environment.NewLine + exception.Message, "Lizenzhinweise", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
