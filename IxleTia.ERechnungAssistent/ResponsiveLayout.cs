/*
 * Keeps WinForms windows and control trees usable at higher DPI and on small screens, and gives
 * green buttons one shared flat style. FitToWorkingArea sizes a form and centres it on its
 * screen's working area, scaling a preferred logical size by the DPI factor. Apply walks a control
 * tree once under suspended layout and raises minimum sizes from font metrics. ButtonAvailability
 * hooks a tree so that disabled buttons are hidden and shown again when re-enabled, including
 * controls added later.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    internal static class ResponsiveLayout
    {
        // Mono's WinForms has neither Control.DeviceDpi nor Form.DpiChanged, and a method that
        // names either fails there as a whole. Both are reached by reflection, so the real value
        // is used where the runtime has it and Mono's fixed 96 DPI elsewhere.
        private static readonly PropertyInfo DeviceDpiProperty = typeof(Control).GetProperty("DeviceDpi");

        public static int DeviceDpi(Control control)
        {
            // When the property is missing, the result is the fixed 96 DPI, which makes the scale
            // factor 1.
            return DeviceDpiProperty == null ? 96 : (int)DeviceDpiProperty.GetValue(control, null);
        }

        public static void OnDpiChanged(Form form, EventHandler handler)
        {
            // If the event is missing, nothing is attached and the handler is never called.
            // CreateDelegate rebinds the handler's target and method to the event's own delegate
            // type.
            EventInfo dpiChanged = typeof(Form).GetEvent("DpiChanged");
            if (dpiChanged != null)
                dpiChanged.AddEventHandler(form, Delegate.CreateDelegate(dpiChanged.EventHandlerType, handler.Target, handler.Method));
        }

        public static void FitToWorkingArea(Form form, bool maximize)
        {
            FitToWorkingArea(form, maximize, Size.Empty);
        }

        public static void FitToWorkingArea(Form form, bool maximize, Size preferredLogicalSize)
        {
            if (form == null || form.IsDisposed)
            {
                return;
            }

            // The minimum size is cleared first so that maximizing or the smaller size set below
            // is not held back by an earlier minimum.
            form.MinimumSize = Size.Empty;
            if (maximize)
            {
                form.WindowState = FormWindowState.Maximized;
                return;
            }

            Rectangle workingArea = Screen.FromControl(form).WorkingArea;
            // The scale never drops below 1, so a screen under 96 DPI never shrinks the preferred
            // size.
            float scale = Math.Max(1f, ResponsiveLayout.DeviceDpi(form) / 96f);
            int desiredWidth = preferredLogicalSize.IsEmpty ? form.Width : (int)Math.Round(preferredLogicalSize.Width * scale);
            int desiredHeight = preferredLogicalSize.IsEmpty ? form.Height : (int)Math.Round(preferredLogicalSize.Height * scale);
            float maximumWidthFactor = preferredLogicalSize.IsEmpty ? 0.82f : 0.92f;
            float maximumHeightFactor = preferredLogicalSize.IsEmpty ? 0.84f : 0.9f;
            // Example: a 1920x1040 working area with a preferred size of 1000x700 at 144 DPI gives
            // 1500x1050. The caps are 1766 and 936, so the result is 1500x936. The 640 and 480
            // floors can exceed a small working area, which the next two lines undo.
            int width = Math.Min(desiredWidth, Math.Max(640, (int)(workingArea.Width * maximumWidthFactor)));
            int height = Math.Min(desiredHeight, Math.Max(480, (int)(workingArea.Height * maximumHeightFactor)));
            width = Math.Min(width, workingArea.Width);
            height = Math.Min(height, workingArea.Height);
            form.Size = new Size(width, height);
            // Centres the form. The Max(0) keeps the form from starting left of or above the
            // working area.
            form.Location = new Point(
                workingArea.Left + Math.Max(0, (workingArea.Width - width) / 2),
                workingArea.Top + Math.Max(0, (workingArea.Height - height) / 2));
        }

        public static void Apply(Control root)
        {
            if (root == null || root.IsDisposed)
            {
                return;
            }

            // Layout is suspended so each minimum-size change does not trigger its own pass. The
            // finally block runs one layout pass even if the walk throws.
            root.SuspendLayout();
            try
            {
                ApplyRecursive(root);
            }
            finally
            {
                root.ResumeLayout(true);
            }
        }

        private static void ApplyRecursive(Control control)
        {
            if (control is Button button)
            {
                // Configure sets the colour to Green, which itself passes IsGreen, so running
                // Apply again restyles the button the same way.
                if (PrimaryButtonStyle.IsGreen(button.BackColor))
                {
                    PrimaryButtonStyle.Configure(button);
                }

                EnsureMinimumHeight(button, button.Font.Height + button.Padding.Vertical + 16);
            }

            if (control is Label label)
            {
                EnsureMinimumHeight(label, label.Font.Height + label.Padding.Vertical + 4);
            }

            // Multiline text boxes are skipped because their height is not tied to a single text
            // line.
            if (control is TextBox textBox && !textBox.Multiline)
            {
                EnsureMinimumHeight(textBox, textBox.PreferredHeight + 6);
            }

            if (control is ComboBox comboBox)
            {
                EnsureMinimumHeight(comboBox, comboBox.Font.Height + 14);
            }

            if (control is NumericUpDown numeric)
            {
                EnsureMinimumHeight(numeric, numeric.Font.Height + 14);
            }

            // Only owner-drawn list boxes are changed, because ItemHeight sets the row size only
            // when the items are drawn by the code.
            if (control is ListBox listBox && listBox.DrawMode != DrawMode.Normal)
            {
                listBox.ItemHeight = Math.Max(listBox.ItemHeight, listBox.Font.Height + 20);
            }

            if (control is DataGridView grid)
            {
                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                grid.RowTemplate.MinimumHeight = Math.Max(grid.RowTemplate.MinimumHeight, grid.Font.Height + 14);
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    // Each column is kept at least as wide as its header text plus 20 pixels in
                    // the grid's font.
                    column.MinimumWidth = Math.Max(column.MinimumWidth, TextRenderer.MeasureText(column.HeaderText, grid.Font).Width + 20);
                }
            }

            foreach (Control child in control.Controls)
            {
                ApplyRecursive(child);
            }
        }

        /// <summary>
        /// Only raises the minimum height and never lowers it; the minimum width is kept as it is.
        /// </summary>
        private static void EnsureMinimumHeight(Control control, int height)
        {
            Size minimum = control.MinimumSize;
            if (minimum.Height < height)
            {
                control.MinimumSize = new Size(minimum.Width, height);
            }
        }
    }

    internal static class PrimaryButtonStyle
    {
        internal static readonly Color Green = Color.FromArgb(31, 111, 78);

        internal static bool IsGreen(Color color)
        {
            // Green means G exceeds R by more than 25 and B by more than 15. For example,
            // (0,128,0) passes and (100,110,100) does not.
            return color.G > color.R + 25 && color.G > color.B + 15;
        }

        internal static void Configure(Button button)
        {
            button.UseVisualStyleBackColor = false;
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = Green;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = Green;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(39, 126, 87);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(23, 89, 62);
        }
    }

    internal static class ButtonAvailability
    {
        /// <summary>
        /// Entries are keyed weakly by control, so the table does not keep removed controls alive.
        /// It also records which controls are already attached.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, State> watched =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Control, State>();

        private sealed class State
        {
            internal bool HiddenByAvailability;
            internal bool Updating;
        }

        internal static void Attach(Control root)
        {
            // Attaching twice would stack duplicate handlers, so a control that is already known
            // is skipped.
            if (watched.TryGetValue(root, out _))
            {
                return;
            }

            State state = new State();
            watched.Add(root, state);
            // New children are attached when they are added, so controls created later follow the
            // same rule.
            root.ControlAdded += (sender, e) => Attach(e.Control);
            if (root is Button button)
            {
                EventHandler update = (_, __) =>
                {
                    // Setting Visible below raises VisibleChanged and re-enters this handler. The
                    // Updating flag stops that nested call.
                    if (state.Updating || button.IsDisposed)
                    {
                        return;
                    }

                    state.Updating = true;
                    try
                    {
                        // Only buttons this code hid are shown again. A button hidden elsewhere
                        // stays hidden when it is enabled.
                        if (!button.Enabled && button.Visible)
                        {
                            state.HiddenByAvailability = true;
                            button.Visible = false;
                        }
                        else if (button.Enabled && state.HiddenByAvailability)
                        {
                            state.HiddenByAvailability = false;
                            button.Visible = true;
                        }
                    }
                    finally
                    {
                        state.Updating = false;
                    }
                };
                button.EnabledChanged += update;
                button.VisibleChanged += update;
                // Runs once right away so a button that is already disabled is hidden.
                update(button, EventArgs.Empty);
            }

            foreach (Control child in root.Controls)
            {
                Attach(child);
            }
        }
    }

    /// <summary>
    /// Pairs a storage scope with its display text. ToString returns the caption, so list controls
    /// that show items through ToString display the caption.
    /// </summary>
    internal sealed class SettingsStorageOption
    {
        internal readonly SettingsStorageScope Scope;
        internal readonly string Caption;

        internal SettingsStorageOption(SettingsStorageScope scope, string caption)
        {
            Scope = scope;
            Caption = caption;
        }

        public override string ToString()
        {
            return Caption;
        }
    }
}
