/*
 * A throw-away game folder for the tests: a temporary folder holding a file named like the game's
 * exe, with the launcher's stored choices redirected beside it (Mono reads XDG_DATA_HOME for the
 * local application data folder). Put writes a file under the game folder; PutPackages puts the
 * marker file of every package in place, so Install skips all downloads.
 */
using System;
using System.IO;
using SilkenPantheon.Launcher;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SilkenPantheon.Launcher.Tests {
    internal sealed class TempGame : IDisposable {
        public TempGame() {
            Root = Path.Combine(Path.GetTempPath(), "sp-launcher-tests-" + Guid.NewGuid().ToString("N"));
            Dir = Path.Combine(Root, "game");
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Put(Installer.GameExe);
        }

        /// <summary>Holds the game folder and anything a test puts beside it.</summary>
        public string Root { get; }
        public string Dir { get; }

        public string Put(string relative, string content = "x") {
            string path = Path.Combine(Dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public void PutPackages() {
            Put("winhttp.dll");
            Put("BepInEx/core/BepInEx.dll");
            Put("BepInEx/core/com.github.MonoDetour.dll");
            Put("BepInEx/patchers/MonoDetour-MonoDetour_BepInEx_5/0.com.github.MonoDetour.BepInEx.5.dll");
            Put("BepInEx/plugins/SFGrenade-WavLib/WavLib.dll");
            Put("BepInEx/plugins/silksong_modding-UnityHelper/UnityHelper.dll");
            Put("BepInEx/plugins/silksong_modding-ModMenu/Silksong.ModMenu.dll");
        }

        public void Dispose() { Directory.Delete(Root, true); }
    }
}
