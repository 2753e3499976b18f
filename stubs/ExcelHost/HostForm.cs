// Stand-in for Microsoft Excel as the add-in's host, used to run the add-in on Linux/Mono; not
// Excel itself. This file is the host window: the add-in's ribbon, the active sheet's cells and
// the add-in's lifecycle calls.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Extensibility;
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

        private readonly ExcelStandIn.Application excel;
        private readonly IxleTiaAddIn addIn;
        private readonly FlowLayoutPanel ribbon;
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
            Size = new Size(1400, 900);
            StartPosition = FormStartPosition.CenterScreen;

            ribbon = new FlowLayoutPanel
            {
                Name = "Ribbon",
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = true,
                Padding = new Padding(4),
                BackColor = Color.FromArgb(243, 243, 243)
            };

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
            Array custom = new object[0];
            ((IDTExtensibility2)addIn).OnConnection(excel, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            BuildRibbon(((IRibbonExtensibility)addIn).GetCustomUI(RibbonId));
            RefreshSheet();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Excel's startup is complete once its window is shown.
            Array custom = new object[0];
            ((IDTExtensibility2)addIn).OnStartupComplete(ref custom);
            RefreshSheet();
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
            Array custom = new object[0];
            ((IDTExtensibility2)addIn).OnBeginShutdown(ref custom);
            ((IDTExtensibility2)addIn).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            base.OnFormClosed(e);
        }

        private void BuildRibbon(string customUi)
        {
            var tips = new ToolTip();
            foreach (RibbonGroup group in RibbonCallbacks.ReadGroups(customUi))
            {
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight };
                foreach (RibbonButton button in group.Buttons)
                {
                    var control = new Button
                    {
                        Name = button.Id,
                        Text = button.Label,
                        Size = button.Large ? new Size(120, 64) : new Size(120, 40),
                        Margin = new Padding(2),
                        BackColor = Color.White,
                        UseVisualStyleBackColor = false
                    };
                    string tip = string.IsNullOrEmpty(button.ScreenTip) ? button.Label : button.ScreenTip;
                    tips.SetToolTip(control, string.IsNullOrEmpty(button.SuperTip) ? tip : tip + "\n" + button.SuperTip);
                    RibbonButton clicked = button;
                    control.Click += delegate { RunCallback(clicked); };
                    buttons.Controls.Add(control);
                }

                var box = new GroupBox { Text = group.Label, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(3) };
                box.Controls.Add(buttons);
                ribbon.Controls.Add(box);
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
                int rows = Math.Max(30, used.Row + used.Rows.Count - 1 + 5);
                int columns = Math.Max(12, used.Column + used.Columns.Count - 1 + 2);
                var widths = new List<int>();
                for (int column = 1; column <= columns; column++)
                {
                    string letter = ColumnLetter(column);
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
                ExcelStandIn.Range active = excel.ActiveCell;
                int activeRow = active.Row, activeColumn = active.Column;
                if (activeRow <= rows && activeColumn <= columns)
                {
                    grid.CurrentCell = grid.Rows[activeRow - 1].Cells[activeColumn - 1];
                }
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

        private static string ColumnLetter(int column)
        {
            string letters = "";
            for (; column > 0; column = (column - 1) / 26)
            {
                letters = (char)('A' + (column - 1) % 26) + letters;
            }
            return letters;
        }
    }
}
