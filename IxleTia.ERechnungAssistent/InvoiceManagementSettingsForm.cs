/*
 * Shows a settings dialog for invoice numbering (prefix, digit count, first running number) and
 * the local archive folder, stored per selectable scope, plus a guarded reset of the test journal.
 * The constructor builds a four-row layout of header, scrollable fields, help text and footer
 * buttons, fills the scope list, and then loads the fields for the chosen scope. Changing the
 * scope reloads all four fields from that scope. Save validates the input and creates the archive
 * folder before it writes the scope choice and the four values. Every settings read and write
 * receives the workbook passed to the constructor.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    internal sealed class InvoiceManagementSettingsForm : Form
    {
        /// <summary>
        /// Held only to be passed unchanged to ScopedSettingsStore.Options and to every
        /// InvoiceManagementPreferences Get and Set call.
        /// </summary>
        private readonly object workbook;
        /// <summary>
        /// Holds SettingsStorageOption items; SelectedScope reads the chosen one back.
        /// </summary>
        private readonly PaddedComboBox storageScope;
        private readonly PaddedTextBox prefix;
        /// <summary>
        /// Limited to 1 through 12; Save writes the whole-number value.
        /// </summary>
        private readonly PaddedNumericUpDown digits;
        /// <summary>
        /// Limited to 1 through 999999999; like digits, it is loaded through DecimalSetting and
        /// saved as an invariant-culture integer.
        /// </summary>
        private readonly PaddedNumericUpDown firstNumber;
        private readonly PaddedTextBox archive;

        internal InvoiceManagementSettingsForm(object activeWorkbook)
        {
            workbook = activeWorkbook;
            Text = "Rechnungsverwaltung einrichten – TabellenFaktura";
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            ForeColor = Color.FromArgb(19, 43, 69);
            Font = new Font("Segoe UI", 10f);
            AutoScaleMode = AutoScaleMode.Dpi;
            BrandResources.Apply(this);
            WindowSizeStore.Configure(this, WindowLayoutProfiles.InvoiceManagementSettings, null, null);

            // Row 0 (header), row 2 (help) and row 3 (footer) size to their content, and row 1
            // takes all remaining height. Extra window height therefore goes to the field area,
            // which scrolls when it gets too small.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            TableLayoutPanel header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.FromArgb(27, 52, 82),
                Padding = new Padding(28, 18, 28, 16)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.Controls.Add(new Label
            {
                Name = "ManagementTitle",
                Text = "Rechnungsverwaltung",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI Semibold", 23f),
                ForeColor = Color.White,
                Margin = new Padding(-8, 0, 0, 8)
            }, 0, 0);
            header.Controls.Add(new Label
            {
                Name = "ManagementSubtitle",
                Text = "Nummernkreis und lokales Rechnungsarchiv festlegen.",
                AutoSize = true,
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(205, 222, 239),
                Margin = new Padding(4, 0, 0, 0)
            }, 0, 1);
            root.Controls.Add(header, 0, 0);

            TableLayoutPanel content = new TableLayoutPanel
            {
                Name = "ManagementContent",
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 7,
                Padding = new Padding(34, 24, 30, 8),
                Margin = Padding.Empty,
                AutoScroll = true
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Six auto-sized rows hold the five fields and the folder button. The seventh row
            // takes the leftover space, so the fields stay packed at the top.
            for (int i = 0; i < 6; i++)
                content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            storageScope = new PaddedComboBox
            {
                Name = "ManagementStorageScope",
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                MinimumSize = new Size(440, 38)
            };
            foreach (SettingsStorageOption option in ScopedSettingsStore.Options(workbook))
                storageScope.Items.Add(option);
            // The dialog opens on the scope last saved under "invoiceManagement", or Central if
            // none has been saved.
            SettingsStorageScope selectedScope = ScopedSettingsStore.GetSelectedScope("invoiceManagement", SettingsStorageScope.Central);
            // Index 1 is chosen for Workbook and index 0 for every other scope, so this relies on
            // the item order from ScopedSettingsStore.Options. The change handler is attached only
            // at the end of the constructor, so this assignment cannot trigger LoadSettings while
            // prefix, digits and the other fields are still null.
            storageScope.SelectedIndex = selectedScope == SettingsStorageScope.Workbook ? 1 : 0;
            prefix = new PaddedTextBox { Dock = DockStyle.Fill };
            digits = new PaddedNumericUpDown { Dock = DockStyle.Fill, Minimum = 1, Maximum = 12 };
            firstNumber = new PaddedNumericUpDown { Dock = DockStyle.Fill, Minimum = 1, Maximum = 999999999 };
            archive = new PaddedTextBox { Dock = DockStyle.Fill };

            AddRow(content, 0, "Speicherort", storageScope);
            AddRow(content, 1, "Präfix", prefix);
            AddRow(content, 2, "Anzahl Ziffern", digits);
            AddRow(content, 3, "Erste laufende Nummer", firstNumber);
            AddRow(content, 4, "Rechnungsarchiv", archive);
            Button choose = FormButton("ManagementChooseArchive", "Ordner auswählen", false, 180);
            choose.Dock = DockStyle.Top;
            choose.Click += ChooseArchive;
            // An empty label fills column 0, which puts the folder button under the input column.
            content.Controls.Add(new Label { AutoSize = true }, 0, 5);
            content.Controls.Add(choose, 1, 5);
            root.Controls.Add(content, 0, 1);

            TableLayoutPanel helpHost = new TableLayoutPanel
            {
                Name = "ManagementHelpHost",
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 1,
                Padding = new Padding(34, 4, 30, 8),
                Margin = Padding.Empty,
                BackColor = Color.White
            };
            helpHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            helpHost.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // AutoSize is off so the text wraps to the host width; fitHelp sets the height
            // instead.
            Label help = new Label
            {
                Name = "ManagementHelp",
                Text = "Im Präfix sind {JJJJ} beziehungsweise {JJ} für das Rechnungsjahr möglich. Beispiel: RE-{JJJJ}-0001. Reservierte und vergebene Rechnungsnummern werden unabhängig vom gewählten Speicherort zentral gegen Dubletten geschützt.",
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(74, 96, 118),
                AutoSize = false,
                Padding = new Padding(0, 4, 0, 12),
                Margin = Padding.Empty,
                TextAlign = ContentAlignment.TopLeft,
                UseCompatibleTextRendering = false
            };
            helpHost.Controls.Add(help, 0, 0);
            // Computes the wrapped height of the help text by hand. The width is the host client
            // width minus its 34 + 30 padding. Below 260 pixels the layout is treated as not
            // ready, and nothing changes. The height is the measured text, plus the label's 4 + 12
            // vertical padding, plus spacing. Spacing is 16 at 96 DPI and 24 at 144 DPI (16 × 144
            // / 96), and never less than 16. For example, a 60-pixel text at 96 DPI gives 60 + 16
            // + 16 = 92. MinimumSize keeps the auto-sized row from shrinking below that.
            EventHandler fitHelp = delegate
            {
                int width = helpHost.ClientSize.Width - helpHost.Padding.Horizontal;
                if (width < 260) return;
                Size measured = TextRenderer.MeasureText(help.Text, help.Font, new Size(width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                int spacing = Math.Max(16, (int)Math.Ceiling(16f * ResponsiveLayout.DeviceDpi(help) / 96f));
                int height = measured.Height + help.Padding.Vertical + spacing;
                help.MinimumSize = new Size(0, height);
                help.Size = new Size(width, height);
            };
            helpHost.SizeChanged += fitHelp;
            // BeginInvoke queues the call so it runs after the Shown handler returns, once the
            // window has its displayed size. Later resizes go through SizeChanged.
            Shown += delegate
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    fitHelp(helpHost, EventArgs.Empty);
                });
            };
            root.Controls.Add(helpHost, 0, 2);

            TableLayoutPanel footer = new TableLayoutPanel
            {
                Name = "ManagementFooter",
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                RowCount = 1,
                Padding = new Padding(34, 14, 30, 14),
                Margin = Padding.Empty,
                BackColor = Color.FromArgb(245, 248, 251)
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The reset button sits left in the footer. Its red text and border set it apart from
            // the save and cancel pair.
            Button resetJournal = FormButton("ManagementResetTestJournal", "Testjournal zurücksetzen", false, 230);
            resetJournal.ForeColor = Color.FromArgb(176, 45, 45);
            resetJournal.FlatAppearance.BorderColor = Color.FromArgb(205, 92, 92);
            resetJournal.Click += ResetTestJournal;
            resetJournal.Margin = Padding.Empty;
            Button cancel = FormButton("ManagementCancel", "Abbrechen", false, 145);
            cancel.DialogResult = DialogResult.Cancel;
            // DialogResult.Cancel and Close both end the dialog without writing anything. Any
            // edits in the fields are simply dropped.
            cancel.Click += delegate { Close(); };
            Button save = FormButton("ManagementSave", "Einstellungen speichern", true, 230);
            save.Click += Save;
            save.Margin = Padding.Empty;
            cancel.Margin = new Padding(8, 0, 0, 0);
            footer.Controls.Add(resetJournal, 0, 0);
            // Column 1 is the only percent column, so it absorbs the slack and pushes save and
            // cancel to the right edge.
            footer.Controls.Add(save, 2, 0);
            footer.Controls.Add(cancel, 3, 0);
            root.Controls.Add(footer, 0, 3);
            // Lets Escape trigger the same cancel path as the button.
            CancelButton = cancel;
            // From here on, every scope change reloads all four fields from the new scope and
            // overwrites unsaved edits. The explicit call below fills them once for the initial
            // scope.
            storageScope.SelectedIndexChanged += delegate { LoadSettings(); };
            LoadSettings();
        }

        /// <summary>
        /// Falls back to Central when nothing is selected or the item is not a
        /// SettingsStorageOption. Save and LoadSettings both resolve the scope through here.
        /// </summary>
        private SettingsStorageScope SelectedScope
        {
            get
            {
                SettingsStorageOption selected = storageScope.SelectedItem as SettingsStorageOption;
                return selected == null ? SettingsStorageScope.Central : selected.Scope;
            }
        }

        /// <summary>
        /// Reads each field from the selected scope, with these defaults: prefix "RE-{JJJJ}-", 4
        /// digits, start number 1, and InvoiceJournalStore.DefaultArchiveDirectory.
        /// </summary>
        private void LoadSettings()
        {
            SettingsStorageScope scope = SelectedScope;
            prefix.Text = InvoiceManagementPreferences.Get("number.prefix", "RE-{JJJJ}-", workbook, scope);
            digits.Value = DecimalSetting("number.digits", 4m, scope);
            firstNumber.Value = DecimalSetting("number.start", 1m, scope);
            archive.Text = InvoiceManagementPreferences.Get("archive.root", InvoiceJournalStore.DefaultArchiveDirectory, workbook, scope);
        }

        /// <summary>
        /// The browser opens at the current archive text. Only an OK result replaces it, so
        /// cancelling keeps the typed path.
        /// </summary>
        private void ChooseArchive(object sender, EventArgs args)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog
            {
                Description = "Ordner für das lokale Rechnungsarchiv auswählen",
                SelectedPath = archive.Text
            })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) archive.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Checks run in order: prefix, then archive text, then folder creation. The first failure
        /// shows a warning and returns, and the dialog stays open.
        /// </summary>
        private void Save(object sender, EventArgs args)
        {
            // A prefix made only of whitespace is rejected. Accepted prefixes and paths are saved
            // trimmed.
            if (string.IsNullOrWhiteSpace(prefix.Text))
            {
                MessageBox.Show(this, "Bitte gib ein Präfix für den Nummernkreis ein.", "Nummernkreis", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(archive.Text))
            {
                MessageBox.Show(this, "Bitte wähle einen Archivordner aus.", "Rechnungsarchiv", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The folder is created before anything is written, so if creation throws, no setting
            // and no scope choice is saved; the failure is reported and the window stays open.
            try { Directory.CreateDirectory(archive.Text.Trim()); }
            catch (Exception exception)
            {
                MessageBox.Show(this, "Der Archivordner konnte nicht angelegt werden.\r\n\r\n" + exception.Message, "Rechnungsarchiv", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The scope choice is saved first, so the next opening of the dialog starts on the
            // scope these four values are written to.
            ScopedSettingsStore.SetSelectedScope("invoiceManagement", SelectedScope);
            InvoiceManagementPreferences.Set("number.prefix", prefix.Text.Trim(), workbook, SelectedScope);
            // The cast drops any fraction. The invariant-culture integer text is what
            // DecimalSetting parses back with NumberStyles.Integer.
            InvoiceManagementPreferences.Set("number.digits", ((int)digits.Value).ToString(CultureInfo.InvariantCulture), workbook, SelectedScope);
            InvoiceManagementPreferences.Set("number.start", ((int)firstNumber.Value).ToString(CultureInfo.InvariantCulture), workbook, SelectedScope);
            InvoiceManagementPreferences.Set("archive.root", archive.Text.Trim(), workbook, SelectedScope);
            // Reports success to a caller using ShowDialog before the form closes.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The actual reset runs only after every gate has passed: the journal is not already
        /// empty, the user confirms, a license code is stored, and the entered suffix matches it.
        /// Each gate that fails returns without touching the journal.
        /// </summary>
        private void ResetTestJournal(object sender, EventArgs args)
        {
            JournalResetSummary summary = InvoiceJournalStore.GetTestJournalResetSummary();
            // Treated as empty when there are no invoices and no number series. The event count is
            // not part of this check.
            if (summary.InvoiceCount == 0 && summary.NumberSeriesCount == 0)
            {
                MessageBox.Show(this, "Das Testjournal und die Nummernkreise sind bereits leer.", "Testjournal zurücksetzen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Button2 makes No the default, so pressing Enter does not confirm the reset.
            DialogResult answer = MessageBox.Show(this,
                "Soll das lokale Testjournal wirklich zurückgesetzt werden?\r\n\r\n" +
                summary.InvoiceCount.ToString(CultureInfo.CurrentCulture) + " Journaleinträge, " +
                summary.EventCount.ToString(CultureInfo.CurrentCulture) + " Verlaufsereignisse und " +
                summary.NumberSeriesCount.ToString(CultureInfo.CurrentCulture) +
                " Nummernkreise werden entfernt.\r\n\r\nE-Mail-, Vorlagen-, Fenster- und Lizenzeinstellungen sowie vorhandene PDF-/XML-Dateien bleiben erhalten.\r\n\r\nUnmittelbar vor dem Zurücksetzen wird automatisch eine Datenbank-Sicherung angelegt.",
                "Testjournal zurücksetzen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes) return;

            if (!LicenseService.HasStoredLicenseCode)
            {
                MessageBox.Show(this, "Es ist kein aktivierter Freischaltcode auf diesem PC gespeichert. Das Testjournal kann deshalb nicht zurückgesetzt werden.", "Freischaltcode erforderlich", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Cancelling the prompt aborts silently. The suffix check runs inside the using block
            // so the prompt is still available when EnteredSuffix is read.
            using (LicenseSuffixPromptForm prompt = new LicenseSuffixPromptForm())
            {
                if (prompt.ShowDialog(this) != DialogResult.OK) return;
                if (!LicenseService.VerifyCurrentLicenseSuffix(prompt.EnteredSuffix))
                {
                    MessageBox.Show(this, "Die letzten vier Zeichen stimmen nicht mit dem aktivierten Freischaltcode überein. Das Testjournal wurde nicht verändert.", "Sicherheitsprüfung fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            try
            {
                // The success message uses the counts and backup path returned by this call, not
                // the summary fetched before the confirmation.
                JournalResetSummary reset = InvoiceJournalStore.ResetTestJournal();
                MessageBox.Show(this,
                    "Das Testjournal wurde vollständig zurückgesetzt.\r\n\r\n" +
                    reset.InvoiceCount.ToString(CultureInfo.CurrentCulture) + " Journaleinträge und " +
                    reset.NumberSeriesCount.ToString(CultureInfo.CurrentCulture) +
                    " Nummernkreise wurden entfernt.\r\n\r\nAutomatische Sicherung:\r\n" + reset.BackupPath,
                    "Testjournal zurückgesetzt", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, "Das Testjournal konnte nicht zurückgesetzt werden. Es wurden keine unbestätigten Änderungen vorgenommen.\r\n\r\n" + exception.Message,
                    "Zurücksetzen fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The fallback is formatted in invariant culture and passed as Get's default, so a missing
        /// key parses back to the same fallback. Text that is not an integer under
        /// NumberStyles.Integer, such as "4.5" or "vier", also yields the fallback. Surrounding
        /// whitespace and a sign are accepted, so " 6 " gives 6.
        /// </summary>
        private decimal DecimalSetting(string key, decimal fallback, SettingsStorageScope scope)
        {
            decimal value;
            if (!decimal.TryParse(InvoiceManagementPreferences.Get(key, fallback.ToString(CultureInfo.InvariantCulture), workbook, scope), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return fallback;
            return value;
        }

        /// <summary>
        /// Puts a caption in column 0 and the control in column 1 of the given row. The label's
        /// 38-pixel minimum height and 10-pixel vertical margin line it up with a control that has
        /// 8-pixel margins and a 38-pixel minimum height, like the scope list.
        /// </summary>
        private static void AddRow(TableLayoutPanel panel, int row, string caption, Control control)
        {
            panel.Controls.Add(new Label
            {
                Text = caption,
                AutoSize = true,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI Semibold", 10f),
                Margin = new Padding(0, 10, 18, 10),
                MinimumSize = new Size(190, 38)
            }, 0, row);
            control.Margin = new Padding(0, 8, 0, 8);
            panel.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Builds flat buttons at least 42 pixels high and minimumWidth wide, growing with longer
        /// text. The default border color is set first, so PrimaryButtonStyle.Configure runs last
        /// for primary buttons and any border it sets takes precedence.
        /// </summary>
        internal static Button FormButton(string name, string text, bool primary, int minimumWidth)
        {
            Button button = new Button
            {
                Name = name,
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(minimumWidth, 42),
                Padding = new Padding(14, 6, 14, 6),
                Margin = new Padding(8, 0, 0, 0),
                FlatStyle = FlatStyle.Flat
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(126, 158, 190);
            if (primary) PrimaryButtonStyle.Configure(button);
            return button;
        }
    }
}
