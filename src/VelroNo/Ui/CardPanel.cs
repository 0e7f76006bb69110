/*
 * The cards that hold the news, the settings and the console: a Surface card with a Border
 * outline over the parent's colour, its children laid out inside Padding as in any Panel.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VelroNo.Ui
{
    internal sealed class CardPanel : Panel
    {
        /// <summary>Cuts the top-left and bottom-right corners on a slant instead of rounding all four.</summary>
        public bool Clipped;

        public CardPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Surface;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var backing = new SolidBrush(Parent != null ? Parent.BackColor : Theme.Bg)) g.FillRectangle(backing, ClientRectangle);
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath shape = Clipped ? Cut(r, 12) : Theme.Round(r, 6))
            {
                using (var fill = new SolidBrush(Theme.Surface)) g.FillPath(fill, shape);
                using (var edge = new Pen(Theme.Border)) g.DrawPath(edge, shape);
            }
        }

        private static GraphicsPath Cut(Rectangle r, int c)
        {
            var path = new GraphicsPath();
            path.AddPolygon(new[]
            {
                new Point(r.Left + c, r.Top), new Point(r.Right, r.Top), new Point(r.Right, r.Bottom - c),
                new Point(r.Right - c, r.Bottom), new Point(r.Left, r.Bottom), new Point(r.Left, r.Top + c)
            });
            return path;
        }
    }
}
