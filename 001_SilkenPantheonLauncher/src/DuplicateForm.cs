/*
 * Lets the player copy one of four save slots of an account folder into another. The constructor
 * builds fixed-position labels and two columns of slot buttons. Every click only updates
 * folderIndex, from or to and then calls Fill. Fill re-reads the slots from disk, corrects invalid
 * choices, and refreshes each button's text, enabled state and selection as well as the go button.
 * Duplicate acts on the current choice, asks before overwriting, and stores the outcome in Result
 * before closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SilkenPantheon.Launcher {
    internal sealed class DuplicateForm : ThemedForm {
        private readonly string game;
        private readonly List<string> folders;
        private readonly List<ActionButton> fromButtons = new List<ActionButton>();
        private readonly List<ActionButton> toButtons = new List<ActionButton>();
        private readonly ActionButton go;
        private readonly LinkLabel account;
        private int folderIndex;
        /// <summary>
        /// Chosen source and target slot numbers, 1 to 4; 0 means none is chosen, and Fill replaces
        /// it with a default.
        /// </summary>
        private int from;
        private int to;

        public DuplicateForm(string savesRoot, string game) {
            this.game = game;
            folders = Installer.SaveFolders(savesRoot);
            Text = Texts.Get("dup_title");
            ClientSize = new Size(560, 480);
            AddLabel(Texts.Get("dup_title"), Theme.Serif(19), Theme.Ivory,
                new Rectangle(0, 20, 560, 40), ContentAlignment.MiddleCenter);
            AddLabel(Texts.Get("dup_intro"), Theme.Sans(9.5f), Theme.Dim,
                new Rectangle(40, 80, 480, 42), ContentAlignment.TopCenter);

            account = new LinkLabel {
                Font = Theme.Sans(8.5f), BackColor = Color.Transparent,
                LinkColor = Theme.Gold, ActiveLinkColor = Theme.Ivory,
                LinkBehavior = LinkBehavior.HoverUnderline,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(0, 122, 560, 18),
                Visible = folders.Count > 1
            };
            account.LinkClicked += delegate {
                // Wraps to the first folder after the last: with 3 folders, index 2 becomes 0. The
                // link is only visible with two or more folders, so a click never takes a modulo
                // by zero.
                folderIndex = (folderIndex + 1) % folders.Count;
                Fill();
            };
            Controls.Add(account);

            AddLabel(Texts.Get("dup_from").ToUpperInvariant(), Theme.Sans(8f), Theme.Faint,
                new Rectangle(30, 146, 240, 18), ContentAlignment.TopLeft);
            AddLabel(Texts.Get("dup_to").ToUpperInvariant(), Theme.Sans(8f), Theme.Faint,
                new Rectangle(290, 146, 240, 18), ContentAlignment.TopLeft);
            for (int i = 0; i < 4; i++) {
                // Copied on each pass so every click handler keeps its own slot number instead of
                // the loop variable's final value.
                int slot = i + 1;
                var f = new ActionButton { Bounds = new Rectangle(30, 168 + i * 50, 240, 42), TitleFont = Theme.Sans(10f) };
                var t = new ActionButton { Bounds = new Rectangle(290, 168 + i * 50, 240, 42), TitleFont = Theme.Sans(10f) };
                f.Click += delegate { from = slot; Fill(); };
                t.Click += delegate { to = slot; Fill(); };
                fromButtons.Add(f);
                toButtons.Add(t);
                Controls.Add(f); Controls.Add(t);
            }
            AddLabel(Texts.Get("cloud_note"), Theme.Sans(8f), Theme.Faint,
                new Rectangle(0, 372, 560, 18), ContentAlignment.MiddleCenter);

            var cancel = new ActionButton { Text = Texts.Get("cancel"), Bounds = new Rectangle(30, 406, 240, 48), TitleFont = Theme.Serif(13f) };
            cancel.Click += delegate { Close(); };
            go = new ActionButton { Text = Texts.Get("dup_go"), Primary = true, Bounds = new Rectangle(290, 406, 240, 48), TitleFont = Theme.Serif(13f) };
            go.Click += delegate { Duplicate(); };
            Controls.Add(cancel); Controls.Add(go);

            // Without save folders the slot buttons are hidden, and Fill disables go and returns
            // before it would index the empty list.
            if (folders.Count == 0) {
                AddLabel(Texts.Get("no_saves"), Theme.Sans(10f), Theme.Ember,
                    new Rectangle(30, 250, 500, 40), ContentAlignment.MiddleCenter).BringToFront();
                foreach (ActionButton b in fromButtons.Concat(toButtons)) b.Visible = false;
            }
            Fill();
        }

        internal string Result { get; private set; }

        /// <summary>
        /// Presets source and target; Fill still replaces a source that has no save, or a target
        /// equal to the source.
        /// </summary>
        internal void Pick(int source, int target) { from = source; to = target; Fill(); }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Theme.Ornament(e.Graphics, ClientSize.Width / 2, 68, 120, Theme.Gold);
            using (Pen pen = new Pen(Color.FromArgb(150, Theme.Gold), 1.4f)) {
                // Draws a small arrow in the gap between the source column, which ends at x 270,
                // and the target column, which starts at x 290.
                e.Graphics.DrawLine(pen, 274, 268, 286, 268);
                e.Graphics.DrawLines(pen, new[] { new Point(281, 263), new Point(286, 268), new Point(281, 273) });
            }
        }

        private void Fill() {
            if (folders.Count == 0) {
                go.Enabled = false;
                return;
            }
            string account = folders[folderIndex];
            this.account.Text = string.Format("{0} {1}  ·  {2}/{3}",
                Texts.Get("account"), Path.GetFileName(account), folderIndex + 1, folders.Count);
            List<Installer.SaveSlot> slots = Installer.Slots(account);
            // A missing or vanished source falls back to the first slot holding a save, or to 0
            // when none does. Indexing by from - 1 relies on Slots listing slot 1 first.
            if (from == 0 || !slots[from - 1].Exists)
                from = slots.FirstOrDefault(s => s.Exists)?.Slot ?? 0;
            // The target defaults to the first empty slot other than the source, else the first
            // other slot. With saves in slots 1 and 2 and nothing chosen, from becomes 1 and to
            // becomes 3; with all four slots used, to becomes 2.
            if (to == 0 || to == from) {
                to = slots.FirstOrDefault(s => !s.Exists && s.Slot != from)?.Slot
                     ?? slots.First(s => s.Slot != from).Slot;
            }
            for (int i = 0; i < 4; i++) {
                var slot = slots[i];
                string label = slot.Exists
                    ? Texts.Format("slot_used", slot.Slot, slot.Modified)
                    : Texts.Format("slot_empty", slot.Slot);
                fromButtons[i].Text = label;
                fromButtons[i].Enabled = slot.Exists;
                fromButtons[i].Selected = slot.Slot == from;
                toButtons[i].Text = label;
                toButtons[i].Enabled = slot.Slot != from;
                toButtons[i].Selected = slot.Slot == to;
            }
            // Stays disabled when no slot holds a save, since from is then 0.
            go.Enabled = from != 0 && to != 0 && from != to;
        }

        private void Duplicate() {
            string account = folders[folderIndex];
            // Overwriting an existing target needs confirmation; declining returns with the form
            // open and Result unset.
            if (new Installer.SaveSlot(account, to).Exists
                && !AskDialog.Ask(this, Texts.Format("ask_overwrite", to), Texts.Get("dup_go"), Texts.Get("cancel")))
                return;
            try {
                Result = Installer.Duplicate(account, from, to, game);
                Close();
            } catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException) {
                AskDialog.Show(this, ex.Message, true);
            }
        }
    }
}
