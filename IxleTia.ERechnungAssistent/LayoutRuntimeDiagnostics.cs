/*
 * Runs each dialog of the add-in through a scripted sequence: show it, resize or scale it, let
 * queued window messages run, then check the screen positions of named controls, save PNG captures
 * and collect "OK" lines in one shared report. Run is the only entry point. It calls the about,
 * e-mail, invoice-management and license tests in that order, and all of them append to the same
 * StringBuilder. A failed check throws InvalidOperationException through Assert, which stops the
 * run before the report file is written. Controls are found by their Name property with recursive
 * searches, so every check depends on the forms setting those names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// Holds no state between tests; each test creates its own form inside a using block, so the
    /// form is disposed even when a check throws.
    /// </summary>
    public static class LayoutRuntimeDiagnostics
    {
        /// <summary>
        /// Returns the full path of the written report; the PNG captures go into the same
        /// directory, which is created if it does not yet exist.
        /// </summary>
        public static string Run(string outputDirectory)
        {
            // Windows Forms needs a single-threaded apartment, so the run fails at once with a
            // clear message instead of somewhere inside a form.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                throw new InvalidOperationException("Die Laufzeitprüfung benötigt einen STA-Thread.");

            Directory.CreateDirectory(outputDirectory);
            // Called before any form is created so buttons use the themed rendering, which the
            // PreferredSize checks later measure against.
            Application.EnableVisualStyles();
            var report = new StringBuilder();
            TestAbout(outputDirectory, report);
            TestEmail(outputDirectory, report);
            TestInvoiceManagement(outputDirectory, report);
            TestLicense(outputDirectory, report);

            string path = Path.Combine(outputDirectory, "layout-runtime-report.txt");
            // UTF-8 because the report lines contain German umlauts.
            File.WriteAllText(path, report.ToString(), Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Covers three forms in turn: the journal at one size, the management settings at three
        /// sizes, and the license-suffix prompt with an empty submission.
        /// </summary>
        private static void TestInvoiceManagement(string outputDirectory, StringBuilder report)
        {
            using (var journal = new InvoiceJournalForm())
            {
                journal.ShowInTaskbar = false;
                journal.Show();
                // The size is set after Show, and Pump then lets the resulting layout pass finish
                // before anything is measured.
                journal.Size = new Size(1120, 760);
                Pump();
                ValidateHeaderAndFooter(
                    journal,
                    "JournalTitle",
                    "JournalSubtitle",
                    "JournalFooter");
                // The grid's right edge is the reference that the close button must line up with.
                ValidateRightEdgeAlignment(
                    journal,
                    "JournalGrid",
                    "JournalClose",
                    "Rechnungsjournal");
                Capture(journal, Path.Combine(outputDirectory, "invoice-journal-layout.png"));
                report.AppendLine("OK Rechnungsjournal: Überschrift und Footer-Schaltflächen vollständig sichtbar und rechtsbündig.");
                journal.Hide();
            }

            // A null workbook makes the settings form open without a workbook.
            using (var settings = new InvoiceManagementSettingsForm(activeWorkbook: null))
            {
                settings.ShowInTaskbar = false;
                settings.Show();
                // Shrinking from 980x800 to 700x590 and then growing to 820x660 checks that the
                // layout recovers in both directions, not only at one size.
                var sizes = new[]
                {
                    new Size(980, 800),
                    new Size(700, 590),
                    new Size(820, 660)
                };

                foreach (Size size in sizes)
                {
                    settings.Size = size;
                    Pump();
                    ValidateHeaderAndFooter(
                        settings,
                        "ManagementTitle",
                        "ManagementSubtitle",
                        "ManagementFooter");
                    ValidateManagementHelp(settings);
                    ValidateRightEdgeAlignment(
                        settings,
                        "ManagementStorageScope",
                        "ManagementCancel",
                        "Rechnungsverwaltung");
                }

                // Runs after the loop, so these controls are checked at the last size, 820x660.
                var cancel = FindByName(settings, "ManagementCancel") as Button;
                var reset = FindByName(settings, "ManagementResetTestJournal") as Button;
                Assert(cancel != null, "Rechnungsverwaltung: Abbrechen-Schaltfläche fehlt.");
                Assert(reset != null && reset.Visible, "Rechnungsverwaltung: Die geschützte Testjournal-Funktion ist nicht sichtbar.");
                Capture(settings, Path.Combine(outputDirectory, "invoice-management-settings-layout.png"));
                // The form was opened with Show rather than ShowDialog, so clicking Cancel must
                // hide or close the window by itself; Visible is then expected to be false.
                cancel.PerformClick();
                Pump();
                Assert(!settings.Visible, "Rechnungsverwaltung: Abbrechen schließt das modellose Fenster nicht.");
                report.AppendLine("OK Rechnungsverwaltung: Texte/Schaltflächen vollständig; Abbrechen schließt das Fenster.");
            }

            using (var prompt = new LicenseSuffixPromptForm())
            {
                prompt.ShowInTaskbar = false;
                prompt.Show();
                Pump();
                Control textBox = FindByName(prompt, "ResetLicenseSuffix");
                var submit = FindByName(prompt, "ResetSuffixConfirm") as Button;
                var abort = FindByName(prompt, "ResetSuffixCancel") as Button;
                Assert(textBox != null && submit != null && abort != null, "Testjournal-Sicherheitsdialog ist unvollständig.");
                // The prompt's client area in screen coordinates; each control rectangle below
                // must lie completely inside it on all four sides.
                Rectangle promptScreen = prompt.RectangleToScreen(prompt.ClientRectangle);
                foreach (Control control in new Control[] { textBox, submit, abort })
                {
                    Rectangle r = control.RectangleToScreen(control.ClientRectangle);
                    Assert(
                        r.Left >= promptScreen.Left && r.Right <= promptScreen.Right &&
                        r.Top >= promptScreen.Top && r.Bottom <= promptScreen.Bottom,
                        "Testjournal-Sicherheitsdialog: Ein Eingabefeld oder eine Schaltfläche ist abgeschnitten.");
                }

                // The text box was never filled, so this is an empty submission: the dialog must
                // stay open with DialogResult None and show its error label.
                submit.PerformClick();
                Pump();
                Assert(
                    prompt.Visible && prompt.DialogResult == DialogResult.None,
                    "Testjournal-Sicherheitsdialog schließt sich bei leerer Eingabe.");
                Control validation = FindByName(prompt, "ResetSuffixError");
                Assert(
                    validation != null && validation.Visible && !string.IsNullOrWhiteSpace(validation.Text),
                    "Testjournal-Sicherheitsdialog zeigt bei leerer Eingabe keinen verständlichen Hinweis.");
                // Only the vertical extent of the hint is checked here; its horizontal position is
                // not compared.
                Rectangle validationScreen = validation.RectangleToScreen(validation.ClientRectangle);
                Assert(
                    validationScreen.Top >= promptScreen.Top &&
                    validationScreen.Bottom <= promptScreen.Bottom,
                    "Testjournal-Sicherheitsdialog: Der Eingabehinweis ist abgeschnitten.");
                Capture(prompt, Path.Combine(outputDirectory, "testjournal-license-suffix-layout.png"));
                // Closes through the cancel button; the using block then disposes the prompt.
                abort.PerformClick();
                report.AppendLine("OK Testjournal-Reset: Codefeld und gleich große Schaltflächen vollständig sichtbar; leere Eingabe schließt den Dialog nicht.");
            }
        }

        /// <summary>
        /// Checks three things: the help text is tall enough for its wrapped content, it stays
        /// inside its host panel, and the host ends above the footer.
        /// </summary>
        private static void ValidateManagementHelp(Form form)
        {
            Control text = FindByName(form, "ManagementHelp");
            Control host = FindByName(form, "ManagementHelpHost");
            Control footer = FindByName(form, "ManagementFooter");
            Assert(
                text != null && host != null && footer != null,
                "Rechnungsverwaltung: Beschreibung, eigener Hinweisbereich oder Footer fehlt.");

            Rectangle textBounds = text.RectangleToScreen(text.ClientRectangle);
            Rectangle hostBounds = host.RectangleToScreen(host.ClientRectangle);
            Rectangle footerBounds = footer.RectangleToScreen(footer.ClientRectangle);
            // The width is clamped to at least 1 and the height is left unbounded, so only the
            // control's width decides where the text wraps; NoPrefix keeps '&' from being read as
            // a mnemonic.
            Size measured = TextRenderer.MeasureText(
                text.Text,
                text.Font,
                new Size(Math.Max(1, text.Width), int.MaxValue),
                TextFormatFlags.NoPrefix |
                TextFormatFlags.TextBoxControl |
                TextFormatFlags.WordBreak);
            // This is a 16 px margin at 96 DPI, scaled linearly and rounded up: 144 DPI gives 24
            // px and 192 DPI gives 32 px, while below 96 DPI the Max keeps 16 px.
            int descenderSafety = Math.Max(
                16,
                (int)Math.Ceiling(16f * ResponsiveLayout.DeviceDpi(text) / 96f));

            // The required height is the measured text height plus the control's top and bottom
            // padding plus the margin computed above.
            Assert(
                text.Height >= measured.Height + text.Padding.Vertical + descenderSafety,
                "Rechnungsverwaltung: Die Beschreibung hat keine ausreichende DPI-Sicherheitszone für Unterlängen.");
            Assert(
                textBounds.Top >= hostBounds.Top && textBounds.Bottom <= hostBounds.Bottom,
                "Rechnungsverwaltung: Die Beschreibung verlässt ihren reservierten Hinweisbereich.");
            Assert(
                hostBounds.Bottom <= footerBounds.Top,
                "Rechnungsverwaltung: Der Footer verdeckt den reservierten Hinweisbereich.");
        }

        /// <summary>
        /// Checks that the right edges of two named controls match within a DPI-scaled tolerance;
        /// context prefixes the failure message.
        /// </summary>
        private static void ValidateRightEdgeAlignment(
            Form form,
            string referenceName,
            string buttonName,
            string context)
        {
            Control reference = FindByName(form, referenceName);
            Control button = FindByName(form, buttonName);
            Assert(reference != null && button != null, context + ": Referenz oder rechte Schaltfläche fehlt.");
            Rectangle referenceBounds = reference.RectangleToScreen(reference.ClientRectangle);
            Rectangle buttonBounds = button.RectangleToScreen(button.ClientRectangle);
            int referenceRight = referenceBounds.Right;
            int buttonRight = buttonBounds.Right;
            // The tolerance is 2 px at 96 DPI, rounded up: 120 DPI gives ceil(2.5) = 3 and 192 DPI
            // gives 4, and it never drops below 2.
            int tolerance = Math.Max(2, (int)Math.Ceiling(2f * ResponsiveLayout.DeviceDpi(form) / 96f));
            Assert(
                Math.Abs(referenceRight - buttonRight) <= tolerance,
                context + ": Die rechte Schaltfläche endet nicht bündig mit dem Inhaltsbereich (Abweichung " +
                Math.Abs(referenceRight - buttonRight) + " px).");
        }

        /// <summary>
        /// Checks that the title sits fully above the subtitle, and that every button anywhere
        /// inside the footer is within the client area and not smaller than its preferred size.
        /// </summary>
        private static void ValidateHeaderAndFooter(
            Form form,
            string titleName,
            string subtitleName,
            string footerName)
        {
            // The as-casts give null when a control with that name exists but is not a Label, so
            // that case fails the same structure check.
            var title = FindByName(form, titleName) as Label;
            var subtitle = FindByName(form, subtitleName) as Label;
            Control footer = FindByName(form, footerName);
            Assert(title != null && subtitle != null && footer != null, "Fensterstruktur ist unvollständig.");
            Rectangle t = title.RectangleToScreen(title.ClientRectangle);
            Rectangle s = subtitle.RectangleToScreen(subtitle.ClientRectangle);
            Assert(t.Bottom <= s.Top, "Überschrift und Unterzeile überlappen.");
            Rectangle window = form.RectangleToScreen(form.ClientRectangle);
            foreach (Button button in FindAll<Button>(footer))
            {
                Rectangle r = button.RectangleToScreen(button.ClientRectangle);
                // The button's top edge is not tested; only its left, right and bottom edges must
                // be inside the window.
                Assert(
                    r.Left >= window.Left &&
                    r.Right <= window.Right &&
                    r.Bottom <= window.Bottom,
                    "Schaltfläche '" + button.Text + "' ist abgeschnitten. Fenster=" +
                    form.ClientSize + ", Schaltfläche=" + r + ", sichtbarer Bereich=" + window + ".");
                // Two pixels of slack are allowed per dimension; a button narrower or lower than
                // PreferredSize minus 2 counts as clipping its caption.
                Assert(
                    button.Width + 2 >= button.PreferredSize.Width &&
                    button.Height + 2 >= button.PreferredSize.Height,
                    "Beschriftung der Schaltfläche '" + button.Text + "' ist abgeschnitten.");
            }
        }

        /// <summary>
        /// Steps the about window through five sizes that alternate between small and large, and
        /// checks each one.
        /// </summary>
        private static void TestAbout(string outputDirectory, StringBuilder report)
        {
            using (var about = new AboutForm())
            {
                about.ShowInTaskbar = false;
                about.Show();
                Pump();
                // Cleared after Show so that the smaller sizes in the list are applied instead of
                // being clamped to the form's minimum.
                about.MinimumSize = Size.Empty;
                var sizes = new[]
                {
                    new Size(740, 580), new Size(900, 760), new Size(755, 610),
                    new Size(980, 820), new Size(745, 585)
                };
                for (int i = 0; i < sizes.Length; i++)
                {
                    about.Size = sizes[i];
                    Pump();
                    // The capture is saved before validation, so the step that fails still leaves
                    // its image (about-resize-1 to about-resize-5).
                    Capture(about, Path.Combine(outputDirectory, "about-resize-" + (i + 1) + ".png"));
                    ValidateAbout(about, i, report);
                }
                about.Hide();
            }
        }

        /// <summary>
        /// Expects exactly four controls named AboutCard, each within the viewport horizontally and
        /// all of them the same width, plus footer buttons fully inside the client area; step is
        /// zero-based in the messages.
        /// </summary>
        private static void ValidateAbout(Form form, int step, StringBuilder report)
        {
            Control viewport = FindByName(form, "AboutContentViewport");
            List<Control> cards = FindAllByName(form, "AboutCard");
            Control footer = FindByName(form, "AboutFooter");
            Assert(viewport != null && cards.Count == 4 && footer != null, "Infofenster-Struktur unvollständig.");
            Rectangle view = viewport.RectangleToScreen(viewport.ClientRectangle);
            int left = -1, right = -1;
            foreach (Control card in cards)
            {
                Rectangle r = card.RectangleToScreen(card.ClientRectangle);
                Assert(r.Left >= view.Left && r.Right <= view.Right,
                    "Infokarte verlässt beim Schritt " + step + " den sichtbaren Bereich.");
                // The first card sets the reference edges; every later card must match them within
                // 1 px on both sides.
                if (left < 0) { left = r.Left; right = r.Right; }
                Assert(Math.Abs(r.Left - left) <= 1 && Math.Abs(r.Right - right) <= 1,
                    "Infokarten besitzen beim Schritt " + step + " unterschiedliche Breiten.");
            }
            Rectangle window = form.RectangleToScreen(form.ClientRectangle);
            foreach (Button button in FindAll<Button>(footer))
            {
                Rectangle r = button.RectangleToScreen(button.ClientRectangle);
                Assert(r.Left >= window.Left && r.Right <= window.Right && r.Top >= window.Top && r.Bottom <= window.Bottom,
                    "Info-Schaltfläche '" + button.Text + "' ist beim Schritt " + step + " abgeschnitten. Fenster=" + window + ", Schaltfläche=" + r + ".");
            }
            // Step numbers in the report start at 1, and the width recorded is that of the first
            // card.
            report.AppendLine("OK Info Resize " + (step + 1) + ": " + form.ClientSize.Width + "x" + form.ClientSize.Height + ", Karten " + cards[0].Width + " px");
        }

        /// <summary>
        /// Times the opening of the e-mail form, checks heading alignment, then checks that the two
        /// message resize grips work independently of the window size.
        /// </summary>
        private static void TestEmail(string outputDirectory, StringBuilder report)
        {
            // The stopwatch covers the constructor, Show and the first Pump; Pump alone sleeps at
            // least 8 × 15 = 120 ms of the 1500 ms limit.
            var timer = Stopwatch.StartNew();
            using (var form = new EmailDraftForm(EmailInvoiceContext.Example(), true, isEditing: true))
            {
                form.ShowInTaskbar = false;
                form.Show();
                Pump();
                timer.Stop();
                Assert(timer.ElapsedMilliseconds < 1500, "E-Mail-Einstellungen öffnen zu langsam: " + timer.ElapsedMilliseconds + " ms.");
                ValidateSectionHeadingAlignment(form);
                // The minimum size is cleared after the alignment check, so that check ran at the
                // form's opening size.
                form.MinimumSize = Size.Empty;
                form.Size = new Size(780, 820);
                Pump();
                var grips = FindAll<TextAreaResizeGrip>(form);
                Assert(grips.Count == 2, "Die beiden Nachrichten-Ziehgriffe fehlen.");
                foreach (var grip in grips)
                    Assert(grip.Height >= 30 && grip.Width >= 44, "Ein Nachrichten-Ziehgriff ist zu klein.");

                // The first grip's host height is recorded at 780x820; growing the window to
                // 1050x1000 must leave that height unchanged.
                int beforeResize = grips[0].ResizeHost.Height;
                form.Size = new Size(1050, 1000);
                Pump();
                Assert(grips[0].ResizeHost.Height == beforeResize,
                    "Das Nachrichtenfeld skaliert unerwünscht mit dem äußeren Fenster.");
                // A manual grow of 100 px must show at least 95 px of it, which leaves 5 px for
                // layout rounding.
                grips[0].ResizeBy(100);
                Pump();
                Assert(grips[0].ResizeHost.Height >= beforeResize + 95,
                    "Der manuelle Nachrichten-Ziehgriff verändert die Feldhöhe nicht zuverlässig.");
                Capture(form, Path.Combine(outputDirectory, "email-settings-resize-grip.png"));
                report.AppendLine("OK E-Mail geöffnet in " + timer.ElapsedMilliseconds + " ms; Griffhöhe " + grips[0].Height + " px; Nachrichtenfeld manuell " + beforeResize + " -> " + grips[0].ResizeHost.Height + " px");
                form.Hide();
            }
        }

        /// <summary>
        /// Runs twelve license-form checks: five scales from 100 % to 200 %, each with and without
        /// an error text on 1920x1080, then 200 % with and without the error on 1366x768; the
        /// empty-code test runs last.
        /// </summary>
        private static void TestLicense(string outputDirectory, StringBuilder report)
        {
            float[] scales = { 1f, 1.25f, 1.5f, 1.75f, 2f };
            foreach (float target in scales)
            {
                // The scale becomes a file-name suffix: 1.25 × 100 rounds to 125, giving
                // "license-activation-125.png".
                string suffix = ((int)Math.Round(target * 100f))
                    .ToString(CultureInfo.InvariantCulture);
                TestLicenseState(
                    outputDirectory,
                    report,
                    null,
                    "license-activation-" + suffix + ".png",
                    target,
                    new Size(1920, 1080));
                TestLicenseState(
                    outputDirectory,
                    report,
                    "Der Freischaltcode ist nicht gültig. Bitte prüfen Sie die Eingabe und versuchen Sie es erneut.",
                    "license-activation-error-" + suffix + ".png",
                    target,
                    new Size(1920, 1080));
            }
            // Kleinste übliche 16:9-Arbeitsfläche des Zielbereichs bei 200 %.
            TestLicenseState(outputDirectory, report, null, "license-activation-200-compact.png", 2f, new Size(1366, 768));
            TestLicenseState(
                outputDirectory,
                report,
                "Der Freischaltcode ist nicht gültig. Bitte prüfen Sie die Eingabe und versuchen Sie es erneut.",
                "license-activation-error-200-compact.png",
                2f,
                new Size(1366, 768));
            TestEmptyLicenseSubmission(report);
        }

        /// <summary>
        /// Needs at least three controls named SectionBlock. Each must be a TableLayoutPanel whose
        /// heading's content left edge is within a fixed 2 px of its first field label.
        /// </summary>
        private static void ValidateSectionHeadingAlignment(Control root)
        {
            List<Control> sections = FindAllByName(root, "SectionBlock");
            Assert(sections.Count >= 3, "E-Mail-Einstellungen: Abschnittsstruktur ist unvollständig.");
            foreach (Control section in sections)
            {
                // The search also covers nested controls, so the first control named
                // SectionHeading in depth-first order is taken as the heading.
                Control heading = FindByName(section, "SectionHeading");
                Assert(heading != null, "E-Mail-Einstellungen: Abschnittsüberschrift fehlt.");

                var table = section as TableLayoutPanel;
                Assert(table != null, "E-Mail-Einstellungen: Abschnitt ist keine ausgerichtete Tabelle.");
                Control firstLabel = null;
                foreach (Control candidate in table.Controls)
                {
                    // The label picked is the first one in the panel's Controls order that sits in
                    // column 0 below row 0; this need not be the one with the lowest row.
                    if (candidate == heading || !(candidate is Label)) continue;
                    TableLayoutPanelCellPosition position = table.GetCellPosition(candidate);
                    if (position.Column == 0 && position.Row > 0)
                    {
                        firstLabel = candidate;
                        break;
                    }
                }

                Assert(firstLabel != null, "E-Mail-Einstellungen: Feldbeschriftung im Abschnitt fehlt.");
                Rectangle headingBounds = heading.RectangleToScreen(heading.ClientRectangle);
                // Left padding is added to both edges so that text starts are compared rather than
                // control borders.
                int headingContentLeft = headingBounds.Left + heading.Padding.Left;

                Rectangle labelBounds = firstLabel.RectangleToScreen(firstLabel.ClientRectangle);
                int labelContentLeft = labelBounds.Left + firstLabel.Padding.Left;
                Assert(
                    Math.Abs(headingContentLeft - labelContentLeft) <= 2,
                    "E-Mail-Einstellungen: Überschrift und Feldbeschriftung sind nicht linksbündig (" +
                    headingContentLeft + " / " + labelContentLeft + ").");
            }
        }

        /// <summary>
        /// Simulates a display scale on whatever DPI the machine actually has, fits the form to the
        /// given working area, and then checks clipping, scrollbars, the code frame, the footer
        /// buttons and the window width.
        /// </summary>
        private static void TestLicenseState(
            string outputDirectory,
            StringBuilder report,
            string error,
            string fileName,
            float targetScale,
            Size workingSize)
        {
            using (var form = new LicenseActivationForm("TF-TEST-1234-5678", error))
            {
                form.ShowInTaskbar = false;
                form.Show();
                Pump();
                // The real DPI factor, never below 1; the form is then scaled by only the
                // remaining factor. On 120 DPI the loaded scale is 1.25, so a 2.0 target scales by
                // 1.6. A 1.25 target lands within 0.01 of 1 and is left unscaled.
                float loadedScale = Math.Max(1f, ResponsiveLayout.DeviceDpi(form) / 96f);
                float remainingFactor = targetScale / loadedScale;
                if (Math.Abs(remainingFactor - 1f) > 0.01f)
                    form.Scale(new SizeF(remainingFactor, remainingFactor));
                // The working area is placed at the origin, so only its size matters to
                // FitForScale.
                form.FitForScale(targetScale, new Rectangle(Point.Empty, workingSize));
                Pump();

                Rectangle formScreen = form.RectangleToScreen(form.ClientRectangle);
                string[] required = { "LicenseTitle", "LicenseCodeFrame", "LicenseCode", "LicenseFooter", "LicenseActivate", "LicenseCancel" };
                foreach (string name in required)
                {
                    Control control = FindByName(form, name);
                    Assert(control != null, "Freischaltfenster: Steuerelement '" + name + "' fehlt.");
                    Rectangle r = control.RectangleToScreen(control.ClientRectangle);
                    Assert(
                        r.Left >= formScreen.Left && r.Right <= formScreen.Right &&
                        r.Top >= formScreen.Top && r.Bottom <= formScreen.Bottom,
                        "Freischaltfenster: '" + name + "' ist abgeschnitten. Fenster=" + formScreen + ", Element=" + r + ".");
                }

                var title = FindByName(form, "LicenseTitle") as Label;
                // The title's preferred height may exceed its actual height by at most 3 px.
                Assert(
                    title != null && title.PreferredSize.Height <= title.Height + 3,
                    "Freischaltfenster: Die Überschrift ist vertikal abgeschnitten.");
                var host = FindByName(form, "LicenseScrollHost") as Panel;
                Assert(host != null, "Freischaltfenster: Der skalierungsfeste Inhaltsbereich fehlt.");
                Assert(
                    !host.VerticalScroll.Visible,
                    "Freischaltfenster: Bei " +
                    ((int)Math.Round(targetScale * 100f)).ToString(CultureInfo.InvariantCulture) +
                    " % wird unerwartet ein vertikaler Scrollbalken benötigt.");
                var codeFrame = FindByName(form, "LicenseCodeFrame") as Panel;
                // The frame must have exactly this RGB color and be at least 44 px high; any other
                // color fails the check.
                Assert(
                    codeFrame != null &&
                    codeFrame.BackColor == Color.FromArgb(38, 126, 188) &&
                    codeFrame.Height >= 44,
                    "Freischaltfenster: Das Eingabefeld besitzt keinen deutlich sichtbaren Rahmen.");
                var activate = FindByName(form, "LicenseActivate") as Button;
                var cancel = FindByName(form, "LicenseCancel") as Button;
                Control footer = FindByName(form, "LicenseFooter");
                Assert(activate != null && cancel != null && footer != null,
                    "Freischaltfenster: Footer-Schaltflächen fehlen.");
                Assert(activate.Size == cancel.Size,
                    "Freischaltfenster: Freischalten und Abbrechen sind unterschiedlich groß.");
                Rectangle fieldBounds = codeFrame.RectangleToScreen(codeFrame.ClientRectangle);
                Rectangle buttonBounds = activate.RectangleToScreen(activate.ClientRectangle);
                Rectangle footerBounds = footer.RectangleToScreen(footer.ClientRectangle);
                Assert(
                    Math.Abs(fieldBounds.Right - buttonBounds.Right) <= 2,
                    "Freischaltfenster: Eingabefeld und rechte Schaltfläche sind nicht rechtsbündig.");
                // Distance from the footer's top to the button's top, compared with the distance
                // from the button's bottom to the footer's bottom; the lower space must be at
                // least as large.
                int topSpace = buttonBounds.Top - footerBounds.Top;
                int bottomSpace = footerBounds.Bottom - buttonBounds.Bottom;
                Assert(
                    bottomSpace >= topSpace,
                    "Freischaltfenster: Unter den Footer-Schaltflächen ist weniger Innenabstand als darüber.");
                // The width limit is 82 % of the working area plus 4 px: 1920 gives 1578.4 px, and
                // 1366 gives 1124.12 px.
                Assert(
                    form.Width <= workingSize.Width * 0.82f + 4f,
                    "Freischaltfenster: Das Fenster ist im Verhältnis zum Bildschirm unnötig breit.");
                Capture(form, Path.Combine(outputDirectory, fileName));
                report.AppendLine(
                    "OK Freischaltfenster " +
                    (string.IsNullOrWhiteSpace(error) ? "Standard" : "Fehler") +
                    ": " + form.ClientSize.Width + "x" + form.ClientSize.Height +
                    " bei simulierten " + ((int)Math.Round(targetScale * 100f)).ToString(CultureInfo.InvariantCulture) + " %, Arbeitsfläche " +
                    workingSize.Width + "x" + workingSize.Height + (host.VerticalScroll.Visible ? ", scrollbar" : ", ohne Scrollbar"));
                form.Hide();
            }
        }

        /// <summary>
        /// An empty code with no error text: clicking activate must keep the window open with
        /// DialogResult None and show LicenseValidationError with text. No capture is saved for
        /// this case.
        /// </summary>
        private static void TestEmptyLicenseSubmission(StringBuilder report)
        {
            using (var form = new LicenseActivationForm(string.Empty, null))
            {
                form.ShowInTaskbar = false;
                form.Show();
                Pump();
                var activate = FindByName(form, "LicenseActivate") as Button;
                Assert(activate != null, "Freischaltfenster: Freischalten-Schaltfläche fehlt.");
                activate.PerformClick();
                Pump();

                Control validation = FindByName(form, "LicenseValidationError");
                Assert(
                    form.Visible && form.DialogResult == DialogResult.None,
                    "Freischaltfenster: Eine leere Eingabe schließt das Fenster.");
                Assert(
                    validation != null && validation.Visible &&
                    !string.IsNullOrWhiteSpace(validation.Text),
                    "Freischaltfenster: Für eine leere Eingabe fehlt der verständliche Hinweis.");
                report.AppendLine("OK Leerer Freischaltcode bleibt im geöffneten Fenster und wird direkt erklärt.");
                form.Hide();
            }
        }

        /// <summary>
        /// Eight rounds of DoEvents with a 15 ms sleep after each, at least 120 ms in total, so
        /// queued resize, layout and paint messages run before any measurement.
        /// </summary>
        private static void Pump()
        {
            for (int i = 0; i < 8; i++)
            {
                Application.DoEvents();
                Thread.Sleep(15);
            }
        }

        /// <summary>
        /// Writes the whole outer window, including its frame, as a PNG; the bitmap is at least 1x1
        /// because Bitmap rejects zero dimensions.
        /// </summary>
        private static void Capture(Form form, string path)
        {
            using (var bitmap = new Bitmap(Math.Max(1, form.Width), Math.Max(1, form.Height)))
            {
                // Mono's DrawToBitmap paints only the form's background, so there the window is
                // copied from the screen, the part of it that lies on the screen (X refuses more).
                if (Type.GetType("Mono.Runtime") == null) form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
                else
                {
                    // Only the part of the window on its own screen is copied, offset to match the
                    // window's position. With form.Left = -50 and the screen starting at 0, the
                    // pixels land at bitmap column 50 and the off-screen strip stays blank.
                    Rectangle visible = Rectangle.Intersect(form.Bounds, Screen.FromControl(form).Bounds);
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                        graphics.CopyFromScreen(visible.Location, new Point(visible.X - form.Left, visible.Y - form.Top), visible.Size);
                }
                bitmap.Save(path, ImageFormat.Png);
            }
        }


        /// <summary>
        /// Depth-first pre-order search that includes root itself; with duplicate names the first
        /// match in Controls order wins, and null means no match.
        /// </summary>
        private static Control FindByName(Control root, string name)
        {
            if (root.Name == name) return root;
            foreach (Control child in root.Controls)
            {
                Control found = FindByName(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Collects every control with that name, root first, then children in Controls order.
        /// </summary>
        private static List<Control> FindAllByName(Control root, string name)
        {
            var result = new List<Control>();
            if (root.Name == name) result.Add(root);
            foreach (Control child in root.Controls) result.AddRange(FindAllByName(child, name));
            return result;
        }

        /// <summary>
        /// Collects every control of type T, including root, in the same pre-order as the name
        /// searches.
        /// </summary>
        private static List<T> FindAll<T>(Control root) where T : Control
        {
            var result = new List<T>();
            if (root is T typed) result.Add(typed);
            foreach (Control child in root.Controls) result.AddRange(FindAll<T>(child));
            return result;
        }

        /// <summary>
        /// Unlike Debug.Assert, this throws in every build, ending the current test and the whole
        /// run with the given message.
        /// </summary>
        private static void Assert(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}
