/*
 * One test per launcher job, L1 to L5, through the Installer calls the main window makes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SilkenPantheon.Launcher.Tests {
    /// <summary>
    /// Every test builds its own TempGame, which points XDG_DATA_HOME at a fresh folder, so a
    /// choice stored by Settings in one test never reaches the next.
    /// </summary>
    public class JobTests {
        [Fact]
        public void L1_FindGame_ShowsStoredFolderAsNotInstalled() {
            // A new TempGame holds only the game's exe and no loader or mod, so the folder counts
            // as a game that is not yet set up.
            using (var game = new TempGame()) {
                Settings.Store("game", game.Dir);
                string found = Installer.FindGame();
                Assert.Equal(game.Dir, found);
                Assert.Equal(InstallState.NotInstalled, Installer.State(found));
            }
        }

        [Fact]
        public void L2_ChooseFolder_RefusesFolderWithoutExeAndKeepsLastGoodChoice() {
            using (var first = new TempGame())
            using (var second = new TempGame()) {
                string empty = Path.Combine(second.Root, "empty");
                Directory.CreateDirectory(empty);
                // The refusal rests on IsGameDir alone: the empty folder is never stored, so the
                // last stored folder stays the one that holds the exe.
                Assert.False(Installer.IsGameDir(empty));
                Settings.Store("game", first.Dir);
                Settings.Store("game", second.Dir);
                // The second Store replaces the first, so FindGame returns the most recent stored
                // folder.
                Assert.Equal(second.Dir, Installer.FindGame());
            }
        }

        [Fact]
        public void L3_Install_SkipsPresentPackagesAndWritesTheEmbeddedMod() {
            using (var game = new TempGame()) {
                // With every package marker already present, Install has nothing to download and
                // logs each package as present.
                game.PutPackages();
                var lines = new List<string>();
                Installer.Install(game.Dir, lines.Add);
                // The expected log is one dep_present line per entry of Packages, in that order,
                // then mod_install, then done_install; the list comparison fails if Install
                // reports in any other order.
                var expected = Installer.Packages.Select(p => Texts.Format("dep_present", p.Name)).ToList();
                expected.Add(Texts.Get("mod_install"));
                expected.Add(Texts.Format("done_install", "1.0.0"));
                Assert.Equal(expected, lines);
                string dll = Path.Combine(game.Dir, "BepInEx", "plugins", Installer.ModFolder, Installer.ModDll);
                // The written plugin must match the embedded bytes exactly, which is also what
                // State later compares against.
                Assert.Equal(Installer.ModBytes(), File.ReadAllBytes(dll));
                Assert.Equal(InstallState.Installed, Installer.State(game.Dir));
            }
        }

        [Fact]
        public void L4_Uninstall_RemovesModAndOwnLoaderButKeepsProgress() {
            using (var game = new TempGame()) {
                game.PutPackages();
                Installer.Install(game.Dir, _ => { });
                var record = InstallFile.Load(game.Dir);
                // Marking the loader as the launcher's own, with its core dll listed as created,
                // lets Uninstall remove it when no other mod needs it.
                record.LoaderInstalled = true;
                record.Created.Add(Path.Combine("BepInEx", "core", "BepInEx.dll"));
                record.Save(game.Dir);
                string progress = game.Put("BepInEx/config/silkenpantheon/slot1.json");
                var lines = new List<string>();
                // The last argument is false, so progress under config/silkenpantheon must survive
                // (RuleTests shows true deleting it).
                Installer.Uninstall(game.Dir, true, false, lines.Add);
                Assert.Equal(new[] { Texts.Get("mod_removed"), Texts.Get("loader_removed") }, lines);
                Assert.Equal(InstallState.NotInstalled, Installer.State(game.Dir));
                // No other mods are left in plugins, so the loader's winhttp.dll goes and so does
                // the whole plugins folder.
                Assert.False(File.Exists(Path.Combine(game.Dir, "winhttp.dll")));
                Assert.False(Directory.Exists(Path.Combine(game.Dir, "BepInEx", "plugins")));
                Assert.True(File.Exists(progress));
            }
        }

        [Fact]
        public void L5_Duplicate_CopiesSlotIntoEmptySlot() {
            using (var game = new TempGame()) {
                string account = Path.Combine(game.Root, "saves", "76561190000000000");
                Directory.CreateDirectory(account);
                File.WriteAllText(Path.Combine(account, "user1.dat"), "slot one");
                // The account folder is listed because it holds a userN.dat save.
                Assert.Equal(new[] { account }, Installer.SaveFolders(Path.Combine(game.Root, "saves")));
                // Slot 2 is empty, so nothing is archived and the result is done_dup rather than
                // done_dup_kept.
                string result = Installer.Duplicate(account, 1, 2, game.Dir);
                Assert.Equal(Texts.Format("done_dup", 1, 2), result);
                Assert.Equal("slot one", File.ReadAllText(Path.Combine(account, "user2.dat")));
            }
        }
    }
}
