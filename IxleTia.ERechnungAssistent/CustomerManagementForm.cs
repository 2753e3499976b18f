/*
 * Windows Forms dialog for keeping customer records in CustomerStore and moving them between the
 * store and Excel. The left column lists the search results for the filter text and the archived
 * checkbox. The right column edits one record, held in current. Reload rebuilds the grid and
 * reselects the edited customer by Id, and selecting a row copies its record into the editor.
 * Save, archive, import, insert and CSV export all work from current or from the editor's text
 * boxes, and any exception they throw is shown in a warning box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    internal sealed class CustomerManagementForm : Form
    {
        /// <summary>
        /// The Excel application handle is kept as a plain object and may be null; when it is null,
        /// both the insert and import buttons stay disabled.
        /// </summary>
        private readonly object excelApplication;
        private readonly Button insertButton;
        /// <summary>
        /// The record shown in the editor. It is a copy of a grid row's record, a new unsaved
        /// record, or an imported one. It is null only before the first load and right after an
        /// archive toggle.
        /// </summary>
        private CustomerRecord current;
        /// <summary>
        /// True while Reload rebuilds the grid, so the SelectionChanged events raised by clearing
        /// and refilling rows do not load half-built selections into the editor.
        /// </summary>
        private bool loading;
        private readonly PaddedTextBox search = new PaddedTextBox();
        private readonly CheckBox includeArchived = new CheckBox();
        private readonly DataGridView grid = new DataGridView();
        /// <summary>
        /// Text boxes keyed by the short names given to AddField; SetFields and ReadFields index
        /// this dictionary with the same literal keys, so a key renamed in one place only would
        /// fail at lookup.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, PaddedTextBox> fields = new System.Collections.Generic.Dictionary<string, PaddedTextBox>();
        private readonly PaddedTextBox paymentDays = new PaddedTextBox();
        private readonly Button archiveButton = new Button();

        internal CustomerManagementForm(object application)
        {
            excelApplication = application;
            Text = "Kundenverwaltung – TabellenFaktura";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(244, 247, 250);
            BrandResources.Apply(this);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Name = "CustomerManagementRoot",
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            root.Controls.Add(CustomerUi.CreateHeader(
                "Kundenverwaltung",
                "Kundendaten zentral speichern, bearbeiten und in jede Excel-Rechnung übernehmen.",
                "CustomerTitle",
                "CustomerSubtitle"), 0, 0);

            Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 20, 28, 18) };
            // Two columns split 40/60: the customer list on the left, the editor on the right.
            TableLayoutPanel columns = new TableLayoutPanel
            {
                Name = "CustomerManagementColumns",
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty
            };
            columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
            columns.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            Panel listPanel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 6, 0) };
            Panel editPanel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(6, 0, 0, 0) };
            columns.Controls.Add(listPanel, 0, 0);
            columns.Controls.Add(editPanel, 1, 0);
            body.Controls.Add(columns);
            root.Controls.Add(body, 0, 1);
            BuildList(listPanel);
            BuildEditor(editPanel);

            TableLayoutPanel footer = new TableLayoutPanel
            {
                Name = "CustomerFooter",
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                RowCount = 1,
                Padding = new Padding(28, 20, 28, 20),
                Margin = Padding.Empty,
                BackColor = Color.FromArgb(239, 243, 247)
            };
            // The empty first column takes all spare width, which pushes the three buttons in
            // columns 1 to 3 to the right edge.
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Button close = CustomerUi.CreateButton("CustomerClose", "Schließen", 130, false);
            close.Click += delegate { Close(); };
            insertButton = CustomerUi.CreateButton("CustomerInsert", "In Excel einfügen", 180, true);
            insertButton.Enabled = excelApplication != null;
            insertButton.Click += InsertIntoExcel;
            Button export = CustomerUi.CreateButton("CustomerExport", "CSV exportieren", 155, false);
            export.Click += ExportCsv;
            export.Margin = Padding.Empty;
            footer.Controls.Add(export, 1, 0);
            footer.Controls.Add(insertButton, 2, 0);
            footer.Controls.Add(close, 3, 0);
            root.Controls.Add(footer, 0, 2);
            // The constructor never calls Reload itself; Reload is handed over as both callbacks
            // here.
            WindowSizeStore.Configure(this, WindowLayoutProfiles.CustomerManagement, Reload, Reload);
        }

        internal void Reload()
        {
            // An unsaved record has no Id yet, so it yields "", which the check after the loop
            // treats as the unsaved case.
            string selectedId = current == null ? "" : current.Id;
            System.Collections.Generic.List<CustomerRecord> records = CustomerStore.Search(search.Text, includeArchived.Checked);
            loading = true;
            grid.Rows.Clear();
            foreach (CustomerRecord record in records)
            {
                // Archived customers only appear when the checkbox is ticked, and they are marked
                // in the name column so they stand out in the mixed list.
                string name = record.Archived ? record.Name + " (archiviert)" : record.Name;
                int row = grid.Rows.Add(record.CustomerNumber, name, record.Postcode, record.City);
                // The row keeps its record in Tag; LoadSelected reads it back from there, so grid
                // cells are display-only.
                grid.Rows[row].Tag = record;
                if (record.Id == selectedId) grid.CurrentCell = grid.Rows[row].Cells[0];
            }
            loading = false;
            // If the previous customer is no longer listed, fall back to the first row. An unsaved
            // customer stays in the editor with no row selected.
            if (current != null && selectedId == "") grid.ClearSelection();
            else if (grid.SelectedRows.Count == 0 && grid.Rows.Count > 0) grid.CurrentCell = grid.Rows[0].Cells[0];
            // An empty result with nothing in the editor starts a blank new customer. Otherwise
            // LoadSelected runs, and it leaves the editor unchanged when no row is selected.
            if (grid.Rows.Count == 0 && current == null) NewCustomer(null, EventArgs.Empty);
            else LoadSelected();
        }

        private void BuildList(Control host)
        {
            Panel surface = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(14) };
            host.Controls.Add(surface);
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            surface.Controls.Add(layout);
            Label label = new Label { Text = "Gespeicherte Kunden", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, 6) };
            layout.Controls.Add(label, 0, 0);
            search.Name = "CustomerSearch";
            search.Dock = DockStyle.Fill;
            search.Font = new Font(Font.FontFamily, 11F);
            // Every keystroke re-queries the store and rebuilds the grid.
            search.TextChanged += delegate { Reload(); };
            Control searchFrame = CustomerUi.CreateInputFrame(search, "CustomerSearchFrame");
            searchFrame.Margin = new Padding(0, 0, 0, 6);
            layout.Controls.Add(searchFrame, 0, 1);
            includeArchived.Text = "Archivierte Kunden anzeigen";
            includeArchived.AutoSize = true;
            includeArchived.Margin = new Padding(2, 5, 0, 8);
            includeArchived.CheckedChanged += delegate { Reload(); };
            layout.Controls.Add(includeArchived, 0, 2);
            grid.Name = "CustomerGrid";
            CustomerUi.ConfigureGrid(grid);
            grid.Columns.Add("Number", "Kundennummer");
            grid.Columns.Add("Name", "Name");
            grid.Columns.Add("Postcode", "PLZ");
            grid.Columns.Add("City", "Ort");
            grid.Columns[0].FillWeight = 95;
            grid.Columns[1].FillWeight = 155;
            grid.Columns[2].FillWeight = 55;
            grid.Columns[3].FillWeight = 95;
            // Selection changes made by the user load the row at once; the ones raised while
            // loading is true are left for Reload to handle.
            grid.SelectionChanged += delegate { if (!loading) LoadSelected(); };
            layout.Controls.Add(grid, 0, 3);
        }

        private void BuildEditor(Control host)
        {
            TableLayoutPanel editorSurface = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = Color.White,
                Padding = new Padding(14)
            };
            editorSurface.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            editorSurface.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); // Inhaltsbereich scrollt.
            editorSurface.RowStyles.Add(new RowStyle(SizeType.AutoSize));      // Aktionsbereich bleibt unten sichtbar.
            host.Controls.Add(editorSurface);

            Panel editorScroll = new Panel
            {
                Name = "CustomerEditorScroll",
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.White
            };
            TableLayoutPanel fieldTable = new TableLayoutPanel
            {
                Name = "CustomerEditorFields",
                ColumnCount = 2,
                RowCount = 10,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 0, 8, 0),
                BackColor = Color.White
            };
            fieldTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
            fieldTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Ten rows: nine text fields from AddField in rows 0 to 8, plus the payment-days field
            // in row 9.
            for (int row = 0; row < 10; row++) fieldTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            AddField(fieldTable, 0, "Kundennummer", "number");
            AddField(fieldTable, 1, "Name *", "name");
            AddField(fieldTable, 2, "Straße / Hausnummer *", "street");
            AddField(fieldTable, 3, "PLZ *", "postcode");
            AddField(fieldTable, 4, "Ort *", "city");
            AddField(fieldTable, 5, "Land (z. B. DE) *", "country");
            AddField(fieldTable, 6, "USt-IdNr.", "vat");
            AddField(fieldTable, 7, "E-Mail", "email");
            AddField(fieldTable, 8, "Leitweg-ID / Referenz", "reference");
            paymentDays.Name = "CustomerField_paymentDays";
            paymentDays.Font = new Font(Font.FontFamily, 11F);
            // Four digits allow the 3650 upper limit checked in ReadFields; the key filter only
            // blocks typed characters, so ReadFields still checks the value.
            paymentDays.MaxLength = 4;
            paymentDays.KeyPress += PaymentDaysKeyPress;
            fieldTable.Controls.Add(CustomerUi.CreateFieldLabel("Zahlungsziel (Tage)"), 0, 9);
            fieldTable.Controls.Add(CustomerUi.CreateInputFrame(paymentDays, "CustomerFieldFrame_paymentDays"), 1, 9);
            editorScroll.Controls.Add(fieldTable);
            editorSurface.Controls.Add(editorScroll, 0, 0);

            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Name = "CustomerEditorActions",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Padding = new Padding(0, 8, 0, 8)
            };
            // The action panel flows right to left, so the first button added ends up rightmost
            // and Speichern, added last, ends up leftmost.
            Button newButton = CustomerUi.CreateButton("CustomerNew", "Neuer Kunde", 125, false);
            newButton.Click += NewCustomer;
            Button import = CustomerUi.CreateButton("CustomerImport", "Aus Rechnung übernehmen", 210, false);
            import.Enabled = excelApplication != null;
            import.Click += ImportFromInvoice;
            archiveButton.Name = "CustomerArchive";
            archiveButton.AutoSize = true;
            archiveButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            archiveButton.MinimumSize = new Size(145, 44);
            archiveButton.Padding = new Padding(14, 6, 14, 6);
            archiveButton.Margin = new Padding(8, 0, 0, 0);
            archiveButton.FlatStyle = FlatStyle.Flat;
            archiveButton.UseVisualStyleBackColor = false;
            archiveButton.BackColor = Color.White;
            archiveButton.ForeColor = Color.FromArgb(19, 43, 69);
            archiveButton.FlatAppearance.BorderColor = Color.FromArgb(140, 157, 173);
            archiveButton.Click += ToggleArchive;
            Button save = CustomerUi.CreateButton("CustomerSave", "Speichern", 120, true);
            save.Click += SaveCustomer;
            // Uniform margins override the ones set on the archive button and those from
            // CreateButton, so the wrapped rows line up.
            foreach (Button button in new[] { newButton, import, archiveButton, save })
                button.Margin = new Padding(8, 4, 0, 4);
            actions.Controls.Add(newButton);
            actions.Controls.Add(import);
            actions.Controls.Add(archiveButton);
            actions.Controls.Add(save);
            editorSurface.Controls.Add(actions, 0, 1);
        }

        private void AddField(TableLayoutPanel fieldTable, int row, string caption, string key)
        {
            PaddedTextBox input = new PaddedTextBox
            {
                Name = "CustomerField_" + key,
                Font = new Font(Font.FontFamily, 11F)
            };
            // Indexing instead of Add means a repeated key replaces the earlier box in the
            // dictionary, while both boxes still show in the table.
            fields[key] = input;
            fieldTable.Controls.Add(CustomerUi.CreateFieldLabel(caption), 0, row);
            fieldTable.Controls.Add(CustomerUi.CreateInputFrame(input, "CustomerFieldFrame_" + key), 1, row);
        }

        private void LoadSelected()
        {
            // Returns early when nothing is selected, for example after ClearSelection in
            // NewCustomer or ImportFromInvoice, so the unsaved record in the editor is not
            // replaced.
            if (grid.SelectedRows.Count == 0) return;
            CustomerRecord record = grid.SelectedRows[0].Tag as CustomerRecord;
            if (record == null) return;
            // The editor works on a copy, so the record in the row's Tag stays as listed until a
            // save and Reload bring in the stored version.
            current = record.Copy();
            SetFields(current);
            archiveButton.Enabled = true;
            archiveButton.Text = current.Archived ? "Wieder aktivieren" : "Archivieren";
        }

        private void SetFields(CustomerRecord value)
        {
            fields["number"].Text = value.CustomerNumber;
            fields["name"].Text = value.Name;
            fields["street"].Text = value.Street;
            fields["postcode"].Text = value.Postcode;
            fields["city"].Text = value.City;
            fields["country"].Text = value.CountryCode;
            fields["vat"].Text = value.VatId;
            fields["email"].Text = value.Email;
            fields["reference"].Text = value.BuyerReference;
            // Out-of-range stored values are clamped for display, for example -5 shows as "0" and
            // 5000 as "3650".
            paymentDays.Text = Math.Max(0, Math.Min(3650, value.PaymentTermsDays)).ToString();
        }

        private CustomerRecord ReadFields()
        {
            // Starting from a copy of current keeps properties that have no text box, such as Id
            // and Archived, so a save updates the existing customer. Without a current record it
            // starts from a new one.
            CustomerRecord record = current == null ? new CustomerRecord() : current.Copy();
            record.CustomerNumber = fields["number"].Text;
            record.Name = fields["name"].Text;
            record.Street = fields["street"].Text;
            record.Postcode = fields["postcode"].Text;
            record.City = fields["city"].Text;
            record.CountryCode = fields["country"].Text;
            record.VatId = fields["vat"].Text;
            record.Email = fields["email"].Text;
            record.BuyerReference = fields["reference"].Text;
            int paymentTermsDays;
            // Blank input means 0 days; " 30 " is trimmed and parses to 30; "4000" or a value that
            // is not a whole number throws, which the calling handlers catch and show through
            // ShowError.
            if (string.IsNullOrWhiteSpace(paymentDays.Text)) paymentTermsDays = 0;
            else if (!int.TryParse(paymentDays.Text.Trim(), out paymentTermsDays)
                     || paymentTermsDays < 0 || paymentTermsDays > 3650)
                throw new InvalidOperationException("Das Zahlungsziel muss eine ganze Zahl zwischen 0 und 3650 sein.");
            record.PaymentTermsDays = paymentTermsDays;
            return record;
        }

        /// <summary>
        /// Lets control characters through (backspace, clipboard shortcuts) and swallows every
        /// other non-digit key.
        /// </summary>
        private static void PaymentDaysKeyPress(object sender, KeyPressEventArgs args)
        {
            if (!char.IsControl(args.KeyChar) && !char.IsDigit(args.KeyChar)) args.Handled = true;
        }

        /// <summary>
        /// Also used as the grid's fallback in Reload when the list is empty. The archive button is
        /// disabled because the new record has no Id to archive.
        /// </summary>
        private void NewCustomer(object sender, EventArgs args)
        {
            current = new CustomerRecord();
            SetFields(current);
            archiveButton.Enabled = false;
            archiveButton.Text = "Archivieren";
            // Clearing the selection fires SelectionChanged, but LoadSelected then finds no
            // selected row and keeps the blank record.
            grid.ClearSelection();
            fields["name"].Focus();
        }

        private void SaveCustomer(object sender, EventArgs args)
        {
            try
            {
                // current is replaced by the record Save returns before Reload, so Reload can
                // reselect the saved customer by its Id. A ReadFields exception stops here, before
                // anything is saved.
                current = CustomerStore.Save(ReadFields());
                Reload();
                MessageBox.Show(this, "Der Kunde wurde gespeichert.", "Kundenverwaltung", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception) { ShowError(exception); }
        }

        private void ToggleArchive(object sender, EventArgs args)
        {
            // Only a stored customer with an Id can be archived; an unsaved or imported record is
            // ignored.
            if (current == null || string.IsNullOrWhiteSpace(current.Id)) return;
            string action = current.Archived ? "wieder aktivieren" : "archivieren";
            if (MessageBox.Show(this, "Möchtest du „" + current.Name + "“ wirklich " + action + "?", "Kundenverwaltung", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            CustomerStore.SetArchived(current.Id, !current.Archived);
            // Dropping current makes Reload select the first row, or start a new customer when the
            // list is empty. This matters because the toggled customer may vanish from a list that
            // hides archived entries.
            current = null;
            Reload();
        }

        private void ImportFromInvoice(object sender, EventArgs args)
        {
            try
            {
                // The imported record goes straight into current without a copy and with no grid
                // row selected. Reload keeps it in the editor only while its Id is empty.
                CustomerRecord customer = new ExcelInvoiceReader(excelApplication).ReadCustomerFromActiveWorkbook();
                current = customer;
                SetFields(customer);
                archiveButton.Enabled = false;
                grid.ClearSelection();
            }
            catch (Exception exception) { ShowError(exception); }
        }

        private void InsertIntoExcel(object sender, EventArgs args)
        {
            // Inserts what the editor currently shows, saved or not; an invalid payment term fails
            // here just as it does when saving.
            try { CustomerExcelActions.Insert(this, excelApplication, ReadFields()); }
            catch (Exception exception) { ShowError(exception); }
        }

        private void ExportCsv(object sender, EventArgs args)
        {
            try
            {
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = "CSV-Datei (*.csv)|*.csv", FileName = "TabellenFaktura-Kunden.csv" })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    // The export runs the store query again with the current filter instead of
                    // reading grid rows, so the file holds the same set the list shows.
                    CustomerStore.ExportCsv(dialog.FileName, CustomerStore.Search(search.Text, includeArchived.Checked));
                    MessageBox.Show(this, "Die angezeigten Kundendaten wurden exportiert.", "CSV-Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception exception) { ShowError(exception); }
        }

        private void ShowError(Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Kundenverwaltung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
