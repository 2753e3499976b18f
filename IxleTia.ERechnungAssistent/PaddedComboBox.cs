using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// Owner-drawn combo box whose closed height follows its MinimumSize and whose entries are
    /// drawn with an inner margin and centred vertically. A plain combo box keeps the height of
    /// its font whatever minimum the layout asks for.
    /// </summary>
    internal sealed class PaddedComboBox : ComboBox
    {
        // The closed box is the item height plus its frame.
        private const int FrameHeight = 6;

        public PaddedComboBox()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            UpdateItemHeight();
        }

        public override Size MinimumSize
        {
            get { return base.MinimumSize; }
            set
            {
                base.MinimumSize = value;
                UpdateItemHeight();
            }
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            UpdateItemHeight();
        }

        private void UpdateItemHeight()
        {
            // Windows refuses item heights above 255.
            ItemHeight = Math.Min(255, Math.Max(Font.Height + 4, MinimumSize.Height - FrameHeight));
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index >= 0 && e.Index < Items.Count)
            {
                int inset = (int)Math.Round(PaddedTextBox.LogicalInset * ResponsiveLayout.DeviceDpi(this) / 96f);
                Rectangle text = new Rectangle(e.Bounds.X + inset, e.Bounds.Y, Math.Max(0, e.Bounds.Width - 2 * inset), e.Bounds.Height);
                TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), e.Font ?? Font, text, e.ForeColor,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
            e.DrawFocusRectangle();
            base.OnDrawItem(e);
        }
    }
}
