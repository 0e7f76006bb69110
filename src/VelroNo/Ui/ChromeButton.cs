/*
 * Draws a borderless, non-focusable title-bar button whose text is rendered in the Marlett font,
 * with a translucent overlay while the mouse is over it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VelroNo.Ui {
    /// <summary>The little glyph buttons in the title bar (minimise / close).</summary>
    internal sealed class ChromeButton : Button {
        private bool _hover;
        public Color HoverBg = Color.FromArgb(40, 255, 255, 255);

        public ChromeButton(string glyph) {
            Text = glyph;
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.Transparent;
            TabStop = false;
        }

        /// <summary>
        /// The hover flag drives OnPaint, and each change repaints the button.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // With an opaque BackColor, or no parent to borrow from, it fills the client area with
            // BackColor, or with Theme.Bg when BackColor is not opaque.
            if (BackColor.A == 255 || Parent == null) {
                using (SolidBrush b = new SolidBrush(BackColor.A == 255 ? BackColor : Theme.Bg))
                    g.FillRectangle(b, ClientRectangle);
            } else {
                System.Drawing.Drawing2D.GraphicsState st = g.Save();
                // Shifts the drawing by the button's offset and paints the parent's background and
                // content into it, which imitates transparency.
                g.TranslateTransform(-Left, -Top);
                PaintEventArgs pe = new PaintEventArgs(g, new Rectangle(Left, Top, Width, Height));
                InvokePaintBackground(Parent, pe);
                InvokePaint(Parent, pe);
                g.Restore(st);
            }
            // The default HoverBg is white at alpha 40, which lightens whatever lies beneath.
            if (_hover) using (SolidBrush b = new SolidBrush(HoverBg)) g.FillRectangle(b, ClientRectangle);
            // The text is centred, white while hovered and Theme.TextDim otherwise; the font is
            // created and disposed on every paint.
            using (Font f = new Font("Marlett", 9f))
                TextRenderer.DrawText(g, Text, f, ClientRectangle, _hover ? Color.White : Theme.TextDim,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
