// Stand-in for Microsoft Excel as the add-in's host, used to run the add-in on Linux/Mono; not
// Excel itself. This file is the host window: the add-in's ribbon, the active sheet's cells and
// the add-in's lifecycle calls.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using IxleTia.ERechnungAssistent;

namespace ExcelHost
{
    /// <summary>
    /// Does Excel's part for the add-in and no more: connects it, shows the buttons of its ribbon
    /// groups and calls their callbacks, shows the active sheet's cells (read-only) and lets the
    /// user pick the active cell and the active sheet, saves the workbook and disconnects the
    /// add-in when it closes.
    /// </summary>
    internal sealed class HostForm : Form
    {
        // The ribbon id Excel asks GetCustomUI for when it loads a workbook window's ribbon.
        private const string RibbonId = "Microsoft.Excel.Workbook";

        private static readonly Size ButtonSize = new Size(96, 56);

        private readonly ExcelStandIn.Application excel;
        private readonly object addIn;
        private readonly Panel ribbon;
        private readonly ComboBox sheets;
        private readonly Label nameBox;
        private readonly Label cellText;
        private readonly DataGridView grid;
        private bool refreshing;

        internal HostForm(ExcelStandIn.Application excel)
        {
            this.excel = excel;
            addIn = new IxleTiaAddIn();

            Text = "Excel-Host";
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            Size = new Size(Math.Min(1760, screen.Width), Math.Min(960, screen.Height));
            StartPosition = FormStartPosition.CenterScreen;

            ribbon = new Panel { Name = "Ribbon", Dock = DockStyle.Top, BackColor = Color.FromArgb(243, 243, 243) };
            ribbon.Resize += delegate { PlaceGroups(); };

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(4) };
            var save = new Button { Name = "SaveWorkbook", Text = "Speichern", AutoSize = true };
            save.Click += delegate { SaveWorkbook(); };
            sheets = new ComboBox { Name = "SheetSelector", DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
            sheets.SelectedIndexChanged += delegate { ActivateSelectedSheet(); };
            nameBox = new Label { Name = "NameBox", AutoSize = false, Width = 90, TextAlign = ContentAlignment.MiddleCenter, BorderStyle = BorderStyle.FixedSingle, Height = 24 };
            cellText = new Label { Name = "CellText", AutoSize = false, Width = 900, TextAlign = ContentAlignment.MiddleLeft, BorderStyle = BorderStyle.FixedSingle, Height = 24 };
            bar.Controls.AddRange(new Control[] { save, sheets, nameBox, cellText });

            grid = new DataGridView
            {
                Name = "SheetGrid",
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                RowHeadersWidth = 50,
                BackgroundColor = SystemColors.Window
            };
            grid.CurrentCellChanged += delegate { ActivateCurrentCell(); };

            // Fill first, so the docked bars above keep their place.
            Controls.Add(grid);
            Controls.Add(bar);
            Controls.Add(ribbon);

            // Excel's range input box, used by the add-in's Application.InputBox(..., Type: 8).
            excel.InputBoxHandler = (prompt, title) => AddressPrompt.Ask(this, prompt, title, ActiveCellAddress());

            // Excel connects the add-in at startup, then loads its ribbon.
            AddInLifecycle.OnConnection(addIn, excel);
            BuildRibbon(((IRibbonExtensibility)addIn).GetCustomUI(RibbonId));
            RefreshSheet();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            RefreshSheet();
            // Excel's startup is complete once its window is shown with the workbook.
            AddInLifecycle.OnStartupComplete(addIn);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // The add-in's own windows write to the workbook while they are open.
            RefreshSheet();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            ExcelStandIn.Workbook workbook = excel.ActiveWorkbook;
            if (e.Cancel || workbook == null || workbook.Saved)
            {
                return;
            }

            DialogResult answer = MessageBox.Show(this, "Möchten Sie die Änderungen in „" + workbook.Name + "“ speichern?", "Excel-Host",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel)
            {
                e.Cancel = true;
            }
            else if (answer == DialogResult.Yes)
            {
                e.Cancel = !SaveWorkbook();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Excel's order when it quits: OnBeginShutdown, then OnDisconnection.
            AddInLifecycle.OnBeginShutdown(addIn);
            AddInLifecycle.OnDisconnection(addIn);
            base.OnFormClosed(e);
        }

        private void BuildRibbon(string customUi)
        {
            var tips = new ToolTip();
            foreach (RibbonGroup group in RibbonCallbacks.ReadGroups(customUi))
            {
                // Fixed places, so the ribbon looks the same on Mono; the label may widen the group.
                int width = Math.Max(12 + group.Buttons.Count * (ButtonSize.Width + 4), TextRenderer.MeasureText(group.Label, Font).Width + 20);
                var box = new GroupBox { Text = group.Label, Size = new Size(width, ButtonSize.Height + 32) };
                int left = 8;
                foreach (RibbonButton button in group.Buttons)
                {
                    var control = new Button
                    {
                        Name = button.Id,
                        Text = button.Label,
                        Location = new Point(left, 22),
                        Size = ButtonSize,
                        BackColor = Color.White,
                        UseVisualStyleBackColor = false
                    };
                    left += ButtonSize.Width + 4;
                    string tip = string.IsNullOrEmpty(button.ScreenTip) ? button.Label : button.ScreenTip;
                    tips.SetToolTip(control, string.IsNullOrEmpty(button.SuperTip) ? tip : tip + "\n" + button.SuperTip);
                    control.Click += delegate { RunCallback(button); };
                    box.Controls.Add(control);
                }
                ribbon.Controls.Add(box);
            }
            PlaceGroups();
        }

        /// <summary>The groups side by side, wrapping into another row when the window is too narrow.</summary>
        private void PlaceGroups()
        {
            int left = 4, top = 4, bottom = 4;
            foreach (Control box in ribbon.Controls)
            {
                if (left > 4 && left + box.Width > ribbon.ClientSize.Width)
                {
                    left = 4;
                    top = bottom + 4;
                }
                box.Location = new Point(left, top);
                left += box.Width + 6;
                bottom = Math.Max(bottom, top + box.Height);
            }
            if (ribbon.Height != bottom + 6)
            {
                ribbon.Height = bottom + 6;
            }
        }

        private void RunCallback(RibbonButton button)
        {
            try
            {
                RibbonCallbacks.Invoke(addIn, button);
            }
            catch (Exception ex)
            {
                // Excel reports a failing callback only with "Show add-in user interface errors";
                // the host always says so.
                MessageBox.Show(this, "Der Rückruf „" + button.OnAction + "“ ist fehlgeschlagen:\n" + ex.Message, "Excel-Host",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            RefreshSheet();
        }

        private bool SaveWorkbook()
        {
            try
            {
                ExcelStandIn.Workbook workbook = excel.ActiveWorkbook;
                if (workbook != null)
                {
                    workbook.Save();
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Die Arbeitsmappe konnte nicht gespeichert werden:\n" + ex.Message, "Excel-Host",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>Shows the active sheet from A1 to a little past its used range, with the active cell selected.</summary>
        private void RefreshSheet()
        {
            if (refreshing)
            {
                return;
            }

            refreshing = true;
            try
            {
                ExcelStandIn.Workbook workbook = excel.ActiveWorkbook;
                ExcelStandIn.Worksheet sheet = excel.ActiveSheet;
                Text = workbook == null ? "Excel-Host" : workbook.Name + " – Excel-Host";

                sheets.Items.Clear();
                if (workbook != null)
                {
                    for (int index = 1; index <= workbook.Worksheets.Count; index++)
                    {
                        ExcelStandIn.Worksheet item = workbook.Worksheets[index];
                        // Hidden sheets are not offered, as in Excel's sheet tabs.
                        if (item.Visible == -1)
                        {
                            sheets.Items.Add(item.Name);
                        }
                    }
                    sheets.SelectedItem = sheet.Name;
                }

                int firstRow = grid.FirstDisplayedScrollingRowIndex;
                int firstColumn = grid.FirstDisplayedScrollingColumnIndex;
                grid.Rows.Clear();
                grid.Columns.Clear();
                if (sheet == null)
                {
                    return;
                }

                ExcelStandIn.Range used = sheet.UsedRange;
                ExcelStandIn.Range active = excel.ActiveCell;
                int rows = Math.Max(Math.Max(30, active.Row), used.Row + used.Rows.Count - 1 + 5);
                int columns = Math.Max(Math.Max(12, active.Column), used.Column + used.Columns.Count - 1 + 2);
                var widths = new List<int>();
                for (int column = 1; column <= columns; column++)
                {
                    // The column's letters: the address of its cell in row 1 without the "1".
                    string letter = sheet.Cells[1, column].Address[false, false].TrimEnd('1');
                    grid.Columns.Add(letter, letter);
                    grid.Columns[column - 1].SortMode = DataGridViewColumnSortMode.NotSortable;
                    widths.Add(24);
                }

                grid.Rows.Add(rows);
                for (int row = 1; row <= rows; row++)
                {
                    grid.Rows[row - 1].HeaderCell.Value = row.ToString(CultureInfo.InvariantCulture);
                    for (int column = 1; column <= columns; column++)
                    {
                        string text = sheet.Cells[row, column].Text;
                        if (string.IsNullOrEmpty(text))
                        {
                            continue;
                        }
                        grid.Rows[row - 1].Cells[column - 1].Value = text;
                        widths[column - 1] = Math.Max(widths[column - 1], Math.Min(320, TextRenderer.MeasureText(text, grid.Font).Width + 10));
                    }
                }
                for (int column = 0; column < columns; column++)
                {
                    grid.Columns[column].Width = widths[column];
                }

                if (firstRow >= 0 && firstRow < rows) grid.FirstDisplayedScrollingRowIndex = firstRow;
                if (firstColumn >= 0 && firstColumn < columns) grid.FirstDisplayedScrollingColumnIndex = firstColumn;
                grid.CurrentCell = grid.Rows[active.Row - 1].Cells[active.Column - 1];
                ShowActiveCell();
            }
            finally
            {
                refreshing = false;
            }
        }

        private void ActivateSelectedSheet()
        {
            ExcelStandIn.Workbook workbook = excel.ActiveWorkbook;
            if (refreshing || workbook == null || sheets.SelectedItem == null)
            {
                return;
            }
            workbook.Worksheets[(string)sheets.SelectedItem].Activate();
            RefreshSheet();
        }

        private void ActivateCurrentCell()
        {
            if (refreshing || grid.CurrentCell == null || excel.ActiveSheet == null)
            {
                return;
            }
            excel.ActiveSheet.Cells[grid.CurrentCell.RowIndex + 1, grid.CurrentCell.ColumnIndex + 1].Activate();
            ShowActiveCell();
        }

        private void ShowActiveCell()
        {
            nameBox.Text = ActiveCellAddress();
            cellText.Text = excel.ActiveCell == null ? "" : " " + excel.ActiveCell.Text;
        }

        private string ActiveCellAddress()
        {
            return excel.ActiveCell == null ? "" : excel.ActiveCell.Address[false, false];
        }
    }
}
