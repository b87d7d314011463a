/*
 * Small modal message box in the launcher's look. Ask shows a question with two buttons and
 * returns true for the first one (yes, primary); Show shows a message with one button, in ember
 * when it reports an error. The window grows with the text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SilkenPantheon.Launcher {
    internal sealed class AskDialog : ThemedForm {
        private AskDialog(string text, bool error, string yes, string no) {
            Text = Texts.Get("app_title");
            Font font = Theme.Sans(10f);
            int height = TextRenderer.MeasureText(text, font, new Size(380, 0), TextFormatFlags.WordBreak).Height;
            ClientSize = new Size(440, height + 130);
            AddLabel(text, font, error ? Theme.Ember : Theme.Ivory,
                new Rectangle(30, 30, 380, height + 10), ContentAlignment.MiddleCenter);
            int y = height + 66;
            var yesButton = new ActionButton { Text = yes, Primary = true, TitleFont = Theme.Serif(12f) };
            yesButton.Click += delegate { DialogResult = DialogResult.Yes; };
            Controls.Add(yesButton);
            if (no == null) {
                yesButton.Bounds = new Rectangle(140, y, 160, 42);
                return;
            }
            yesButton.Bounds = new Rectangle(230, y, 180, 42);
            var noButton = new ActionButton { Text = no, Bounds = new Rectangle(30, y, 180, 42), TitleFont = Theme.Serif(12f) };
            noButton.Click += delegate { DialogResult = DialogResult.No; };
            Controls.Add(noButton);
        }

        /// <summary>
        /// Closing the window without a button counts as no.
        /// </summary>
        internal static bool Ask(IWin32Window owner, string text, string yes, string no) {
            using (var dialog = new AskDialog(text, false, yes, no))
                return dialog.ShowDialog(owner) == DialogResult.Yes;
        }

        internal static void Show(IWin32Window owner, string text, bool error) {
            using (var dialog = new AskDialog(text, error, Texts.Get("ok"), null))
                dialog.ShowDialog(owner);
        }
    }
}
