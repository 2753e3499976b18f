/*
 * Builds styled WinForms controls for the customer screens: a dark two-row header, flat buttons,
 * bordered text inputs, read-only grids and field labels. Each input frame is a panel whose
 * 1-pixel padding shows its back colour as a border around a borderless docked TextBox, and focus
 * turns that colour blue. Frame height follows the TextBox font and the control's DPI. It is set
 * when the font or handle changes and also reported when layout asks for a preferred size.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    internal static class CustomerUi
    {
        /// <summary>
        /// Both rows auto-size, so the header height follows the label text and fonts.
        /// </summary>
        internal static Control CreateHeader(string titleText, string subtitleText, string titleName, string subtitleName)
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.FromArgb(27, 52, 82), ColumnCount = 1, RowCount = 2, Padding = new Padding(28, 18, 28, 16), Margin = Padding.Empty };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label title = new Label { Name = titleName, Text = titleText, Dock = DockStyle.Fill, AutoSize = true, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 24f), Margin = new Padding(0, 0, 0, 8) };
            Label subtitle = new Label { Name = subtitleName, Text = subtitleText, Dock = DockStyle.Fill, AutoSize = true, ForeColor = Color.FromArgb(205, 222, 239), Font = new Font("Segoe UI", 10f), Margin = Padding.Empty };
            panel.Controls.Add(title, 0, 0);
            panel.Controls.Add(subtitle, 0, 1);
            return panel;
        }

        internal static Button CreateButton(string name, string text, int width, bool primary)
        {
            // MinimumSize sets a width floor and a 44-pixel height, while AutoSize still lets the
            // button grow for longer text.
            Button button = new Button { Name = name, Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(width, 44), Padding = new Padding(14, 6, 14, 6), FlatStyle = FlatStyle.Flat, Margin = new Padding(8, 0, 0, 0), UseVisualStyleBackColor = false };
            button.FlatAppearance.BorderColor = Color.FromArgb(140, 157, 173);
            // Non-primary buttons get a white background and dark text; primary styling is left to
            // PrimaryButtonStyle.Configure.
            if (primary) PrimaryButtonStyle.Configure(button); else { button.BackColor = Color.White; button.ForeColor = Color.FromArgb(19, 43, 69); }
            return button;
        }

        internal static Control CreateInputFrame(TextBox input, string name)
        {
            Panel frame = new InputFrame(input)
            {
                Name = name,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AutoSize = false,
                BackColor = Color.FromArgb(100, 112, 124),
                Padding = new Padding(1),
                Margin = new Padding(4, 3, 4, 3)
            };
            // Docked to fill inside the 1-pixel padding, the TextBox leaves a one-pixel ring of
            // frame colour visible as its border.
            input.Dock = DockStyle.Fill;
            input.BorderStyle = BorderStyle.None;
            input.BackColor = Color.FromArgb(247, 251, 254);
            input.Margin = Padding.Empty;
            // Height is 34 pixels scaled by DPI/96 (never below 1x), or the font height plus 14
            // scaled pixels if that is larger. For example, at 144 DPI with a 20-pixel font it is
            // max(51, 20 + 21) = 51. Equal minimum and maximum sizes pin the frame to that height.
            EventHandler fitInput = delegate
            {
                float scale = Math.Max(1f, ResponsiveLayout.DeviceDpi(input) / 96f);
                int height = Math.Max((int)Math.Round(34f * scale), input.Font.Height + (int)Math.Round(14f * scale));
                frame.Height = height;
                frame.MinimumSize = new Size(0, height);
                frame.MaximumSize = new Size(0, height);
            };
            input.FontChanged += fitInput;
            input.HandleCreated += fitInput;
            // Running it once now sizes the frame before either event fires.
            fitInput(input, EventArgs.Empty);
            input.Enter += delegate { frame.BackColor = Color.FromArgb(39, 109, 176); };
            input.Leave += delegate { frame.BackColor = Color.FromArgb(100, 112, 124); };
            frame.Controls.Add(input);
            return frame;
        }

        internal static void ConfigureGrid(DataGridView grid)
        {
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeColumns = true;
            grid.ReadOnly = true;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Fill mode with only a vertical scrollbar keeps the columns within the grid width
            // instead of scrolling sideways.
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.ScrollBars = ScrollBars.Vertical;
            grid.RowHeadersVisible = false;
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.RowTemplate.Height = 34;
        }

        internal static Label CreateFieldLabel(string text)
        {
            // AutoSize with AutoEllipsis off lets long label text grow rather than be cut short.
            return new Label { Text = text, Dock = DockStyle.Fill, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = false, Margin = new Padding(4, 2, 8, 2) };
        }

        /// <summary>
        /// Reports a fixed width of 100 and the same DPI-based height as the fitInput handler, so
        /// layout panels that query the preferred size get the pinned frame height.
        /// </summary>
        private sealed class InputFrame : Panel
        {
            private readonly TextBox input;

            internal InputFrame(TextBox value)
            {
                input = value;
            }

            public override Size GetPreferredSize(Size proposedSize)
            {
                float scale = Math.Max(1f, ResponsiveLayout.DeviceDpi(input) / 96f);
                int height = Math.Max((int)Math.Round(34f * scale), input.Font.Height + (int)Math.Round(14f * scale));
                return new Size(100, height);
            }
        }
    }
}
