/*
 * The looks that SurgeButton and SegmentedControl pick by state: a rounded slab with a vertical
 * gradient, a rim, a gloss line along the top, and the ink its text and glyphs take.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VelroNo.Ui
{
    internal sealed class Slab
    {
        public static readonly Slab Teal        = new Slab(Theme.CyanBright, Theme.CyanDeep, Theme.Cyan, Theme.Bg);
        public static readonly Slab TealPressed = new Slab(Theme.CyanDeep, Color.FromArgb(6, 92, 118), Theme.CyanDeep, Theme.Bg);
        public static readonly Slab Violet      = new Slab(Theme.Violet, Theme.VioletDeep, Theme.VioletBright, Color.White);
        public static readonly Slab Idle        = new Slab(Theme.Surface3, Theme.Well, Theme.Border, Theme.TextDim);
        public static readonly Slab IdleHover   = new Slab(Color.FromArgb(48, 56, 98), Theme.Surface3, Theme.VioletBright, Theme.Text);
        public static readonly Slab Disabled    = new Slab(Theme.Well, Theme.Well, Theme.Border, Theme.TextMute);

        private readonly Color _top, _bottom, _rim;
        public readonly Color Ink;

        private Slab(Color top, Color bottom, Color rim, Color ink)
        {
            _top = top;
            _bottom = bottom;
            _rim = rim;
            Ink = ink;
        }

        /// <summary>The hover variant: every colour but the ink a fifth of the way to white.</summary>
        public Slab Lit()
        {
            return new Slab(Lighter(_top), Lighter(_bottom), Lighter(_rim), Ink);
        }

        private static Color Lighter(Color c)
        {
            return Color.FromArgb(c.R + (255 - c.R) / 5, c.G + (255 - c.G) / 5, c.B + (255 - c.B) / 5);
        }

        public void Paint(Graphics g, Rectangle r, bool lit)
        {
            if (r.Width < 2 || r.Height < 2) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel less each way keeps the rim's stroke inside r.
            var body = new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1);
            if (lit)
            {
                // The glow: the rim colour, fading, in rings up to three pixels outside the slab.
                for (int i = 3; i >= 1; i--)
                    using (var ring = Theme.Round(Rectangle.Inflate(body, i, i), 4 + i))
                    using (var pen = new Pen(Color.FromArgb(40 + (3 - i) * 30, _rim), 1.5f))
                        g.DrawPath(pen, ring);
            }
            using (var path = Theme.Round(body, 4))
            {
                using (var fill = new LinearGradientBrush(new Rectangle(r.X, r.Y - 1, r.Width, r.Height + 2), _top, _bottom, 90f))
                    g.FillPath(fill, path);
                using (var gloss = new Pen(Color.FromArgb(60, 255, 255, 255)))
                    g.DrawLine(gloss, body.Left + 4, body.Top + 1, body.Right - 4, body.Top + 1);
                using (var rim = new Pen(_rim))
                    g.DrawPath(rim, path);
            }
        }

        public void PaintText(Graphics g, string text, Font font, Rectangle r)
        {
            TextRenderer.DrawText(g, text, font, r, Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                                                      | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
    }
}
