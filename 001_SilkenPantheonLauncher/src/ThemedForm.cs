/*
 * Base of every launcher window: a fixed-size, double-buffered dark form centred on its owner, and
 * AddLabel, which places a transparent label at fixed bounds and returns it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SilkenPantheon.Launcher {
    internal class ThemedForm : Form {
        public ThemedForm() {
            BackColor = Theme.Night;
            ForeColor = Theme.Ivory;
            Font = Theme.Sans(9f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            DoubleBuffered = true;
        }

        /// <summary>
        /// Adds the label to Controls; the caller may keep it to change its text or colour later.
        /// </summary>
        protected Label AddLabel(string text, Font font, Color colour, Rectangle bounds, ContentAlignment alignment) {
            var label = new Label {
                Text = text, Font = font, ForeColor = colour, BackColor = Color.Transparent,
                Bounds = bounds, TextAlign = alignment, AutoSize = false
            };
            Controls.Add(label);
            return label;
        }
    }
}
