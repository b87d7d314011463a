/*
 * Entry point: starts the main window on the user interface thread.
 */
using System;
using System.Windows.Forms;

namespace SilkenPantheon.Launcher {
    internal static class Program {
        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
