/*
 * Holds a width, height and optional note for a screen mode, builds a display label from them, and
 * compares modes by size.
 */
using System.Windows.Forms;

namespace ObleNo {
    /// <summary>A screen mode the launcher can offer the client.</summary>
    internal struct Resolution {
        public int Width, Height;
        public string Note;

        public Resolution(int w, int h, string note) { Width = w; Height = h; Note = note; }

        public string Label() {
            string s = Width + " x " + Height;
            return string.IsNullOrEmpty(Note) ? s : s + "  (" + Note + ")";
        }

        /// <summary>
        /// Ignores Note, so two modes that differ only in their note count as the same.
        /// </summary>
        public bool Same(Resolution o) { return o.Width == Width && o.Height == Height; }
    }
}
