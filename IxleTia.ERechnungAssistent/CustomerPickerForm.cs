/*
 * Shows a modal list of stored, active customers filtered by a search box, and passes the chosen
 * one, together with the application object it received, to CustomerExcelActions.Insert. Each
 * change to the search text reruns CustomerStore.Search and refills the grid, whose rows carry
 * their CustomerRecord in Tag. SelectedCustomer reads that Tag back, and the insert button is
 * enabled only while it returns a record. The dialog closes with OK only after an insert succeeds;
 * a declined confirmation or an exception leaves it open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// Modal choice of a stored, active customer, whose data CustomerExcelActions.Insert writes
    /// into the active workbook.
    /// </summary>
    internal sealed class CustomerPickerForm : Form
    {
        /// <summary>
        /// Kept only to hand on to CustomerExcelActions.Insert; the form makes no calls on it
        /// itself.
        /// </summary>
        private readonly object excelApplication;
        private readonly PaddedTextBox search = new PaddedTextBox();
        private readonly DataGridView grid = new DataGridView();
        private readonly Label hint;
        private readonly Button insertButton;

        internal CustomerPickerForm(object application)
        {
            excelApplication = application;
            Text = "Kunde einfügen – TabellenFaktura";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(244, 247, 250);
            MinimizeBox = false;
            ShowInTaskbar = false;
            BrandResources.Apply(this);

            // Three rows: the header sizes to its content, the body takes all remaining height,
            // and the footer sizes to its buttons.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = Padding.Empty, Margin = Padding.Empty };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);
            root.Controls.Add(CustomerUi.CreateHeader(
                "Kunde einfügen",
                "Gespeicherten Kunden wählen und in die aktive Excel-Rechnung übernehmen.",
                "PickerTitle",
                "PickerSubtitle"), 0, 0);

            TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(28, 20, 28, 14), Margin = Padding.Empty, BackColor = Color.White };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            search.Name = "PickerSearch";
            search.Font = new Font(Font.FontFamily, 11F);
            // Every keystroke queries the store again and resets the selection to the first
            // matching row.
            search.TextChanged += delegate { Reload(); };
            Control searchFrame = CustomerUi.CreateInputFrame(search, "PickerSearchFrame");
            searchFrame.Margin = new Padding(0, 0, 0, 8);
            body.Controls.Add(searchFrame, 0, 0);
            grid.Name = "PickerGrid";
            CustomerUi.ConfigureGrid(grid);
            grid.Columns.Add("Number", "Kundennummer");
            grid.Columns.Add("Name", "Name");
            grid.Columns.Add("Postcode", "PLZ");
            grid.Columns.Add("City", "Ort");
            // Fill weights are relative, so the name column gets about 170/415 of the grid width,
            // whatever the window size.
            grid.Columns[0].FillWeight = 95;
            grid.Columns[1].FillWeight = 170;
            grid.Columns[2].FillWeight = 55;
            grid.Columns[3].FillWeight = 95;
            // Keeps the insert button in step with the selection as the user moves between rows.
            grid.SelectionChanged += delegate { insertButton.Enabled = SelectedCustomer != null; };
            // RowIndex is -1 for the column header, so a double click on a header never triggers
            // an insert.
            grid.CellDoubleClick += (sender, args) => { if (args.RowIndex >= 0) Insert(sender, args); };
            body.Controls.Add(grid, 0, 1);
            hint = new Label { Name = "PickerHint", AutoSize = true, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(74, 96, 118), Margin = new Padding(0, 8, 0, 0) };
            body.Controls.Add(hint, 0, 2);
            root.Controls.Add(body, 0, 1);

            TableLayoutPanel footer = new TableLayoutPanel
            {
                Name = "PickerFooter",
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(28, 16, 28, 16),
                Margin = Padding.Empty,
                BackColor = Color.FromArgb(239, 243, 247)
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Button cancel = CustomerUi.CreateButton("PickerCancel", "Abbrechen", 130, false);
            // This DialogResult closes the modal form with Cancel, and assigning it to
            // CancelButton below makes Escape do the same.
            cancel.DialogResult = DialogResult.Cancel;
            insertButton = CustomerUi.CreateButton("PickerInsert", "In Excel einfügen", 180, true);
            insertButton.Click += Insert;
            footer.Controls.Add(cancel, 1, 0);
            footer.Controls.Add(insertButton, 2, 0);
            root.Controls.Add(footer, 0, 2);
            CancelButton = cancel;

            // The callback passed here puts the keyboard focus into the search box.
            WindowSizeStore.Configure(this, WindowLayoutProfiles.CustomerPicker, delegate { search.Focus(); }, null);
            // Fills the grid with the initial, unfiltered search before the form is shown.
            Reload();
        }

        private CustomerRecord SelectedCustomer
        {
            // Reads the first selected row; a row whose Tag is not a CustomerRecord yields null,
            // just as an empty selection does.
            get { return grid.SelectedRows.Count == 0 ? null : grid.SelectedRows[0].Tag as CustomerRecord; }
        }

        private void Reload()
        {
            // Archived customers are not offered.
            List<CustomerRecord> records = CustomerStore.Search(search.Text, false);
            grid.Rows.Clear();
            foreach (CustomerRecord record in records)
            {
                // The record is kept in Tag so that the selection maps back to the full customer,
                // not just the four columns shown.
                int row = grid.Rows.Add(record.CustomerNumber, record.Name, record.Postcode, record.City);
                grid.Rows[row].Tag = record;
            }
            // Selecting the first row lets Enter or the button insert the top match without an
            // extra click.
            if (grid.Rows.Count > 0) grid.CurrentCell = grid.Rows[0].Cells[0];
            // An empty result with an empty search means no active customer is stored at all; with
            // search text, it means only the filter excludes every customer.
            if (records.Count > 0) hint.Text = "";
            else if (string.IsNullOrWhiteSpace(search.Text)) hint.Text = "Noch keine Kunden gespeichert. Kunden legen Sie unter „Kunden verwalten“ an.";
            else hint.Text = "Kein aktiver Kunde passt zur Suche „" + search.Text.Trim() + "“.";
            // Set here as well because an empty result leaves no selection and may not raise
            // SelectionChanged.
            insertButton.Enabled = SelectedCustomer != null;
        }

        private void Insert(object sender, EventArgs args)
        {
            CustomerRecord customer = SelectedCustomer;
            // Guards both the button and the double click, since either can fire while nothing is
            // selected.
            if (customer == null) return;
            try
            {
                // False means the user declined the confirmation; the picker then stays open.
                if (!CustomerExcelActions.Insert(this, excelApplication, customer)) return;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception exception)
            {
                // The error text is shown over the picker, and the picker stays open so the user
                // can pick again or cancel.
                MessageBox.Show(this, exception.Message, "Kunde einfügen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
