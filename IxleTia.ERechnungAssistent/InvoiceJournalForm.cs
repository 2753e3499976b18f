/*
 * A window lists the invoice journal in a grid, with a summary line and buttons to open a record's
 * file or its folder. The constructor builds a three-row layout (header, grid, footer), sets up
 * window sizing and then calls Reload. Reload refills the grid from
 * InvoiceJournalStore.ListInvoices and stores each record in its row's Tag. SelectedRecord reads
 * that Tag back, and UpdateButtons, OpenFile and OpenFolder all work from it. Every launch goes
 * through Start, which turns a failure into a warning box instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// The local journal of every workbook: reserved numbers and final invoices, newest first,
    /// with their files.
    /// </summary>
    internal sealed class InvoiceJournalForm : Form
    {
        /// <summary>
        /// Columns are added under names and later looked up by those names ("Amount", "File"), so
        /// renaming one means changing every lookup too.
        /// </summary>
        private readonly DataGridView grid = new DataGridView();
        private readonly Label summary;
        private readonly Button openFileButton;
        private readonly Button openFolderButton;

        internal InvoiceJournalForm()
        {
            Text = "Rechnungsjournal – TabellenFaktura";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(244, 247, 250);
            BrandResources.Apply(this);

            // Only the middle row takes a percentage, so the grid gets all the leftover height,
            // while the header and footer shrink to their content.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = Padding.Empty, Margin = Padding.Empty };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            root.Controls.Add(CustomerUi.CreateHeader(
                "Rechnungsjournal",
                "Reservierte und endgültig erstellte Rechnungen aus allen Excel-Arbeitsmappen.",
                "JournalTitle",
                "JournalSubtitle"), 0, 0);

            // The body and the footer share the right padding, so the grid and the close button
            // end at the same edge.
            Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 20, 28, 18), Margin = Padding.Empty };
            grid.Name = "JournalGrid";
            CustomerUi.ConfigureGrid(grid);
            grid.Columns.Add("Number", "Rechnungsnummer");
            grid.Columns.Add("Date", "Datum");
            grid.Columns.Add("Buyer", "Käufer");
            grid.Columns.Add("Amount", "Betrag");
            grid.Columns.Add("Format", "Format");
            grid.Columns.Add("Status", "Status");
            grid.Columns.Add("File", "Datei");
            grid.Columns["Amount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns["Number"].FillWeight = 110;
            grid.Columns["Date"].FillWeight = 70;
            grid.Columns["Buyer"].FillWeight = 150;
            grid.Columns["Amount"].FillWeight = 85;
            grid.Columns["Format"].FillWeight = 70;
            grid.Columns["Status"].FillWeight = 75;
            grid.Columns["File"].FillWeight = 160;
            // This can also fire while Reload clears and refills the rows; Reload calls
            // UpdateButtons again at its end, so the final state is still correct.
            grid.SelectionChanged += delegate { UpdateButtons(); };
            // RowIndex is -1 for a double-click on the column header, which is skipped. OpenFile
            // then acts on SelectedRecord, not on the clicked row index.
            grid.CellDoubleClick += (sender, args) => { if (args.RowIndex >= 0) OpenFile(sender, args); };
            body.Controls.Add(grid);
            root.Controls.Add(body, 0, 1);

            TableLayoutPanel footer = new TableLayoutPanel
            {
                Name = "JournalFooter",
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                RowCount = 1,
                Padding = new Padding(28, 16, 28, 16),
                Margin = Padding.Empty,
                BackColor = Color.FromArgb(239, 243, 247)
            };
            // The first column takes all the spare width, so the summary stretches and the three
            // auto-sized buttons sit at the right edge.
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 3; i++) footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            summary = new Label { Name = "JournalSummary", AutoSize = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(74, 96, 118), Margin = Padding.Empty };
            openFolderButton = CustomerUi.CreateButton("JournalOpenFolder", "Ordner öffnen", 140, false);
            openFolderButton.Click += OpenFolder;
            openFileButton = CustomerUi.CreateButton("JournalOpenFile", "Datei öffnen", 140, true);
            openFileButton.Click += OpenFile;
            Button close = CustomerUi.CreateButton("JournalClose", "Schließen", 130, false);
            close.Click += delegate { Close(); };
            footer.Controls.Add(summary, 0, 0);
            footer.Controls.Add(openFolderButton, 1, 0);
            footer.Controls.Add(openFileButton, 2, 0);
            footer.Controls.Add(close, 3, 0);
            root.Controls.Add(footer, 0, 2);
            // Setting CancelButton makes the Escape key click the close button.
            CancelButton = close;

            WindowSizeStore.Configure(this, WindowLayoutProfiles.InvoiceJournal, null, null);
            Reload();
        }

        /// <summary>
        /// Reads the journal again and keeps the selected entry selected when it is still listed.
        /// </summary>
        internal void Reload()
        {
            // The selection is captured before Rows.Clear, because clearing the rows discards it.
            InvoiceJournalRecord selected = SelectedRecord;
            List<InvoiceJournalRecord> records = InvoiceJournalStore.ListInvoices();
            grid.Rows.Clear();
            int reserved = 0;
            foreach (InvoiceJournalRecord record in records)
            {
                // Any status other than StatusFinal is counted and shown as reserved.
                bool final = record.Status == InvoiceJournalStore.StatusFinal;
                if (!final) reserved++;
                // A record with the date DateTime.MinValue shows an empty date cell.
                int row = grid.Rows.Add(
                    record.InvoiceNumber,
                    record.InvoiceDate == DateTime.MinValue ? "" : record.InvoiceDate.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture),
                    record.BuyerName,
                    // A reserved number has no amount yet.
                    final ? record.Total.ToString("N2", CultureInfo.CurrentCulture) + " " + record.Currency : "",
                    record.Format,
                    final ? "Endgültig" : "Reserviert",
                    string.IsNullOrWhiteSpace(record.OutputPath) ? "" : Path.GetFileName(record.OutputPath));
                grid.Rows[row].Tag = record;
                grid.Rows[row].Cells["File"].ToolTipText = record.OutputPath;
                if (!final) grid.Rows[row].DefaultCellStyle.ForeColor = Color.FromArgb(122, 96, 40);
                // The previously selected entry is matched by Id, not by reference, because
                // ListInvoices returns fresh record objects.
                if (selected != null && record.Id == selected.Id) grid.CurrentCell = grid.Rows[row].Cells[0];
            }
            // If the old entry is gone, or nothing was selected before, the first row is selected
            // as a fallback.
            if (grid.SelectedRows.Count == 0 && grid.Rows.Count > 0) grid.CurrentCell = grid.Rows[0].Cells[0];
            // For example, three records with one reserved give "3 Einträge, davon 2 endgültig und
            // 1 reserviert".
            summary.Text = records.Count == 0
                ? "Noch keine Einträge im Journal."
                : records.Count.ToString(CultureInfo.CurrentCulture) + " Einträge, davon " + (records.Count - reserved).ToString(CultureInfo.CurrentCulture)
                    + " endgültig und " + reserved.ToString(CultureInfo.CurrentCulture) + " reserviert";
            UpdateButtons();
        }

        private InvoiceJournalRecord SelectedRecord
        {
            // Only the first selected row counts; a row whose Tag is not a journal record yields
            // null.
            get { return grid.SelectedRows.Count == 0 ? null : grid.SelectedRows[0].Tag as InvoiceJournalRecord; }
        }

        private void UpdateButtons()
        {
            // Reserved entries have no file yet.
            InvoiceJournalRecord record = SelectedRecord;
            bool hasFile = record != null && !string.IsNullOrWhiteSpace(record.OutputPath);
            openFileButton.Enabled = hasFile;
            openFolderButton.Enabled = hasFile;
        }

        /// <summary>
        /// The EventHandler signature lets this method serve both the button click and the grid
        /// double-click.
        /// </summary>
        private void OpenFile(object sender, EventArgs args)
        {
            InvoiceJournalRecord record = SelectedRecord;
            if (record == null || string.IsNullOrWhiteSpace(record.OutputPath)) return;
            // The stored path may point to a file that was moved or deleted since it was recorded,
            // so it is checked before launching.
            if (!File.Exists(record.OutputPath))
            {
                ShowMissing(record.OutputPath);
                return;
            }
            // With UseShellExecute, the file opens in whatever program is associated with its
            // extension.
            Start(new ProcessStartInfo(record.OutputPath) { UseShellExecute = true });
        }

        private void OpenFolder(object sender, EventArgs args)
        {
            InvoiceJournalRecord record = SelectedRecord;
            if (record == null || string.IsNullOrWhiteSpace(record.OutputPath)) return;
            if (File.Exists(record.OutputPath))
            {
                // Explorer opens the folder with the file selected.
                Start(new ProcessStartInfo("explorer.exe", "/select,\"" + record.OutputPath + "\"") { UseShellExecute = true });
                return;
            }
            // If the file is missing, the method falls back to its folder, which then opens
            // without any file selected.
            string folder = Path.GetDirectoryName(record.OutputPath);
            // GetDirectoryName can return null or an empty string, for example for a root path, so
            // both cases are treated as missing.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                ShowMissing(record.OutputPath);
                return;
            }
            Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }

        private void Start(ProcessStartInfo info)
        {
            // Launch errors, such as a missing file association, are caught and shown to the user
            // instead of ending the form.
            try { Process.Start(info); }
            catch (Exception exception)
            {
                MessageBox.Show(this, "Die Datei oder der Ordner konnte nicht geöffnet werden. " + exception.Message, "Rechnungsjournal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ShowMissing(string path)
        {
            MessageBox.Show(this, "Die Rechnungsdatei wurde nicht gefunden:\r\n" + path + "\r\n\r\nSie wurde möglicherweise verschoben oder gelöscht.", "Rechnungsjournal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
