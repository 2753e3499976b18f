/*
 * Shows an invoice read from the active Excel workbook in a read-only window with eight sections,
 * picked from an owner-drawn list on the left and listed as field/value rows in a grid on the
 * right. Reload asks the reader for a config and then the invoice, validates it, and fills the
 * header labels. It then either selects the first section, whose selection event calls
 * ShowSection, or redraws the current section itself. The invoice field is the state the methods
 * share: ShowSection does nothing while it is null, and Money takes its currency from it. A failed
 * read leaves a single hint row holding the exception message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    internal sealed class InvoicePreviewForm : Form
    {
        private static readonly Color Navy = Color.FromArgb(28, 45, 68);
        private static readonly Color Blue = Color.FromArgb(32, 111, 173);
        private static readonly Color Border = Color.FromArgb(210, 218, 226);
        private static readonly Color NavigationBack = Color.FromArgb(242, 246, 250);
        /// <summary>
        /// Built once from the Excel application object passed to the constructor and reused by
        /// every Reload.
        /// </summary>
        private readonly ExcelInvoiceReader reader;
        /// <summary>
        /// Null until a Reload succeeds, and set back to null when one fails.
        /// </summary>
        private InvoiceData invoice;
        private readonly Label workbookLabel;
        private readonly Label validationLabel;
        private readonly ListBox navigation;
        private readonly DataGridView details;

        public InvoicePreviewForm(object excelApplication)
        {
            reader = new ExcelInvoiceReader(excelApplication);
            Text = "E-Rechnung anzeigen – TabellenFaktura";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = WindowLayoutProfiles.InvoicePreview.MinimumLogicalSize;
            Size = WindowLayoutProfiles.InvoicePreview.PreferredLogicalSize;
            WindowState = FormWindowState.Normal;
            Font = new Font("Segoe UI", 9.5F);
            BrandResources.Apply(this);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            var header = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(26, 8, 26, 8), BackColor = Navy, ColumnCount = 2, RowCount = 3 };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(header, 0, 0);
            var title = new Label { Text = "E-Rechnung anzeigen", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold), Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 0, 0, 3), Margin = new Padding(-8, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft };
            header.Controls.Add(title, 0, 0);
            header.SetColumnSpan(title, 2);
            validationLabel = new Label { Dock = DockStyle.Fill, AutoSize = true, TextAlign = ContentAlignment.MiddleRight, Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold) };
            header.Controls.Add(validationLabel, 0, 1);
            header.SetColumnSpan(validationLabel, 2);
            workbookLabel = new Label { ForeColor = Color.FromArgb(220, 230, 240), Dock = DockStyle.Fill, AutoSize = true, MinimumSize = new Size(0, 24), AutoEllipsis = true };
            header.Controls.Add(workbookLabel, 0, 2);
            header.SetColumnSpan(workbookLabel, 2);

            // FixedPanel.Panel1 keeps the navigation column's width when the window is resized, so
            // only the grid side grows or shrinks.
            var main = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterDistance = 255, SplitterWidth = 1 };
            root.Controls.Add(main, 0, 1);
            // The callback given here sets the navigation minimum and the splitter distance only
            // when the split container is wider than 900 pixels, so a narrower container keeps its
            // current split.
            WindowSizeStore.Configure(this, WindowLayoutProfiles.InvoicePreview, () =>
            {
                if (main.Width > 900)
                {
                    main.Panel1MinSize = 235;
                    main.SplitterDistance = 255;
                }
            }, null);
            navigation = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false, Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold), DrawMode = DrawMode.OwnerDrawFixed, BackColor = NavigationBack, ForeColor = Navy };
            // Uses the larger of 48 and the font height plus 22. For a font height of 19 that is
            // max(48, 41) = 48, which leaves room for the 30-pixel glyph that DrawNavigationItem
            // places 8 pixels below the inset top.
            navigation.ItemHeight = Math.Max(48, navigation.Font.Height + 22);
            // The item order is a contract: each index is the case number in ShowSection's switch
            // and the glyph index passed to DrawNavigationItem.
            navigation.Items.AddRange(new object[] { "Allgemein", "Verkäufer", "Käufer", "Positionen", "Umsatzsteuer", "Summen", "Zahlung", "Rechnungsbezüge" });
            navigation.DrawItem += DrawNavigationItem;
            // Any change of selection, including one set from code in Reload, rebuilds the grid
            // for the new section.
            navigation.SelectedIndexChanged += (_, __) => ShowSection();
            main.Panel1.Padding = new Padding(12, 12, 12, 12);
            main.Panel1.BackColor = NavigationBack;
            main.Panel1.Controls.Add(navigation);
            // Read-only, with wrapping cells and AllCells row sizing, so the two-line entries in
            // the positions section show at full height.
            details = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToOrderColumns = false, ReadOnly = true, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, DefaultCellStyle = { WrapMode = DataGridViewTriState.True }, EnableHeadersVisualStyles = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize };
            details.ColumnHeadersDefaultCellStyle.BackColor = Navy;
            details.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            details.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
            details.DefaultCellStyle.SelectionBackColor = Color.FromArgb(214, 232, 246);
            details.DefaultCellStyle.SelectionForeColor = Color.FromArgb(25, 40, 58);
            details.GridColor = Border;
            details.Columns.Add("Field", "Angabe");
            details.Columns.Add("Value", "Wert");
            // Fill weights split the grid width 35 to 65 between the label column and the value
            // column.
            details.Columns[0].FillWeight = 35;
            details.Columns[1].FillWeight = 65;
            main.Panel2.Padding = new Padding(24, 24, 26, 24);
            main.Panel2.Controls.Add(details);
            // RightToLeft flow puts the first button added, Schließen, at the far right and Neu
            // laden to its left.
            var footer = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Padding = new Padding(20, 13, 20, 11), BackColor = Color.FromArgb(247, 249, 251) };
            footer.Controls.Add(FooterButton("Schließen", (_, __) => Close()));
            footer.Controls.Add(FooterButton("Neu laden", (_, __) => Reload()));
            root.Controls.Add(footer, 0, 2);
            // The first read happens when the form loads, not in the constructor, so errors are
            // shown in the grid rather than thrown during construction.
            Load += (_, __) => Reload();
        }

        public void Reload()
        {
            try
            {
                // Config detection, reading and validation all sit inside the try, so a failure in
                // any of them ends up in the catch block.
                var config = reader.LoadOrDetectConfig();
                invoice = reader.ReadInvoice(config);
                var validation = InvoiceValidator.Validate(invoice);
                workbookLabel.Text = "Aktive Arbeitsmappe: " + reader.ActiveWorkbookName + " · Rechnung " + ValueOrNotSpecified(invoice.InvoiceNumber);
                // The validation result only changes the header badge text and colour; the grid
                // shows the same fields either way.
                validationLabel.Text = validation.IsValid ? "✓ vollständig" : "Angaben fehlen";
                validationLabel.ForeColor = validation.IsValid ? Color.FromArgb(125, 225, 165) : Color.FromArgb(255, 205, 115);
                // When nothing is selected, setting index 0 raises SelectedIndexChanged, which
                // calls ShowSection. When a section is already selected the index does not change
                // and no event fires, so ShowSection has to be called directly.
                if (navigation.SelectedIndex < 0) navigation.SelectedIndex = 0; else ShowSection();
            }
            catch (Exception ex)
            {
                // Clearing the invoice makes ShowSection ignore later navigation clicks instead of
                // showing data from an earlier read.
                invoice = null;
                workbookLabel.Text = "Die aktive Arbeitsmappe konnte nicht gelesen werden.";
                validationLabel.Text = "Nicht verfügbar";
                validationLabel.ForeColor = Color.FromArgb(255, 205, 115);
                // The grid is emptied and given one hint row. The column headers keep whatever
                // text the last section left.
                details.Rows.Clear();
                Add("Hinweis", ex.Message);
            }
        }

        private void ShowSection()
        {
            // Covers section changes made before the first successful read or after a failed one.
            if (invoice == null) return;
            details.Rows.Clear();
            int section = navigation.SelectedIndex;
            switch (section)
            {
                case 0:
                    Add("Rechnungsnummer", invoice.InvoiceNumber);
                    Add("Rechnungsdatum", Date(invoice.InvoiceDate));
                    Add("Leistungs-/Lieferdatum", Date(invoice.DeliveryDate));
                    Add("Fälligkeitsdatum", Date(invoice.DueDate));
                    Add("Rechnungsart", invoice.DocumentKind);
                    Add("Währung", invoice.Currency);
                    Add("Käuferreferenz", invoice.BuyerReference);
                    Add("Bestellnummer", invoice.PurchaseOrderReference);
                    Add("Notiz", invoice.Note);
                    break;
                case 1:
                    Add("Name", invoice.Seller.Name); Add("Straße", invoice.Seller.Street); Add("PLZ", invoice.Seller.Postcode); Add("Ort", invoice.Seller.City); Add("Land", invoice.Seller.CountryCode); Add("USt-IdNr.", invoice.Seller.VatId); Add("Steuernummer", invoice.Seller.TaxNumber); Add("E-Mail", invoice.Seller.Email); Add("Telefon", invoice.Seller.Phone);
                    break;
                case 2:
                    Add("Name", invoice.Buyer.Name); Add("Straße", invoice.Buyer.Street); Add("PLZ", invoice.Buyer.Postcode); Add("Ort", invoice.Buyer.City); Add("Land", invoice.Buyer.CountryCode); Add("USt-IdNr.", invoice.Buyer.VatId); Add("E-Mail", invoice.Buyer.Email);
                    break;
                case 3:
                    // Only this section renames the headers, and it returns instead of breaking so
                    // the reset at the end does not undo the renaming.
                    details.Columns[0].HeaderText = "Position"; details.Columns[1].HeaderText = "Inhalt";
                    // Each line shows its description and, below it, quantity × unit price = net
                    // amount. For example, quantity 2.5, unit Stk, price 10 and net 25 in a German
                    // culture gives "2,5 Stk × 10,00 = 25,00" followed by the currency. The net
                    // amount comes from the line and is not recomputed here.
                    foreach (var line in invoice.Lines) Add(line.Id, line.Description + Environment.NewLine + line.Quantity.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture) + " " + line.DisplayUnit + " × " + line.UnitPrice.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " = " + line.NetAmount.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " " + invoice.Currency);
                    return;
                case 4:
                    // One row per tax group. The rate drops trailing zeros, so 19 shows as "19 %"
                    // and 7.5 as "7,5 %" in a German culture.
                    foreach (var group in invoice.GetTaxGroups()) Add(group.Category + " · " + group.Rate.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " %", "Grundlage " + Money(group.Basis) + " · Steuer " + Money(group.Tax));
                    break;
                case 5:
                    // Every total is taken as the invoice reports it; nothing is added up here.
                    Add("Netto der Positionen", Money(invoice.LineTotal)); Add("Nachlass", Money(invoice.DocumentAllowance)); Add("Zuschlag", Money(invoice.DocumentCharge)); Add("Umsatzsteuer", Money(invoice.TaxTotal)); Add("Gesamt", Money(invoice.GrandTotal)); Add("Bereits gezahlt", Money(invoice.PrepaidAmount)); Add("Offener Betrag", Money(invoice.DuePayable));
                    break;
                case 6:
                    Add("Kontoinhaber", invoice.PaymentAccountName); Add("IBAN", invoice.PaymentIban); Add("BIC", invoice.PaymentBic); Add("Zahlungsreferenz", invoice.PaymentReference);
                    break;
                case 7:
                    Add("Vorherige Rechnungsnummer", invoice.PreviousInvoiceNumber);
                    Add("Vorheriges Rechnungsdatum", Date(invoice.PreviousInvoiceDate));
                    break;
            }
            // Sets the default headers again, which undoes the renaming done by the positions
            // section.
            details.Columns[0].HeaderText = "Angabe"; details.Columns[1].HeaderText = "Wert";
        }

        /// <summary>
        /// Null, empty or whitespace-only values show as "Nicht angegeben", so no row is ever
        /// blank.
        /// </summary>
        private void Add(string field, string value) { details.Rows.Add(field, ValueOrNotSpecified(value)); }
        /// <summary>
        /// With no invoice loaded the currency suffix is empty, leaving the number followed by a
        /// trailing space.
        /// </summary>
        private string Money(decimal value) { return value.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " " + (invoice == null ? "" : invoice.Currency); }
        /// <summary>
        /// DateTime.MinValue counts as no date and gives an empty string, which Add then shows as
        /// "Nicht angegeben".
        /// </summary>
        private static string Date(DateTime value) { return value == DateTime.MinValue ? "" : value.ToString("d", System.Globalization.CultureInfo.CurrentCulture); }
        /// <summary>
        /// Nullable overload: a missing date likewise gives an empty string.
        /// </summary>
        private static string Date(DateTime? value) { return value.HasValue ? value.Value.ToString("d", System.Globalization.CultureInfo.CurrentCulture) : ""; }
        private static string ValueOrNotSpecified(string value) { return string.IsNullOrWhiteSpace(value) ? "Nicht angegeben" : value; }

        /// <summary>
        /// Builds a styled footer button whose icon is chosen from its caption and wires the given
        /// handler to Click.
        /// </summary>
        private static Button FooterButton(string text, EventHandler handler)
        {
            var button = new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(0, 40),
                Padding = new Padding(14, 0, 14, 0),
                Margin = new Padding(10, 0, 0, 0),
                Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Navy,
                Image = AssistantForm.CreateButtonIcon(text, Blue),
                ImageAlign = ContentAlignment.MiddleLeft,
                TextAlign = ContentAlignment.MiddleCenter,
                TextImageRelation = TextImageRelation.ImageBeforeText
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(140, 157, 173);
            button.Click += handler;
            return button;
        }

        private void DrawNavigationItem(object sender, DrawItemEventArgs args)
        {
            // Skips indexes outside the item list, such as the -1 the ListBox can pass when there
            // is nothing to draw.
            if (args.Index < 0 || args.Index >= navigation.Items.Count) return;
            bool selected = (args.State & DrawItemState.Selected) == DrawItemState.Selected;
            var rect = args.Bounds;
            // Shrinks the cell by 2 pixels on the left and right and 3 on the top and bottom, so
            // neighbouring items show a gap between them.
            rect.Inflate(-2, -3);
            Color back = selected ? Blue : NavigationBack;
            Color fore = selected ? Color.White : Navy;
            using (var backBrush = new SolidBrush(back))
                args.Graphics.FillRectangle(backBrush, rect);
            // A selected item is a solid blue block; other items get a thin border on the light
            // background.
            if (!selected)
            {
                using (var borderPen = new Pen(Border))
                    args.Graphics.DrawRectangle(borderPen, rect.Left, rect.Top, rect.Width - 1, rect.Height - 1);
            }
            // The glyph sits 14 pixels in from the left. The text starts at 49 and its width is
            // reduced by 58, which leaves a 9-pixel right margin.
            var icon = new Rectangle(rect.Left + 14, rect.Top + 8, 30, 30);
            var text = new Rectangle(rect.Left + 49, rect.Top, rect.Width - 58, rect.Height);
            AssistantForm.DrawNavigationGlyph(args.Graphics, icon, args.Index, fore);
            // NoPrefix draws "&" literally instead of as a mnemonic, and EndEllipsis trims labels
            // that are too long for a narrow column.
            TextRenderer.DrawText(args.Graphics, Convert.ToString(navigation.Items[args.Index], System.Globalization.CultureInfo.CurrentCulture), navigation.Font, text, fore, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
