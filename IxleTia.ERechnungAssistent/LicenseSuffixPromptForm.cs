/*
 * Modal dialog that asks for four characters before the test journal is reset, and hands them back
 * through EnteredSuffix. The constructor builds three stacked panels: a dark header, a content
 * area with a masked upper-case input and an error label, and a button row. Confirm closes with OK
 * only when the trimmed input is exactly four characters; otherwise it shows an error and returns
 * focus to the input. Cancel or Escape closes with Cancel. The form itself never compares the
 * input with any code, so the caller must read EnteredSuffix after ShowDialog returns OK.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    internal sealed class LicenseSuffixPromptForm : Form
    {
        private readonly PaddedTextBox suffix;
        private readonly Label error;

        /// <summary>
        /// Trimming drops surrounding spaces before any length check, so an input of "AB " comes
        /// back as "AB" (length 2) and the confirm handler rejects it.
        /// </summary>
        internal string EnteredSuffix { get { return suffix.Text.Trim(); } }

        internal LicenseSuffixPromptForm()
        {
            Text = "Testjournal zurücksetzen – Sicherheitsprüfung";
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            // With AutoSize and GrowAndShrink the form fits itself to its layout, so the 640x480
            // client size is only a starting value.
            ClientSize = new Size(640, 480); AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; BackColor = Color.White; ForeColor = Color.FromArgb(19, 43, 69); Font = new Font("Segoe UI", 10F); AutoScaleMode = AutoScaleMode.Dpi; BrandResources.Apply(this);
            // Outer grid with one full-width column and three auto-sized rows: header, content,
            // buttons.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty, Padding = Padding.Empty }; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); Controls.Add(layout);
            TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 2, BackColor = Color.FromArgb(27, 52, 82), Padding = new Padding(26, 16, 26, 16), Margin = Padding.Empty };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); header.RowStyles.Add(new RowStyle(SizeType.AutoSize)); header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.Controls.Add(new Label { Text = "Sicherheitsprüfung", Dock = DockStyle.Fill, AutoSize = true, Font = new Font("Segoe UI Semibold", 20F), ForeColor = Color.White, Margin = Padding.Empty }, 0, 0);
            header.Controls.Add(new Label { Text = "Bestätige den Reset mit deinem Freischaltcode.", Dock = DockStyle.Fill, AutoSize = true, ForeColor = Color.FromArgb(205, 222, 239), Margin = new Padding(0, 6, 0, 0) }, 0, 1);
            layout.Controls.Add(header, 0, 0);
            TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 4, Padding = new Padding(28, 20, 28, 20), Margin = Padding.Empty };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); content.RowStyles.Add(new RowStyle(SizeType.AutoSize)); content.RowStyles.Add(new RowStyle(SizeType.AutoSize)); content.RowStyles.Add(new RowStyle(SizeType.AutoSize)); content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            content.Controls.Add(new Label { Text = "Gib die letzten vier Zeichen des auf diesem PC aktivierten Freischaltcodes ein.", Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 0, 0, 14) }, 0, 0);
            content.Controls.Add(new Label { Text = "Letzte vier Zeichen", Dock = DockStyle.Fill, AutoSize = true, Font = new Font("Segoe UI Semibold", 10F), Margin = new Padding(0, 0, 0, 6) }, 0, 1);
            // Input is masked, limited to four characters and upper-cased as typed, so typing
            // "ab1c" gives EnteredSuffix "AB1C".
            suffix = new PaddedTextBox { Name = "ResetLicenseSuffix", Dock = DockStyle.Top, MaxLength = 4, CharacterCasing = CharacterCasing.Upper, UseSystemPasswordChar = true, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(247, 251, 254), MinimumSize = new Size(0, 44), Margin = Padding.Empty };
            content.Controls.Add(suffix, 0, 2);
            // Turning AutoSize off lets the single-line box take the 44-pixel minimum height
            // instead of a height set by its font.
            suffix.Multiline = false; suffix.AutoSize = false; suffix.TextAlign = HorizontalAlignment.Center;
            error = new Label { Name = "ResetSuffixError", Dock = DockStyle.Fill, AutoSize = true, ForeColor = Color.FromArgb(190, 36, 36), Margin = new Padding(0, 8, 0, 0) };
            content.Controls.Add(error, 0, 3);
            layout.Controls.Add(content, 0, 1);
            TableLayoutPanel buttons = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3, RowCount = 1, Padding = new Padding(28, 12, 28, 16), Margin = Padding.Empty, BackColor = Color.FromArgb(245, 248, 251) };
            // The first column takes all spare width, which pushes both buttons to the right edge.
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Cancel carries DialogResult.Cancel, so clicking it closes the dialog without a
            // handler.
            Button cancel = new Button { Name = "ResetSuffixCancel", Text = "Abbrechen", DialogResult = DialogResult.Cancel, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(138, 44), Padding = new Padding(14, 6, 14, 6), FlatStyle = FlatStyle.Flat, BackColor = Color.White, UseVisualStyleBackColor = false, Margin = Padding.Empty };
            // Confirm has no DialogResult of its own, so the dialog closes only when the click
            // handler below sets OK.
            Button confirm = new Button { Name = "ResetSuffixConfirm", Text = "Zurücksetzen", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(138, 44), Padding = new Padding(14, 6, 14, 6), FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, BackColor = Color.FromArgb(176, 45, 45), ForeColor = Color.White, Margin = new Padding(8, 0, 0, 0) };
            confirm.FlatAppearance.BorderSize = 0;
            // On a wrong length the handler leaves DialogResult unset and returns, so the dialog
            // stays open with the message shown.
            confirm.Click += delegate { if (EnteredSuffix.Length != 4) { error.Text = "Bitte gib genau vier Zeichen ein."; suffix.Focus(); return; } DialogResult = DialogResult.OK; Close(); };
            buttons.Controls.Add(cancel, 1, 0); buttons.Controls.Add(confirm, 2, 0); layout.Controls.Add(buttons, 0, 2);
            // Enter triggers the confirm handler and its length check, and Escape acts like
            // Cancel. ResponsiveLayout runs only once the form is shown, and then the input gets
            // focus.
            CancelButton = cancel; AcceptButton = confirm; Shown += delegate { ResponsiveLayout.Apply(this); suffix.Focus(); };
        }
    }
}
