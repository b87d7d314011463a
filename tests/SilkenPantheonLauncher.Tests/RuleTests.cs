/*
 * The rules the launcher's jobs rest on: State's four answers, Install's refusal of a folder
 * without the game, what Uninstall keeps and where it stops, Duplicate's archives, settings copy
 * and refused slots, and the order of SaveFolders.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SilkenPantheon.Launcher.Tests {
    /// <summary>
    /// Each test sets up only the files its rule needs, so the expected answer follows from exactly
    /// what is on disk.
    /// </summary>
    public class RuleTests {
        [Fact]
        public void State_AnswersNoGameNotInstalledInstalledAndOutdated() {
            using (var game = new TempGame()) {
                // Both null and a folder without the exe, here the parent of the game folder,
                // answer NoGame.
                Assert.Equal(InstallState.NoGame, Installer.State(null));
                Assert.Equal(InstallState.NoGame, Installer.State(game.Root));
                string dll = game.Put(Path.Combine("BepInEx", "plugins", Installer.ModFolder, Installer.ModDll));
                File.WriteAllBytes(dll, Installer.ModBytes());
                // A matching mod dll without the loader's core dll is still NotInstalled, so
                // Installed needs both.
                Assert.Equal(InstallState.NotInstalled, Installer.State(game.Dir));
                game.Put("BepInEx/core/BepInEx.dll");
                Assert.Equal(InstallState.Installed, Installer.State(game.Dir));
                // Appending one zero byte makes the plugin differ from the embedded one, so State
                // compares content and not just presence: a present but differing plugin answers
                // Outdated.
                File.WriteAllBytes(dll, Installer.ModBytes().Concat(new byte[] { 0 }).ToArray());
                Assert.Equal(InstallState.Outdated, Installer.State(game.Dir));
            }
        }

        [Fact]
        public void Install_RefusesFolderWithoutTheGame() {
            using (var game = new TempGame()) {
                var error = Assert.Throws<InvalidOperationException>(() => Installer.Install(game.Root, _ => { }));
                Assert.Equal(Texts.Get("err_nogame"), error.Message);
                // No BepInEx folder appears, so the check for the exe runs before anything is
                // written.
                Assert.False(Directory.Exists(Path.Combine(game.Root, "BepInEx")));
            }
        }

        [Fact]
        public void Uninstall_KeepsLoaderForOtherMods_AndProgressUnlessAsked() {
            using (var game = new TempGame()) {
                game.PutPackages();
                Installer.Install(game.Dir, _ => { });
                var record = InstallFile.Load(game.Dir);
                record.LoaderInstalled = true;
                record.Save(game.Dir);
                game.Put("BepInEx/plugins/Other/Other.dll");
                game.Put("BepInEx/plugins/Loose.dll");
                string progress = game.Put("BepInEx/config/silkenpantheon/slot1.json");
                // The package folders put in place by PutPackages are left out; only the foreign
                // folder and the loose dll count as other mods, the folder listed first.
                Assert.Equal(new[] { "Other", "Loose.dll" }, Installer.OtherMods(game.Dir));

                // Other mods still need the loader, so it stays even though the record says the
                // launcher installed it; only the mod folder goes.
                Installer.Uninstall(game.Dir, true, false, _ => { });
                Assert.True(File.Exists(Path.Combine(game.Dir, "BepInEx", "core", "BepInEx.dll")));
                Assert.True(File.Exists(progress));
                Assert.False(Directory.Exists(Path.Combine(game.Dir, "BepInEx", "plugins", Installer.ModFolder)));

                // A second uninstall after the mod is already gone does not throw; with the last
                // argument true the progress file is deleted, while winhttp.dll still stays for
                // the other mods.
                Installer.Uninstall(game.Dir, true, true, _ => { });
                Assert.False(File.Exists(progress));
                Assert.True(File.Exists(Path.Combine(game.Dir, "winhttp.dll")));
            }
        }

        [Fact]
        public void Uninstall_StopsAtRecordedPathOutsideTheGameFolder() {
            using (var game = new TempGame()) {
                game.PutPackages();
                string outside = Path.Combine(game.Root, "outside.txt");
                File.WriteAllText(outside, "not ours");
                var record = new InstallFile { LoaderInstalled = true };
                // The recorded path climbs one level out of the game folder to a file the launcher
                // did not create.
                record.Created.Add("..\\outside.txt");
                record.Save(game.Dir);
                Assert.Throws<InvalidOperationException>(() => Installer.Uninstall(game.Dir, true, false, _ => { }));
                // The throw comes before any deletion: both the outside file and the loader's
                // winhttp.dll are still there.
                Assert.True(File.Exists(outside));
                Assert.True(File.Exists(Path.Combine(game.Dir, "winhttp.dll")));
            }
        }

        [Fact]
        public void Duplicate_ArchivesTargetAndItsSettingsThenCopiesSourceSettings() {
            using (var game = new TempGame()) {
                string account = Path.Combine(game.Root, "saves", "1");
                Directory.CreateDirectory(account);
                File.WriteAllText(Path.Combine(account, "user1.dat"), "new");
                File.WriteAllText(Path.Combine(account, "user3.dat"), "old");
                game.Put("BepInEx/config/silkenpantheon/slot1.json", "settings one");
                // Slot 3 already holds a save and its own settings, so the copy must keep both
                // before overwriting.
                string target = game.Put("BepInEx/config/silkenpantheon/slot3.json", "settings three");

                string result = Installer.Duplicate(account, 1, 3, game.Dir);
                // Exactly one archive named user3.dat.avant-copie-* must exist, and the result
                // message carries its file name.
                string archive = Directory.GetFiles(account, "user3.dat.avant-copie-*").Single();
                Assert.Equal(Texts.Format("done_dup_kept", 1, 3, Path.GetFileName(archive)), result);
                Assert.Equal("old", File.ReadAllText(archive));
                Assert.Equal("new", File.ReadAllText(Path.Combine(account, "user3.dat")));
                Assert.Equal("settings one", File.ReadAllText(target));
                // The target's old settings are archived under the same avant-copie- suffix beside
                // the copied settings.
                Assert.Equal("settings three", File.ReadAllText(
                    Directory.GetFiles(Path.GetDirectoryName(target), "slot3.json.avant-copie-*").Single()));
            }
        }

        [Fact]
        public void Duplicate_RefusesSameOutOfRangeAndEmptySlots() {
            using (var game = new TempGame()) {
                string account = Path.Combine(game.Root, "saves", "1");
                Directory.CreateDirectory(account);
                File.WriteAllText(Path.Combine(account, "user1.dat"), "one");
                // Copying a slot onto itself, or from slot 0, or to slot 5, is refused as a bad
                // argument before any file is read.
                Assert.Throws<ArgumentException>(() => Installer.Duplicate(account, 1, 1, game.Dir));
                Assert.Throws<ArgumentException>(() => Installer.Duplicate(account, 0, 2, game.Dir));
                Assert.Throws<ArgumentException>(() => Installer.Duplicate(account, 1, 5, game.Dir));
                // A valid but empty source slot is a different failure, InvalidOperationException,
                // and creates no target file.
                var error = Assert.Throws<InvalidOperationException>(() => Installer.Duplicate(account, 2, 3, game.Dir));
                Assert.Equal(Texts.Format("err_empty_slot", 2), error.Message);
                Assert.False(File.Exists(Path.Combine(account, "user3.dat")));
            }
        }

        [Fact]
        public void SaveFolders_ListsFoldersWithSavesNewestFirst() {
            using (var game = new TempGame()) {
                string root = Path.Combine(game.Root, "saves");
                string older = Path.Combine(root, "older"), newer = Path.Combine(root, "newer"), none = Path.Combine(root, "none");
                foreach (string dir in new[] { older, newer, none }) Directory.CreateDirectory(dir);
                // A folder with user2.dat or shared.dat counts as holding saves; the folder with
                // only notes.txt does not.
                File.WriteAllText(Path.Combine(older, "user2.dat"), "");
                File.WriteAllText(Path.Combine(newer, "shared.dat"), "");
                File.WriteAllText(Path.Combine(none, "notes.txt"), "");
                // Write times are set after the files are written, since writing a file would move
                // the folder's time again.
                Directory.SetLastWriteTime(older, new DateTime(2025, 1, 1));
                Directory.SetLastWriteTime(newer, new DateTime(2025, 6, 1));
                Assert.Equal(new[] { newer, older }, Installer.SaveFolders(root));
                // A saves root that does not exist yields an empty list rather than an exception.
                Assert.Empty(Installer.SaveFolders(Path.Combine(game.Root, "missing")));
            }
        }
    }
}
