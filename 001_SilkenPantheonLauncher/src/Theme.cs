/*
 * The launcher's look in one place: two font families, a dark background with ivory, gold and
 * ember inks, and the ornament drawn under each window's title: a thin rule with a diamond at its
 * centre.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SilkenPantheon.Launcher {
    internal static class Theme {
        /// <summary>Window background.</summary>
        public static readonly Color Night = Color.FromArgb(22, 20, 26);
        /// <summary>Main text.</summary>
        public static readonly Color Ivory = Color.FromArgb(238, 230, 212);
        /// <summary>Secondary text.</summary>
        public static readonly Color Dim = Color.FromArgb(172, 164, 150);
        /// <summary>Accents, primary buttons and selections.</summary>
        public static readonly Color Gold = Color.FromArgb(204, 168, 96);
        /// <summary>Captions and disabled text.</summary>
        public static readonly Color Faint = Color.FromArgb(118, 112, 104);
        /// <summary>Warnings and errors.</summary>
        public static readonly Color Ember = Color.FromArgb(222, 110, 78);

        /// <summary>
        /// A new font each call; the generic families resolve to whatever the system offers.
        /// </summary>
        public static Font Serif(float size) { return new Font(FontFamily.GenericSerif, size); }

        public static Font Sans(float size) { return new Font(FontFamily.GenericSansSerif, size); }

        /// <summary>
        /// Draws a horizontal rule from centreX - halfWidth to centreX + halfWidth at height y, with
        /// a small filled diamond in the middle.
        /// </summary>
        public static void Ornament(Graphics g, int centreX, int y, int halfWidth, Color colour) {
            SmoothingMode before = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(Color.FromArgb(160, colour), 1f))
            using (Brush brush = new SolidBrush(colour)) {
                g.DrawLine(pen, centreX - halfWidth, y, centreX - 8, y);
                g.DrawLine(pen, centreX + 8, y, centreX + halfWidth, y);
                g.FillPolygon(brush, new[] {
                    new Point(centreX, y - 4), new Point(centreX + 4, y),
                    new Point(centreX, y + 4), new Point(centreX - 4, y) });
            }
            g.SmoothingMode = before;
        }
    }
}
