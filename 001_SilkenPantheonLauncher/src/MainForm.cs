/*
 * The launcher's main window. It shows the game folder Installer.FindGame finds and the mod's
 * InstallState there, and offers four actions: choose the folder by hand (stored in Settings when
 * it holds the game), install or update, uninstall after asking what else to remove, and
 * duplicate a save slot. Install and uninstall run off the interface thread, their report lines
 * appended to the log as they come; what the Installer throws is shown, and the state is read
 * again after each action.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SilkenPantheon.Launcher {
    internal sealed class MainForm : ThemedForm {
        private readonly Label folder;
        private readonly Label state;
        private readonly ActionButton choose;
        private readonly ActionButton install;
        private readonly ActionButton uninstall;
        private readonly ActionButton duplicate;
        private readonly TextBox log;
        /// <summary>
        /// The folder FindGame returned at the last refresh; null when none holds the game.
        /// </summary>
        private string game;

        public MainForm() {
            Text = Texts.Get("app_title");
            ClientSize = new Size(560, 480);
            StartPosition = FormStartPosition.CenterScreen;
            AddLabel(Texts.Get("app_title"), Theme.Serif(22), Theme.Ivory,
                new Rectangle(0, 18, 560, 44), ContentAlignment.MiddleCenter);
            AddLabel(Texts.Get("game_folder").ToUpperInvariant(), Theme.Sans(8f), Theme.Faint,
                new Rectangle(40, 90, 360, 18), ContentAlignment.TopLeft);
            folder = AddLabel("", Theme.Sans(9.5f), Theme.Ivory, new Rectangle(40, 108, 360, 40), ContentAlignment.TopLeft);
            choose = new ActionButton { Text = Texts.Get("choose"), Bounds = new Rectangle(410, 96, 110, 40), TitleFont = Theme.Sans(9.5f) };
            choose.Click += delegate { Choose(); };
            state = AddLabel("", Theme.Serif(13), Theme.Gold, new Rectangle(40, 154, 480, 28), ContentAlignment.MiddleCenter);

            install = new ActionButton { Primary = true, Bounds = new Rectangle(40, 192, 480, 50), TitleFont = Theme.Serif(14f) };
            install.Click += async delegate { await Run(report => Installer.Install(game, report)); };
            uninstall = new ActionButton { Text = Texts.Get("uninstall"), Bounds = new Rectangle(40, 252, 232, 44), TitleFont = Theme.Serif(12f) };
            uninstall.Click += async delegate { await Uninstall(); };
            duplicate = new ActionButton { Text = Texts.Get("duplicate"), Bounds = new Rectangle(288, 252, 232, 44), TitleFont = Theme.Serif(12f) };
            duplicate.Click += delegate { Duplicate(); };
            log = new TextBox {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(30, 28, 34), ForeColor = Theme.Dim, Font = Theme.Sans(8.5f),
                Bounds = new Rectangle(40, 312, 480, 140)
            };
            Controls.AddRange(new Control[] { choose, install, uninstall, duplicate, log });
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            RefreshState();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Theme.Ornament(e.Graphics, ClientSize.Width / 2, 72, 140, Theme.Gold);
        }

        /// <summary>
        /// Finds the game again and shows its folder and state; the buttons that need the game are
        /// enabled only when there is one.
        /// </summary>
        private void RefreshState() {
            game = Installer.FindGame();
            folder.Text = game ?? Texts.Get("no_game");
            folder.ForeColor = game == null ? Theme.Ember : Theme.Ivory;
            InstallState current = InstallState.NoGame;
            Guard(() => current = Installer.State(game));
            state.Text = Texts.Get("state_" + current);
            install.Text = Texts.Get(current == InstallState.Outdated ? "update"
                : current == InstallState.Installed ? "reinstall" : "install");
            install.Enabled = uninstall.Enabled = game != null;
            choose.Enabled = duplicate.Enabled = true;
        }

        /// <summary>
        /// A folder without the game's exe is refused; a good one is remembered for the next start.
        /// </summary>
        private void Choose() {
            using (var dialog = new FolderBrowserDialog { Description = Texts.Get("choose_prompt"), SelectedPath = game ?? "" }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (!Installer.IsGameDir(dialog.SelectedPath)) {
                    AskDialog.Show(this, Texts.Get("err_nogame"), true);
                    return;
                }
                Settings.Store("game", dialog.SelectedPath);
            }
            RefreshState();
        }

        /// <summary>
        /// The loader is offered only when this launcher installed it and no other mod needs it;
        /// the other mods are named when they keep it. The progress goes only when the player says
        /// so.
        /// </summary>
        private async Task Uninstall() {
            if (!AskDialog.Ask(this, Texts.Get("ask_uninstall"), Texts.Get("uninstall"), Texts.Get("cancel"))) return;
            bool removeLoader = false;
            List<string> others = null;
            if (!Guard(() => others = Installer.OtherMods(game))) return;
            if (Installer.LoaderOurs(game)) {
                if (others.Count > 0) Report(Texts.Format("loader_kept", string.Join(", ", others)));
                else removeLoader = AskDialog.Ask(this, Texts.Get("ask_loader"), Texts.Get("remove"), Texts.Get("keep"));
            }
            bool removeProgress = AskDialog.Ask(this, Texts.Get("ask_progress"), Texts.Get("remove"), Texts.Get("keep"));
            await Run(report => Installer.Uninstall(game, removeLoader, removeProgress, report));
        }

        private void Duplicate() {
            using (var form = new DuplicateForm(Installer.SavesRoot, game)) {
                form.ShowDialog(this);
                if (form.Result != null) Report(form.Result);
            }
            RefreshState();
        }

        /// <summary>
        /// Runs an Installer action on a worker thread with the buttons disabled, each report line
        /// appended to the log on the interface thread; an error is shown, then the state refreshed.
        /// </summary>
        private async Task Run(Action<Action<string>> action) {
            choose.Enabled = install.Enabled = uninstall.Enabled = duplicate.Enabled = false;
            Exception error = null;
            try {
                await Task.Run(() => action(line => BeginInvoke((Action)(() => Report(line)))));
            } catch (Exception ex) when (IsInstallerError(ex)) {
                error = ex;
            }
            if (error != null) AskDialog.Show(this, error.Message, true);
            RefreshState();
        }

        /// <summary>
        /// Runs an Installer call on this thread and shows what it throws; false when it threw.
        /// </summary>
        private bool Guard(Action action) {
            try {
                action();
                return true;
            } catch (Exception ex) when (IsInstallerError(ex)) {
                AskDialog.Show(this, ex.Message, true);
                return false;
            }
        }

        private static bool IsInstallerError(Exception ex) {
            return ex is InvalidOperationException || ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException;
        }

        private void Report(string line) {
            log.AppendText(line + Environment.NewLine);
        }
    }
}
