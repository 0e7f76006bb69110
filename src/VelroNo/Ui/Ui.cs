/*
 * Custom-painted Windows Forms controls that draw the launcher's widgets with GDI+, taking their
 * colours, fonts, stripes and paths from the shared `Theme` helpers. Most controls first fill
 * their client area with the parent's back colour, or `Theme.Surface` when unparented, so the
 * pixels around their slanted or rounded shapes blend into the page. They then draw a shape, ink
 * and text for the current state. The banner renders once into a cached bitmap that is rebuilt
 * after a resize. The bar, button, segmented row and dropdown hold small state fields (value,
 * hover, pressed, selected index) and call `Invalidate` whenever one changes. The picker and
 * dropdown raise `SelectionChanged` only for user clicks; `SetSelectedSilently` changes the index
 * without raising it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace VelroNo.Ui
{
    // Hero banner: backdrop artwork (or a gradient with stripes when there is none), a shaded well
    // along the bottom, a candy rule, and the titles — heavy slant, leading slash mark,
    // tracked display subtitle.
    internal sealed class HeroPanel : Panel
    {
        /// <summary>
        /// Backdrop artwork supplied by the constructor; it may be null or empty-sized, in which
        /// case `Render` paints the gradient and stripe fallback instead.
        /// </summary>
        private readonly Image _art;
        /// <summary>
        /// Full-size rendering of the banner, built lazily on the first paint at the current size
        /// and dropped on resize, so painting is normally a single bitmap copy.
        /// </summary>
        private Bitmap _cache;
        /// <summary>
        /// Height of the band at the top of the banner that the title row is vertically centred in;
        /// the artwork and shading still cover the whole panel.
        /// </summary>
        public int    TitleHeight = 34;
        public string Title       = "VELRONO";
        public string Subtitle    = "LAUNCHER";

        public HeroPanel(Image art)
        {
            _art = art;
            // Double-buffered user painting that repaints fully on resize; together with the cache
            // this keeps the banner from flickering while the window is dragged.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.BgAlt;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            // The cached bitmap has the old size, so it is disposed here and `OnPaint` rebuilds it
            // at the new size.
            if (_cache != null) { _cache.Dispose(); _cache = null; }
            base.OnSizeChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // A bitmap cannot have a zero or negative size, so a collapsed panel paints nothing.
            if (Width <= 0 || Height <= 0) return;
            if (_cache == null)
            {
                _cache = new Bitmap(Width, Height);
                using (var bg = Graphics.FromImage(_cache))
                    Render(bg, new Rectangle(0, 0, Width, Height));
            }
            e.Graphics.DrawImageUnscaled(_cache, 0, 0);
        }

        private void Render(Graphics g, Rectangle r)
        {
            // The base fill shows wherever the scaled artwork leaves gaps and under the
            // translucent fallback stripes.
            using (var fill = new SolidBrush(Theme.BgAlt)) g.FillRectangle(fill, r);

            if (_art != null && _art.Width > 0 && _art.Height > 0)
            {
                // Cover scaling: the larger of the two ratios makes the art fill both dimensions,
                // and the overflow is centred and cropped. For example, 1920×1080 art in a 600×200
                // panel gives ratios 0.3125 and about 0.185, so the scale is 0.3125. The image is
                // then drawn at 600×338 (337.5 rounded up) with a top offset of (200−338)/2 = −69.
                float scale = Math.Max((float)r.Width / _art.Width, (float)r.Height / _art.Height);
                int w = (int)Math.Ceiling(_art.Width  * scale);
                int h = (int)Math.Ceiling(_art.Height * scale);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Ceiling rounding makes the drawn image at least as large as the panel, so no
                // background strip remains at the edges.
                g.DrawImage(_art, new Rectangle((r.Width - w) / 2, (r.Height - h) / 2, w, h));
                // Only the pixel offset mode is reset; the bicubic interpolation setting stays on
                // the bitmap's `Graphics`, which is discarded right after rendering.
                g.PixelOffsetMode = PixelOffsetMode.Default;
            }
            else
            {
                // Fallback backdrop for a missing or empty image: a left-to-right gradient (angle
                // 0) overlaid with translucent striping from `Theme.Stripes`.
                using (var grad = new LinearGradientBrush(r, FromRgb(22, 28, 56), FromRgb(52, 40, 104), 0f))
                    g.FillRectangle(grad, r);
                Theme.Stripes(g, r, 14, Color.FromArgb(22, 162, 131, 250));
            }

            // Shaded well along the bottom edge, fading into the page background.
            using (var shade = new LinearGradientBrush(new Rectangle(0, r.Height - 26 - 1, r.Width, 27),
                                                       Color.FromArgb(0, Theme.Bg), Theme.Bg, 90f))
                g.FillRectangle(shade, 0, r.Height - 26, r.Width, 26);

            // The candy rule occupies the last two pixel rows, drawn after the shade so it sits on
            // top of the darkened bottom edge.
            Theme.CandyRule(g, new Rectangle(0, r.Height - 2, r.Width, 2), 150);

            // The title is drawn last so the artwork, shade and rule never cover it.
            PaintTitle(g, new Rectangle(0, 0, r.Width, TitleHeight));
        }

        private void PaintTitle(Graphics g, Rectangle bar)
        {
            // Antialiasing is set here and stays in effect for the rest of this `Graphics`, which
            // only draws the title afterwards.
            g.SmoothingMode     = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

            // Left inset of the slash mark. `x` then advances past the mark (17 px), the title and
            // a 9 px gap, so each piece starts where the previous one ended.
            float x = 14f;
            float centerY = bar.Top + bar.Height / 2f;

            // Leading slash mark — orange→pink.
            using (var mark = new LinearGradientBrush(new RectangleF(x, centerY - 9f, 9f, 19f), Theme.Orange, Theme.Pink, 90f))
            g.FillPolygon(mark, new[]
            {
                new PointF(x + 4.5f, centerY - 8f), new PointF(x + 9f, centerY - 8f),
                new PointF(x + 4.5f, centerY + 9f), new PointF(x,      centerY + 9f)
            });
            x += 17f;

            using (Font display = Theme.Display(13f, FontStyle.Bold))
            {
                // Heavy slant, anchored at the baseline so the skewed caps keep their seat.
                float capsTop = Theme.CapsTop(g, display, centerY);
                // Baseline estimate: the font's em height in pixels times 0.7, halved, below the
                // band centre. At 13 pt and 96 DPI this is 13·96/72 ≈ 17.3 px, ×0.7 ≈ 12.1, /2 ≈
                // 6.1, so the baseline sits about 6 px below centre.
                float baseY = centerY + display.SizeInPoints * g.DpiY / 72f * 0.7f / 2f;
                var saved = g.Save();
                // Moving the origin to the baseline makes the shear pivot there, so glyphs lean
                // right above it while the baseline itself stays in place.
                g.TranslateTransform(0f, baseY);
                // The matrix maps x to x − 0.2126·y. With y negative above the baseline, a cap top
                // 12 px up moves about 2.6 px right. `SurgeBar` uses the same 0.2126 factor as its
                // slant.
                using (var shear = new Matrix(1f, 0f, -0.2126f, 1f, 0f, 0f)) g.MultiplyTransform(shear);
                // Cap top expressed relative to the translated baseline origin, because all
                // drawing below happens in the sheared coordinate space.
                float capY = capsTop - baseY;

                // Glossy orange→pink title; the subtitle sits to the right in dim display tracking.
                float width = Theme.DrawTracked(g, Title, display, null, 0f, 0f, 1.6f);
                // The first `DrawTracked` call, with a null brush at x = 0, supplies the width
                // used to size the gloss gradient. The second call draws the title with that
                // gradient and returns the x where the title ends, which places the subtitle.
                using (var gloss = new LinearGradientBrush(new RectangleF(x, capY, width + 1f, bar.Height), Theme.Orange, Theme.Pink, 0f))
                    x = Theme.DrawTracked(g, Title, display, gloss, x, capY, 1.6f);
                // Fixed 9 px space between the title and the dimmed subtitle, which carries a
                // leading slash pair.
                x += 9f;
                using (var dim = new SolidBrush(Theme.TextDim))
                    Theme.DrawTracked(g, "//  " + Subtitle, display, dim, x, capY, 1.6f);
                // Restoring the saved state removes the translation and shear so later drawing on
                // this `Graphics` is unskewed.
                g.Restore(saved);
            }
        }

        private static Color FromRgb(int r, int g, int b) { return Color.FromArgb(r, g, b); }

        protected override void Dispose(bool disposing)
        {
            // The cached bitmap is the only GDI resource this panel owns. The artwork is passed in
            // and is not disposed here.
            if (disposing && _cache != null) { _cache.Dispose(); _cache = null; }
            base.Dispose(disposing);
        }
    }

    // Horizontal value bar in the "surge" idiom — a slanted fill over a well, speed streaks,
    // a gloss line and a bright leading edge.
    internal sealed class SurgeBar : Control
    {
        /// <summary>
        /// Fill percentage, always kept within 0 to 100 by the `Value` setter.
        /// </summary>
        private int _val;

        public int Value
        {
            get { return _val; }
            // Out-of-range input is clamped (−5 becomes 0, 130 becomes 100), and an unchanged
            // value skips the repaint.
            set { int v = value < 0 ? 0 : (value > 100 ? 100 : value); if (v != _val) { _val = v; Invalidate(); } }
        }

        public SurgeBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Painting the parent colour first lets the slanted ends of the bar blend into
            // whatever is behind the control.
            using (var backing = new SolidBrush(Parent != null ? Parent.BackColor : Theme.Surface)) g.FillRectangle(backing, ClientRectangle);

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Inset by half a pixel and shrunk by one so the 1 px border stroke stays inside the
            // client area.
            var rect = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            // Horizontal lean of the slanted ends over the bar's height, using the same 0.2126
            // factor as the banner title's shear.
            float skew = rect.Height * 0.2126f;

            using (var slot = Theme.SlantPath(rect))
            {
                using (var well = new SolidBrush(Theme.Well)) g.FillPath(well, slot);

                // The usable length excludes one slant so that 100% fills exactly to the slot's
                // end. For example, Width 200 and Height 20 give rect 199×19 and skew ≈ 4.04; at
                // 50%, fillWidth ≈ 97.5, and the fill path is that width plus one skew.
                float fillWidth = (rect.Width - skew) * (_val / 100f);
                // Fills of one pixel or less are skipped entirely, so a zero value shows only the
                // empty well and the border.
                if (fillWidth > 1f)
                {
                    var state = g.Save();
                    // Clipping to the slot keeps the fill, streaks and gloss inside the well's
                    // slanted outline.
                    g.SetClip(slot, CombineMode.Intersect);

                    // Adding the skew back makes the fill's slanted leading edge parallel to the
                    // slot's ends.
                    var fillRect = new RectangleF(rect.X, rect.Y, fillWidth + skew, rect.Height);
                    using (var fillPath = Theme.SlantPath(fillRect))
                    {
                        using (var fill = new LinearGradientBrush(
                            new RectangleF(fillRect.X, fillRect.Y - 1f, fillRect.Width, fillRect.Height + 2f),
                            Theme.CyanBright, Theme.CyanDeep, 90f))
                            g.FillPath(fill, fillPath);

                        var inner = g.Save();
                        // A nested clip to the fill path keeps the streaks and gloss line off the
                        // unfilled part of the well. It is undone at the matching `Restore` before
                        // the leading edge is drawn.
                        g.SetClip(fillPath, CombineMode.Intersect);
                        using (var speed = new SolidBrush(Color.FromArgb(34, 255, 255, 255)))
                        {
                            // Streak lean is 60% of the height. Streaks start one lean-width left
                            // of the fill so the first one already covers the fill's left corner,
                            // then repeat every 12 px as 5 px wide parallelograms.
                            float barW = fillRect.Height * 0.6f;
                            for (float x = fillRect.X - barW; x < fillRect.Right; x += 12f)
                                g.FillPolygon(speed, new[]
                                {
                                    new PointF(x + barW,      fillRect.Top),
                                    new PointF(x + barW + 5f, fillRect.Top),
                                    new PointF(x + 5f,        fillRect.Bottom),
                                    new PointF(x,             fillRect.Bottom)
                                });
                        }
                        using (var gloss = new SolidBrush(Color.FromArgb(90, 255, 255, 255)))
                            g.FillRectangle(gloss, fillRect.X, fillRect.Y + 1f, fillRect.Width, 1f);
                        g.Restore(inner);

                        // The leading edge follows the fill's slant, from the top right corner
                        // down to `skew` pixels further left at the bottom, and sits inside the
                        // slot clip that is still active.
                        using (var lead = new Pen(Color.FromArgb(200, 225, 255, 250), 2f))
                            g.DrawLine(lead, fillRect.Right - 1f, fillRect.Top, fillRect.Right - 1f - skew, fillRect.Bottom);
                    }
                    g.Restore(state);
                }

                // The border is stroked after the fill and outside both clips, so it is always
                // drawn on top.
                using (var edge = new Pen(Theme.Border)) g.DrawPath(edge, slot);
            }
        }
    }

    // The launch button in the "surge" idiom — a slab look chosen by state, with an optional
    // play mark ahead of the label.
    internal sealed class SurgeButton : Button
    {
        /// <summary>
        /// Pointer state driving the slab choice. `_down` is cleared both on button release and on
        /// leaving the control.
        /// </summary>
        private bool _hover, _down;

        // PlayMark draws a play triangle ahead of the label; triangle, gap and text are centred
        // together. The triangle takes the slab's ink, so the disabled look greys it as well.
        public bool PlayMark { get; set; }

        public SurgeButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Theme.Surface;
            Cursor    = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true;  Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving clears the pressed flag too, so dragging off a held button shows it idle instead
        /// of stuck pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left button shows the pressed look; `OnMouseUp` clears `_down` for any button.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _down = true;  Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e)   { _down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var backing = new SolidBrush(Parent != null ? Parent.BackColor : Theme.Surface)) g.FillRectangle(backing, ClientRectangle);

            bool en = Enabled;
            // Precedence: disabled beats pressed, pressed beats hover, and hover uses a lit
            // variant of the teal slab.
            Slab look = !en ? Slab.Disabled
                      : _down ? Slab.TealPressed
                      : _hover ? Slab.Teal.Lit() : Slab.Teal;
            // The slab is inset 4 px on every side, leaving a margin of parent colour around it.
            var card = new Rectangle(4, 4, Width - 8, Height - 8);
            // The lit flag is passed only while hovering an enabled, unpressed button, matching
            // the `Lit()` look chosen above.
            look.Paint(g, card, en && _hover && !_down);

            Rectangle textRect = card;
            if (PlayMark)
            {
                // Centre the triangle, gap and label as one group.
                Size raw    = TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPadding);
                // Triangle size scales with the font but never drops below 8 px. With
                // `Font.Height` 22, tri is 12 and the gap is 12. A label measuring 80 px then
                // forms a 104 px group, and in a 200 px card at x = 4 the triangle starts at x = 4
                // + (200 − 104)/2 = 52.
                int  tri    = Math.Max(8, (int)(Font.Height * 0.55f));
                int  gap    = tri;
                int  lead   = tri + gap + raw.Width;               // triangle + gap + text
                int  originX = card.Left + (card.Width - lead) / 2;
                int  midY    = card.Top + card.Height / 2;

                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The triangle uses the slab's ink colour with alpha 230 when enabled and 160 when
                // disabled.
                using (var fill = new SolidBrush(Color.FromArgb(en ? 230 : 160, look.Ink)))
                    g.FillPolygon(fill, new[]
                    {
                        new PointF(originX,       midY - tri * 0.6f),
                        new PointF(originX + tri, midY),
                        new PointF(originX,       midY + tri * 0.6f)
                    });
                // The label box starts right after the triangle and gap and is 4 px wider than the
                // measured text, so `PaintText` has slack without moving the group off centre.
                textRect = new Rectangle(originX + tri + gap, card.Top, raw.Width + 4, card.Height);
            }
            look.PaintText(g, Text, Font, textRect);
        }
    }

    // A row of mutually‑exclusive schemed slabs. The chosen slot takes the violet look and
    // ignores hover, the rest idle.
    internal sealed class SegmentedControl : Control
    {
        /// <summary>
        /// Gap widths are subtracted before cells are sized, so all cells plus gaps span the full
        /// control width.
        /// </summary>
        private const int Gap = 5;                        // space between slots

        public event EventHandler SelectionChanged;

        private string[] _items = new string[0];
        /// <summary>
        /// The index of −1 means nothing is selected or hovered. `SetSelectedSilently` maps any
        /// out-of-range index to −1.
        /// </summary>
        private int _selected = -1;
        private int _hover = -1;

        public SegmentedControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Surface;
            Cursor = Cursors.Hand;
        }

        public string[] Items
        {
            get { return _items; }
            // A null list is stored as empty, which makes hit testing return −1 and painting draw
            // only the backing. A selection that no longer fits the new list is cleared.
            set { _items = value ?? new string[0]; if (_selected >= _items.Length) _selected = -1; Invalidate(); }
        }

        public int SelectedIndex { get { return _selected; } }

        /// <summary>
        /// Changes the selection for programmatic sync without raising `SelectionChanged`; user
        /// clicks go through `OnMouseDown`, which does raise it.
        /// </summary>
        public void SetSelectedSilently(int index)
        {
            if (index < -1 || index >= _items.Length) index = -1;
            if (index == _selected) return;
            _selected = index;
            Invalidate();
        }

        private Rectangle Cell(int i)
        {
            int n = _items.Length;
            // Only called when there is at least one item, since n is the divisor. For example,
            // Width 300 with 3 items gives cellW = (300 − 10)/3 = 96, with cells starting at 0,
            // 101 and 202.
            int cellW = (Width - Gap * (n - 1)) / n;
            int left = i * (cellW + Gap);
            // The last cell takes whatever width is left after integer division, so the row ends
            // flush with the right edge. In the 300 px example it is 98 wide instead of 96.
            int w = i == n - 1 ? Width - left : cellW;
            return new Rectangle(left, 0, w, Height);
        }

        private int HitTest(int x)
        {
            // Each cell's hit area reaches two pixels past its right edge, so clicks in the gap
            // land on the cell to the left.
            if (_items.Length == 0 || Width <= 0) return -1;
            for (int i = 0; i < _items.Length; i++)
            {
                Rectangle c = Cell(i);
                // Cells are tested left to right, and the first whose extended right edge lies
                // past x wins.
                if (x < c.Right + 2) return i;
            }
            // Coordinates beyond every cell (possible while dragging past the edge) map to the
            // last item.
            return _items.Length - 1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = HitTest(e.X);
            if (h != _hover) { _hover = h; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (_hover != -1) { _hover = -1; Invalidate(); }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                int h = HitTest(e.X);
                // Clicking the already-selected cell changes nothing and raises no event.
                if (h >= 0 && h != _selected)
                {
                    _selected = h;
                    Invalidate();
                    if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
                }
            }
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var backing = new SolidBrush(Parent != null ? Parent.BackColor : Theme.Surface)) g.FillRectangle(backing, ClientRectangle);
            if (_items.Length == 0) return;
            for (int i = 0; i < _items.Length; i++)
            {
                Rectangle r = Cell(i);
                bool picked = i == _selected;
                // Disabled overrides everything, and the picked cell takes the violet look even
                // under the pointer.
                Slab look = !Enabled ? Slab.Disabled
                          : picked ? Slab.Violet
                          : i == _hover ? Slab.IdleHover : Slab.Idle;
                // Segments never pass the lit flag; hover is shown only through the `IdleHover`
                // look.
                look.Paint(g, r, false);
                look.PaintText(g, _items[i].ToUpperInvariant(), Font, r);
            }
        }
    }

    // Menu palette in slate + violet — the dropdown reads as the rest of the launcher.
    internal sealed class SurgeMenuColors : ProfessionalColorTable
    {
        /// <summary>
        /// These overrides feed the professional renderer. Menu background and image margin use the
        /// surface colour, and highlights use the violet family.
        /// </summary>
        public override Color ToolStripDropDownBackground { get { return Theme.Surface; } }
        public override Color MenuBorder                  { get { return Theme.Border; } }
        public override Color MenuItemBorder              { get { return Theme.VioletBright; } }
        public override Color MenuItemSelected            { get { return Theme.Violet; } }
        /// <summary>
        /// Equal begin and end colours make the selected item's highlight a flat fill instead of a
        /// gradient.
        /// </summary>
        public override Color MenuItemSelectedGradientBegin { get { return Theme.Violet; } }
        public override Color MenuItemSelectedGradientEnd   { get { return Theme.Violet; } }
        public override Color CheckBackground             { get { return Theme.Surface3; } }
        public override Color CheckSelectedBackground     { get { return Theme.VioletDeep; } }
        public override Color CheckPressedBackground      { get { return Theme.VioletDeep; } }
        public override Color ImageMarginGradientBegin    { get { return Theme.Surface; } }
        public override Color ImageMarginGradientMiddle   { get { return Theme.Surface; } }
        public override Color ImageMarginGradientEnd      { get { return Theme.Surface; } }
    }

    /// <summary>
    /// Wraps the professional renderer with the surge palette and replaces only the item text
    /// colour and the check glyph.
    /// </summary>
    internal sealed class SurgeMenuRenderer : ToolStripProfessionalRenderer
    {
        public SurgeMenuRenderer() : base(new SurgeMenuColors()) { }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Text colour is forced here at render time: white on the highlighted item, dim
            // otherwise, whatever `ForeColor` an item was given.
            e.TextColor = e.Item.Selected ? Color.White : Theme.TextDim;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // Base is not called, so the check mark is replaced by a custom cyan tick.
            Rectangle r = e.ImageRectangle;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(Theme.Cyan, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                float cx = r.Left + r.Width / 2f, cy = r.Top + r.Height / 2f;
                // Tick points relative to the centre of the image rectangle: left arm (−4, 0) to
                // (−1, +3), then up to (+4, −3), with round caps.
                g.DrawLines(pen, new[] { new PointF(cx - 4, cy), new PointF(cx - 1, cy + 3), new PointF(cx + 4, cy - 3) });
            }
        }
    }

    // The settings dropdown as a surge control — a rounded well, a cyan rim on hover, an accent
    // spark on the leading side, a chevron, and a violet‑branded menu on open.
    internal sealed class SurgeSelect : Control
    {
        public event EventHandler SelectionChanged;

        private string[] _items = new string[0];
        private int _selected = -1;
        private bool _hover;
        /// <summary>
        /// The dropdown currently owned by this control. It is rebuilt on every open and disposed
        /// before replacement and in `Dispose`.
        /// </summary>
        private ToolStripDropDownMenu _menu;

        public SurgeSelect()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Surface;
            Cursor = Cursors.Hand;
        }

        public string[] Items
        {
            get { return _items; }
            set
            {
                _items = value ?? new string[0];
                // A selection that no longer fits the new list is cleared, so painting never
                // indexes past the end.
                if (_selected >= _items.Length) _selected = -1;
                Invalidate();
            }
        }

        public int SelectedIndex { get { return _selected; } }

        public void SetSelectedSilently(int index)
        {
            if (index < -1 || index >= _items.Length) index = -1;
            if (index == _selected) return;
            _selected = index;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true;  Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && _items.Length > 0) ShowMenu();
            base.OnMouseDown(e);
        }

        private void ShowMenu()
        {
            // The previous menu and its items are disposed before a fresh one is built, so each
            // open reflects the current items and selection.
            if (_menu != null) { _menu.Dispose(); _menu = null; }
            _menu = new ToolStripDropDownMenu
            {
                AutoSize = true, DropShadowEnabled = true,
                Padding = new Padding(0, 2, 0, 2), ShowImageMargin = false, ShowCheckMargin = true,
                Renderer = new SurgeMenuRenderer(), BackColor = Theme.Surface
            };
            for (int i = 0; i < _items.Length; i++)
            {
                var item = new ToolStripMenuItem(_items[i])
                {
                    ForeColor = Theme.TextDim, BackColor = Theme.Surface, Font = Font,
                    Checked = i == _selected, AutoSize = true
                };
                // A C# `for` loop shares one `i` across all iterations, so each click handler
                // captures its own copy; otherwise every item would see the final value of `i`.
                int index = i;
                item.Click += (s, a) =>
                {
                    if (index == _selected) return;
                    _selected = index;
                    Invalidate();
                    if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
                };
                _menu.Items.Add(item);
            }
            // Space between the control's bottom edge, in screen coordinates, and the bottom of
            // the working area on the monitor it is on.
            int roomBelow = Screen.FromControl(this).WorkingArea.Bottom - PointToScreen(new Point(0, Height)).Y;
            int dropH = _menu.GetPreferredSize(Size.Empty).Height;
            // The menu opens below unless it would not fit, in which case it opens above. For
            // example, a working area ending at 1040 and a control bottom at 900 leave 140 px, so
            // a 180 px menu is shown at y = −180.
            int yOff  = dropH > roomBelow ? -dropH : Height;
            _menu.Show(this, new Point(0, yOff));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var backing = new SolidBrush(Parent != null ? Parent.BackColor : Theme.Surface)) g.FillRectangle(backing, ClientRectangle);
            // Width and height are one less than the client area so the rounded outline's stroke
            // stays inside the control.
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            bool lit = _hover && Enabled;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Hard rounded edge, a softly raised well inside it, the rim glowing on hover.
            using (var edge = Theme.Round(r, 4))
            {
                using (var lip   = new SolidBrush(lit ? Color.FromArgb(18, 22, 54) : Theme.Well))    g.FillPath(lip, edge);
                using (var trace = new Pen(lit ? Theme.Cyan : Theme.Border))                         g.DrawPath(trace, edge);
            }
            // Accent spark on the leading side.
            g.SmoothingMode = SmoothingMode.None;
            // The spark is drawn without antialiasing so it has hard pixel edges. It is a 3 px
            // wide strip, 3 px in from the top and bottom.
            using (var spark = new SolidBrush(Enabled ? Theme.Cyan : Theme.TextMute)) g.FillRectangle(spark, 1, 3, 3, Height - 6);

            // An empty string is shown when nothing is selected or the index is out of range.
            string cur = _selected >= 0 && _selected < _items.Length ? _items[_selected] : "";
            // The text box starts 12 px in to clear the spark and ends 20 px before the right edge
            // to leave room for the chevron. Long names are cut with an ellipsis.
            var tr = new Rectangle(r.X + 12, r.Y, r.Width - 32, r.Height);
            TextRenderer.DrawText(g, cur, Font, tr, Enabled ? Theme.Text : Theme.TextMute, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The chevron is centred 14 px from the right edge and raised 1 px. Two strokes from
            // ±4 px to the point 3 px below form the V.
            int cx = r.Right - 14, cy = r.Y + r.Height / 2 - 1;
            using (var pen = new Pen(Enabled ? Theme.Cyan : Theme.TextMute, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawLine(pen, cx - 4, cy - 1, cx, cy + 3);
                g.DrawLine(pen, cx + 4, cy - 1, cx, cy + 3);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _menu != null) { _menu.Dispose(); _menu = null; }
            base.Dispose(disposing);
        }
    }

    // Label for the section rules — display family with the section's tracking.
    internal sealed class CapsLabel : Control
    {
        public int Tracking = 2;

        public CapsLabel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            ForeColor = Theme.Cyan;
        }

        /// <summary>
        /// A text change would not otherwise repaint this user-painted control, so it is
        /// invalidated here.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (var backing = new SolidBrush(Parent != null ? Parent.BackColor : Theme.Surface)) e.Graphics.FillRectangle(backing, ClientRectangle);
            // Null text is drawn as empty. The tracking value is passed straight to
            // `Theme.DrawTracked` on every paint.
            Theme.DrawTracked(e.Graphics, Text ?? "", Font, ClientRectangle, ForeColor, Tracking, HorizontalAlignment.Left);
        }
    }

    // Stripe mark drawn by the theme over the parent's backing colour.
    internal sealed class StripeMark : Control
    {
        public StripeMark()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The parent colour fills the control first, so the stripes from `Theme.TripleStripe`
            // sit on the same backdrop as the surrounding page.
            using (var backing = new SolidBrush(Parent != null ? Parent.BackColor : Theme.Surface))
                e.Graphics.FillRectangle(backing, ClientRectangle);
            Theme.TripleStripe(e.Graphics, ClientRectangle);
        }
    }
}
