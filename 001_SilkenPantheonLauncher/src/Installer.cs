/*
 * Finds the game folder, installs or removes the mod loader, its helper packages and the mod
 * embedded in this assembly, and copies save slots. FindGame tries the stored choice first, then
 * registry install locations and Steam library folders. State compares the installed mod's SHA-256
 * with the embedded copy. Install and Uninstall both start with CheckWritable and share one record
 * through InstallFile: Install appends each file it newly creates and flags the loader, and
 * Uninstall reads that record back to decide what to delete. Duplicate works on the saves folder
 * and the per-slot config files, archiving anything it would overwrite.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SilkenPantheon.Launcher
{
    // ------------------------------------------------------------------
    //  Le programme d'installation fait TOUT à partir du dossier du jeu :
    //  il trouve le jeu, installe BepInEx et les mods, met à jour,
    //  duplique les sauvegardes et désinstalle.
    // ------------------------------------------------------------------
    internal static class Installer
    {
        internal const string GameExe = "Hollow Knight Silksong.exe";
        internal const string GameProcess = "Hollow Knight Silksong";
        internal const string SteamAppId = "1030300"; // Silksong
        internal const string ModFolder = "Jalvilia-SilkenPantheon";
        internal const string ModDll = "SilkenPantheon.dll";
        internal const string InstallRecord = "install.json";

        internal static string ModVersion
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        internal static bool IsGameDir(string dir)
        {
            // Null or empty returns false without touching the disk, so callers may pass a stored
            // setting straight through.
            return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, GameExe));
        }

        internal static bool GameRunning()
        {
            // GetProcessesByName takes the name without ".exe". Any running instance counts,
            // whatever folder it was started from.
            return Process.GetProcessesByName(GameProcess).Length > 0;
        }

        // ----------------------------------------------------------
        //  Recherche du jeu
        //
        //  Le choix mémorisé d'abord, puis Steam par le registre et
        //  ses bibliothèques.
        // ----------------------------------------------------------
        internal static string FindGame()
        {
            // Settings.Load returns null when nothing is stored or the file can't be read, and
            // IsGameDir rejects null, so a stale or missing choice falls through to the Steam
            // scan.
            string chosen = Settings.Load("game");
            if (IsGameDir(chosen)) return chosen;
            foreach (string dir in SteamCandidates())
            {
                if (IsGameDir(dir)) return dir;
            }
            // Null means no candidate held the executable, and callers must handle that.
            return null;
        }

        /// <summary>
        /// Yields candidates lazily, including duplicates and folders that don't exist. FindGame
        /// stops at the first one that passes IsGameDir, so the order sets priority: uninstall
        /// entries, then the library folders found under each Steam root.
        /// </summary>
        private static IEnumerable<string> SteamCandidates()
        {
            // 1. le chemin inscrit par l'installateur de Steam
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                string inst = null;
                // The value is captured inside the try and yielded after it, because C# forbids
                // yield return inside a try block that has a catch. A missing key gives null, and
                // any access error is swallowed so the scan continues.
                try
                {
                    using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)
                        .OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Steam App " + SteamAppId))
                    {
                        inst = key?.GetValue("InstallLocation") as string;
                    }
                }
                catch (Exception) { }
                if (inst != null) yield return inst;
            }

            // 2. les bibliothèques de Steam, celles qui vivent ailleurs
            var steams = new List<string>();
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam"))
                {
                    string sp = key?.GetValue("SteamPath") as string;
                    // Steam stores this path with forward slashes. Converting them lets the
                    // case-insensitive Distinct below match it against the default folders.
                    if (sp != null) steams.Add(sp.Replace('/', '\\'));
                }
            }
            catch (Exception) { }
            // The defaults are added even when the registry gave a path. Distinct then collapses
            // repeats, so "c:\program files (x86)\steam" and the default count as one root.
            steams.Add("C:\\Program Files (x86)\\Steam");
            steams.Add("C:\\Program Files\\Steam");

            var roots = new List<string>();
            foreach (string steam in steams.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                roots.Add(steam);
                string vdf = Path.Combine(steam, "steamapps\\libraryfolders.vdf");
                if (!File.Exists(vdf)) continue;
                string text;
                // An unreadable file only skips the extra libraries of that one Steam root.
                try { text = File.ReadAllText(vdf); }
                catch (IOException) { continue; }
                // Each quoted value after a "path" key is taken. The file doubles its backslashes,
                // so a value written as D:\\Lib becomes D:\Lib. A library equal to a root added
                // earlier is removed by the final Distinct.
                foreach (Match m in Regex.Matches(text, "\"path\"\\s+\"([^\"]+)\""))
                    roots.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
            }
            foreach (string root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
                yield return Path.Combine(root, "steamapps\\common\\Hollow Knight Silksong");
        }

        // ----------------------------------------------------------
        //  État de l'installation
        //
        //  L'empreinte du mod est comparée à celle de LA COPIE intégrée
        //  au lanceur : deux versions différentes peuvent porter le
        //  même numéro, le comparer serait faux.
        // ----------------------------------------------------------
        internal static InstallState State(string game)
        {
            // Checks run in order: no game, then mod or loader missing, then a content comparison.
            if (!IsGameDir(game)) return InstallState.NoGame;
            string dll = Path.Combine(game, "BepInEx", "plugins", ModFolder, ModDll);
            bool loader = File.Exists(Path.Combine(game, "BepInEx", "core", "BepInEx.dll"));
            if (!File.Exists(dll) || !loader) return InstallState.NotInstalled;
            // Both the installed DLL and the embedded copy are hashed in full on every call. Any
            // byte difference reports Outdated, whether the installed build is older or newer.
            return HashOf(File.ReadAllBytes(dll)) == HashOf(ModBytes()) ? InstallState.Installed : InstallState.Outdated;
        }

        // ----------------------------------------------------------
        //  Installation
        //
        //  Les dépendances sont téléchargées en direct, chacune avec son
        //  empreinte vérifiée. Ce qu'on a soi-même installé n'est
        //  supprimé que par la désinstallation COMPLÈTE, jamais par une
        //  simple mise à jour : on ne sait pas qui d'autre l'utilise.
        // ----------------------------------------------------------
        internal static readonly Package[] Packages = new[]
        {
            new Package("silksong_modding", "BepInExPack_Silksong", "1.0.3",
                "a343275c6953ff12233e059d6d406fbdb9faf795fa695f12d5e7ad5c70fb6da7", PackageKind.Loader),
            new Package("MonoDetour", "MonoDetour", "0.7.1900",
                "ed92bdc0cde933a59f058a287fd395c244929b94823a77022d80dd31bdddf7e5", PackageKind.Library),
            new Package("MonoDetour", "MonoDetour_BepInEx_5", "0.7.1900",
                "bd592feb56ee8ec81ef0b1afc8308739733aab2739ee83f162b6f94bd0d25fb0", PackageKind.Patcher),
            new Package("SFGrenade", "WavLib", "1.1.1",
                "88bb11f1e19df237ea1dcf784cb47a36012b133c43ad19dfdd3dacf72ac864ad", PackageKind.Plugin),
            new Package("silksong_modding", "UnityHelper", "1.2.0",
                "df873adff40853869eef0aa62040317063de6c07f5af6177ad3bdb945748b024", PackageKind.Plugin),
            new Package("silksong_modding", "ModMenu", "1.0.0",
                "23757e5cfe5363033ea90d72ca843411fd54a6c935482957dcb540915ea4511a", PackageKind.Plugin),
        };

        // Fichiers du paquet de BepInEx qu'on ne copie pas dans le dossier
        // du jeu.
        private static readonly string[] LoaderSkip = new[]
        {
            "libdoorstop.so", "libdoorstop.dylib", "run_bepinex.sh",
            "steam_appid.txt", "changelog.txt",
        };

        /// <summary>
        /// Throws InvalidOperationException when the game folder is missing, the game is running,
        /// the folder isn't writable, or a download or hash check fails.
        /// </summary>
        internal static void Install(string game, Action<string> report)
        {
            CheckWritable(game);
            // The existing record is loaded first, so a repeated install keeps earlier entries.
            // New paths are appended and made distinct before saving.
            var record = InstallFile.Load(game);

            // Zips are cached in the user's temp folder, so a rerun reuses any file whose hash
            // still matches.
            string cache = Path.Combine(Path.GetTempPath(), "SilkenPantheon-Setup");
            Directory.CreateDirectory(cache);
            // OR-ing keeps whatever protocols were already enabled for the process and adds TLS
            // 1.2 for the HTTPS downloads.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            foreach (var pkg in Packages)
            {
                // A package whose marker file already exists is skipped entirely, even if
                // something else installed it. It is then neither downloaded nor recorded.
                if (AlreadyThere(game, pkg))
                {
                    report(Texts.Format("dep_present", pkg.Name));
                    continue;
                }
                report(Texts.Format("dep_download", pkg.Name, pkg.Version));
                byte[] data = Download(pkg, cache);

                report(Texts.Format("dep_install", pkg.Name));
                using (var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
                {
                    foreach (var entry in zip.Entries)
                    {
                        // Directory entries end with a slash and have an empty Name. They are
                        // skipped because the folders are created on demand below.
                        if (entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.Name.Length == 0)
                            continue;
                        string target = TargetFor(game, pkg, entry.FullName);
                        // Null means the entry belongs to no known family and is left out.
                        if (target == null) continue;
                        // Une configuration déjà établie se respecte : on
                        // ne la réécrit pas.
                        if (File.Exists(target) && entry.FullName.EndsWith("BepInEx.cfg", StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Captured before writing, so only files this install created are
                        // recorded. Files that were overwritten already existed before the install
                        // and stay out of Created.
                        bool existed = File.Exists(target);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (var src = entry.Open())
                        using (var dst = File.Create(target))
                        {
                            src.CopyTo(dst);
                        }
                        // Stored relative to the game folder, so game\BepInEx\core\X.dll is
                        // recorded as BepInEx\core\X.dll.
                        if (!existed) record.Created.Add(Relative(game, target));
                    }
                    // Set only when the loader was actually extracted. A loader found already
                    // present leaves the flag as it was loaded from the record.
                    if (pkg.Kind == PackageKind.Loader) record.LoaderInstalled = true;
                }
            }

            report(Texts.Get("mod_install"));
            string modDir = Path.Combine(game, "BepInEx", "plugins", ModFolder);
            Directory.CreateDirectory(modDir);
            // The mod DLL is always rewritten from the embedded bytes, whatever State reported. It
            // is never added to Created, because Uninstall deletes its folder directly.
            File.WriteAllBytes(Path.Combine(modDir, ModDll), ModBytes());
            // Any symbol file left in the mod folder is removed, and a missing one is ignored.
            TryDelete(Path.Combine(modDir, "SilkenPantheon.pdb"));

            record.Version = ModVersion;
            record.Created = record.Created.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            record.Save(game);
            report(Texts.Format("done_install", ModVersion));
        }

        // ----------------------------------------------------------
        //  « Déjà là » = le fichier caractéristique du paquet est
        //  présent, cherché dans les sous-dossiers quand son dossier
        //  n'est pas prévisible.
        // ----------------------------------------------------------
        private static bool AlreadyThere(string game, Package pkg)
        {
            // Each kind has a marker file. The loader counts as present only when both its core
            // DLL and the winhttp.dll in the game root exist.
            string bepinex = Path.Combine(game, "BepInEx");
            switch (pkg.Kind)
            {
                case PackageKind.Loader:
                    return File.Exists(Path.Combine(bepinex, "core", "BepInEx.dll"))
                        && File.Exists(Path.Combine(game, "winhttp.dll"));
                case PackageKind.Library:
                    return File.Exists(Path.Combine(bepinex, "core", "com.github.MonoDetour.dll"));
                case PackageKind.Patcher:
                    // Patchers and plugins are searched recursively, because TargetFor puts them
                    // under a subfolder named after the package Id and other installs may use
                    // another subfolder.
                    string patchers = Path.Combine(bepinex, "patchers");
                    return Directory.Exists(patchers)
                        && Directory.EnumerateFiles(patchers, "0.com.github.MonoDetour.BepInEx.5.dll",
                               SearchOption.AllDirectories).Any();
                default:
                    string plugins = Path.Combine(bepinex, "plugins");
                    // Most plugin DLLs share the package name, but ModMenu's doesn't. A new plugin
                    // with a different file name needs the same special case, or it will be
                    // downloaded on every install.
                    string dll = pkg.Name == "ModMenu" ? "Silksong.ModMenu.dll" : pkg.Name + ".dll";
                    return Directory.Exists(plugins)
                        && Directory.EnumerateFiles(plugins, dll, SearchOption.AllDirectories).Any();
            }
        }

        // Où va chaque fichier d'un paquet ; null pour ne pas l'installer.
        // Passer par des familles explicites permet de ne prendre que ce
        // qui sert à quelque chose.
        private static string TargetFor(string game, Package pkg, string entry)
        {
            string file = Path.GetFileName(entry);

            // The loader zip nests its files under BepInExPack/, and that content belongs at the
            // game root: BepInExPack/BepInEx/core/BepInEx.dll lands at
            // game\BepInEx\core\BepInEx.dll.
            if (pkg.Kind == PackageKind.Loader)
            {
                if (!entry.StartsWith("BepInExPack/", StringComparison.Ordinal)) return null;
                if (LoaderSkip.Contains(file, StringComparer.OrdinalIgnoreCase)) return null;
                return Safe(game, entry.Substring("BepInExPack/".Length));
            }

            // Other packages use top-level core/, patchers/ and plugins/ folders. Core files go
            // straight into BepInEx\core. Patchers and plugins go under a package-Id subfolder, so
            // plugins/a.dll becomes BepInEx\plugins\<Id>\a.dll.
            if (entry.StartsWith("core/", StringComparison.Ordinal))
                return Safe(game, Path.Combine("BepInEx", "core", entry.Substring("core/".Length)));
            foreach (string sub in new[] { "patchers", "plugins" })
            {
                if (entry.StartsWith(sub + "/", StringComparison.Ordinal))
                    return Safe(game, Path.Combine("BepInEx", sub, pkg.Id, entry.Substring(sub.Length + 1)));
            }
            // Un plugin emballé à plat (à la racine du zip) : ses DLL et
            // son manifest vont dans son dossier.
            if (pkg.Kind == PackageKind.Plugin && !entry.Contains("/")
                && (file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || file == "manifest.json"))
                return Safe(game, Path.Combine("BepInEx", "plugins", pkg.Id, file));
            // Anything else, such as a root-level readme, is skipped.
            return null;
        }

        private static string Safe(string game, string relative)
        {
            // The trailing separator is forced so that a sibling folder like game2 can't pass the
            // prefix test for game.
            string root = Path.GetFullPath(game).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves "..", so an entry like ../x.dll ends outside the root and
            // throws. Uninstall also passes recorded paths through here, so a recorded path that
            // leaves the folder stops the uninstall.
            string target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', '\\')));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Chemin hors du dossier du jeu : " + relative);
            return target;
        }

        private static byte[] Download(Package pkg, string cache)
        {
            // The cache name is Id-Version.zip, so a version change in Packages never reuses an
            // old zip.
            string cached = Path.Combine(cache, pkg.Id + "-" + pkg.Version + ".zip");
            if (File.Exists(cached))
            {
                byte[] held = File.ReadAllBytes(cached);
                // A cached file with a wrong hash falls through to a fresh download, and the good
                // bytes then overwrite it.
                if (HashOf(held) == pkg.Sha256) return held;
            }
            byte[] data;
            try
            {
                using (var web = new WebClient())
                {
                    web.Headers[HttpRequestHeader.UserAgent] = "SilkenPantheon-Setup/" + ModVersion;
                    // WebClient reports network and HTTP errors as WebException. Here they are
                    // rewrapped as InvalidOperationException with a localized message.
                    data = web.DownloadData(pkg.Url);
                }
            }
            catch (WebException ex)
            {
                throw new InvalidOperationException(Texts.Format("err_download", pkg.Name, ex.Message), ex);
            }
            // Checked before caching, so a mismatched download is never stored. The comparison is
            // exact, so every hash in Packages must be lowercase hex to match HashOf.
            if (HashOf(data) != pkg.Sha256)
                throw new InvalidOperationException(Texts.Format("err_hash", pkg.Name));
            File.WriteAllBytes(cached, data);
            return data;
        }

        // ----------------------------------------------------------
        //  Désinstallation
        //
        //  Le dossier plugins/ est partagé avec d'autres mods. On
        //  supprime par dossier et on signale le reste en nommant
        //  chaque élément.
        // ----------------------------------------------------------
        internal static List<string> OtherMods(string game)
        {
            // Lists plugin folders and loose DLLs that no package and not this mod account for.
            // Uninstall keeps the loader whenever this list is non-empty.
            string plugins = Path.Combine(game, "BepInEx", "plugins");
            var found = new List<string>();
            if (!Directory.Exists(plugins)) return found;

            // Folders named after a package Id or the mod folder match the layout TargetFor
            // produces and are treated as ours.
            var known = new HashSet<string>(
                Packages.Select(p => p.Id)
                    .Append(ModFolder),
                StringComparer.OrdinalIgnoreCase);
            // Loose DLLs with these names at the plugins root are treated as ours and not
            // reported.
            var ourDlls = new HashSet<string>(
                new[] { "WavLib.dll", "UnityHelper.dll", "Silksong.ModMenu.dll", ModDll },
                StringComparer.OrdinalIgnoreCase);

            foreach (string dir in Directory.GetDirectories(plugins))
            {
                // A folder such as plugins\Foo with a DLL anywhere beneath it is reported as
                // "Foo".
                if (known.Contains(Path.GetFileName(dir))) continue;
                // Seul un dossier qui contient des DLL compte.
                if (Directory.EnumerateFiles(dir, "*.dll", SearchOption.AllDirectories).Any())
                    found.Add(Path.GetFileName(dir));
            }
            // Only the top level of plugins is scanned for loose DLLs.
            found.AddRange(Directory.GetFiles(plugins, "*.dll").Select(Path.GetFileName)
                .Where(f => !ourDlls.Contains(f)));
            return found;
        }

        private static void TryDeleteDir(string dir)
        {
            // Only IOException is ignored. UnauthorizedAccessException still propagates to the
            // caller.
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
            catch (IOException) { }
        }

        // Le loader n'est retiré que s'il a été installé par ce programme
        // ET que plus personne ne l'utilise.
        internal static bool LoaderOurs(string game)
        {
            // Reads the flag Install sets once it extracts the loader. A missing record gives
            // false.
            return InstallFile.Load(game).LoaderInstalled;
        }

        internal static void Uninstall(string game, bool removeLoader, bool removeProgress, Action<string> report)
        {
            // Has the same preconditions as Install: the game is present, not running, and its
            // folder is writable.
            CheckWritable(game);
            var record = InstallFile.Load(game);
            string bepinex = Path.Combine(game, "BepInEx");
            // L'avancement vit dans un dossier séparé, épargné sauf si on
            // demande à le retirer.
            string progress = Path.Combine(bepinex, "config", "silkenpantheon");

            // The mod folder and its config go first, regardless of removeLoader, so the mod is
            // gone even when the loader stays.
            TryDeleteDir(Path.Combine(bepinex, "plugins", ModFolder));
            TryDelete(Path.Combine(bepinex, "config", "io.github.jalvilia.silkenpantheon.cfg"));
            if (removeProgress) TryDeleteDir(progress);
            report(Texts.Get("mod_removed"));

            // The loader is removed only when all three hold: the caller asked, the record says
            // this program installed it, and OtherMods finds nothing.
            if (removeLoader && record.LoaderInstalled && OtherMods(game).Count == 0)
            {
                // 1) Les fichiers inscrits à l'installation, puis ceux qui
                //    font démarrer BepInEx avec le jeu.
                foreach (string rel in record.Created) TryDelete(Safe(game, rel));
                // These are deleted whether or not they appear in Created, because files that
                // existed before the install were never recorded.
                TryDelete(Path.Combine(game, "winhttp.dll"));
                TryDelete(Path.Combine(game, "doorstop_config.ini"));
                TryDelete(Path.Combine(game, ".doorstop_version"));
                // 2) Le reste de BepInEx/.
                if (Directory.Exists(bepinex))
                {
                    // Each subfolder is removed whole, except config while the progress folder
                    // exists. In that case its files and other subfolders go and the progress
                    // folder stays. This also deletes the install record kept in config.
                    foreach (string sub in Directory.GetDirectories(bepinex))
                    {
                        // Dans config/, seul le dossier de l'avancement est
                        // gardé.
                        if (string.Equals(Path.GetFileName(sub), "config", StringComparison.OrdinalIgnoreCase)
                            && Directory.Exists(progress))
                        {
                            foreach (string f in Directory.GetFiles(sub)) TryDelete(f);
                            foreach (string dir in Directory.GetDirectories(sub)
                                .Where(d => !string.Equals(d, progress, StringComparison.OrdinalIgnoreCase)))
                                TryDeleteDir(dir);
                        }
                        else
                            TryDeleteDir(sub);
                    }
                    // Loose files in BepInEx go too. The folder itself is removed only when empty,
                    // which is not the case when progress was kept.
                    foreach (string f in Directory.GetFiles(bepinex)) TryDelete(f);
                    if (!Directory.EnumerateFileSystemEntries(bepinex).Any()) TryDeleteDir(bepinex);
                }
                report(Texts.Get("loader_removed"));
            }
        }

        // ------------------------------------------------------------------
        //  Sauvegardes et duplication
        //
        //  Vivent dans LocalLow (%USERPROFILE%\AppData\LocalLow\Team Cherry)
        //  et non sous Program Files : aucun besoin de privilèges pour
        //  dupliquer son personnage.
        // ------------------------------------------------------------------
        internal static string SavesRoot
        {
            get
            {
                // Built from the user profile because SpecialFolder has no LocalLow entry. The
                // last segment reuses the game's process name.
                string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return Path.Combine(user, "AppData", "LocalLow", "Team Cherry",
                    GameProcess);
            }
        }

        internal static List<string> SaveFolders(string root)
        {
            // A missing root gives an empty list. A subfolder counts as a save folder when it
            // holds a user*.dat or a shared.dat. The list is sorted by newest write first, so
            // index 0 is the most recently written.
            if (!Directory.Exists(root)) return new List<string>();
            return Directory.GetDirectories(root)
                .Where(d => Directory.EnumerateFiles(d, "user*.dat").Any()
                         || File.Exists(Path.Combine(d, "shared.dat")))
                .OrderByDescending(d => Directory.GetLastWriteTime(d))
                .ToList();
        }

        /// <summary>
        /// Describes one numbered save file. Its properties read the disk on each access, so Exists
        /// and Modified always reflect the current state.
        /// </summary>
        internal sealed class SaveSlot
        {
            public SaveSlot(string folder, int slot) { Folder = folder; Slot = slot; }
            public string Folder { get; }
            public int Slot { get; }
            public string File { get { return Path.Combine(Folder, "user" + Slot + ".dat"); } }
            /// <summary>
            /// Fully qualified because the File property hides System.IO.File inside this class.
            /// </summary>
            public bool Exists { get { return System.IO.File.Exists(File); } }
            /// <summary>
            /// For a missing file, GetLastWriteTime returns a 1601 date instead of throwing, so
            /// check Exists first.
            /// </summary>
            public DateTime Modified { get { return System.IO.File.GetLastWriteTime(File); } }
        }

        internal static List<SaveSlot> Slots(string folder)
        {
            // Always returns slots 1 to 4, whether or not their files exist, matching the range
            // check in Duplicate.
            return Enumerable.Range(1, 4).Select(i => new SaveSlot(folder, i)).ToList();
        }

        // Duplique un emplacement vers un autre du même compte.
        // L'autre fichier est sauvegardé de son côté (archivé sous un autre
        // nom) : une erreur se rattrape en renommant, sans jamais perdre ce
        // que le joueur avait commencé dans l'emplacement visé. Jeu fermé :
        // le jeu réécrit ses fichiers dès qu'il tourne.
        //
        // Les réglages du mod sont recopiés eux aussi, sans quoi le
        // duplicata retrouverait les réglages par défaut.
        internal static string Duplicate(string folder, int from, int to, string game)
        {
            // Slots are 1-based and capped at four. Equal source and target is rejected.
            if (from == to || from < 1 || from > 4 || to < 1 || to > 4)
                throw new ArgumentException(Texts.Get("err_slots"));
            if (GameRunning())
                throw new InvalidOperationException(Texts.Get("err_running"));

            var source = new SaveSlot(folder, from);
            var target = new SaveSlot(folder, to);
            if (!source.Exists)
                throw new InvalidOperationException(Texts.Format("err_empty_slot", from));

            // Invariant culture keeps the stamp ASCII, in the form of eight digits, a dash and six
            // digits.
            string dated = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string archived = null;
            if (target.Exists)
            {
                archived = target.File + ".avant-copie-" + dated;
                // Copy without overwrite throws if an archive with the same one-second stamp
                // already exists. The target is then left unchanged.
                File.Copy(target.File, archived);
            }
            // Overwrite is needed because the target may exist, and its old content has already
            // been archived.
            File.Copy(source.File, target.File, overwrite: true);

            // Les réglages du mod vivent dans un fichier par emplacement.
            if (IsGameDir(game))
            {
                // The per-slot mod settings are handled only when the game folder is valid. A
                // missing game skips this step without error.
                string configDir = Path.Combine(game, "BepInEx", "config", "silkenpantheon");
                string srcCfg = Path.Combine(configDir, "slot" + from + ".json");
                string dstCfg = Path.Combine(configDir, "slot" + to + ".json");
                if (File.Exists(dstCfg))
                {
                    // Unlike the save archive, this copy replaces any archive with the same stamp.
                    // Deleting afterwards means that when the source slot has no settings, the
                    // target ends with none too.
                    File.Copy(dstCfg, dstCfg + ".avant-copie-" + dated, overwrite: true);
                    File.Delete(dstCfg);
                }
                if (File.Exists(srcCfg)) File.Copy(srcCfg, dstCfg);
            }

            // When an archive was made, its file name is included in the message.
            return archived == null
                ? Texts.Format("done_dup", from, to)
                : Texts.Format("done_dup_kept", from, to, Path.GetFileName(archived));
        }

        // ----------------------------------------------------------
        //  Fichiers partagés
        // ----------------------------------------------------------

        // Le mod n'est pas un fichier externe : il est intégré à
        // l'assemblage du lanceur comme ressource.
        internal static byte[] ModBytes()
        {
            // The resource is looked up by the bare DLL name. A missing resource throws instead of
            // yielding null. Both State and Install call this, and each call copies the whole
            // resource again.
            var own = Assembly.GetExecutingAssembly();
            using (var src = own.GetManifestResourceStream(ModDll)
                ?? throw new InvalidOperationException("Mod absent du lanceur."))
            using (var dst = new MemoryStream())
            {
                src.CopyTo(dst);
                return dst.ToArray();
            }
        }

        private static string HashOf(byte[] data)
        {
            // BitConverter gives "AB-CD", which becomes "abcd": 64 lowercase hex characters for
            // SHA-256, the format Packages must use.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        private static void CheckWritable(string game)
        {
            // Order matters: the folder and running-game checks run before anything is written.
            if (!IsGameDir(game)) throw new InvalidOperationException(Texts.Get("err_nogame"));
            if (GameRunning()) throw new InvalidOperationException(Texts.Get("err_running"));
            string probe = Path.Combine(game, ".silkenpantheon-write-test");
            // Writing and deleting a probe file is the direct test of permission.
            // UnauthorizedAccessException becomes a localized error, while other IO errors
            // propagate unchanged.
            try { File.WriteAllText(probe, "ok"); File.Delete(probe); }
            catch (UnauthorizedAccessException) { throw new InvalidOperationException(Texts.Get("err_access")); }
        }

        private static string Relative(string game, string full)
        {
            // Strips the game root plus one separator. Requires full to start with that root, as
            // paths produced by Safe do.
            return full.Substring(Path.GetFullPath(game).TrimEnd('\\').Length + 1);
        }

        private static void TryDelete(string file)
        {
            // Missing files are skipped, and a locked file, which raises IOException, is left in
            // place without error.
            try { if (File.Exists(file)) File.Delete(file); }
            catch (IOException) { }
        }
    }

    // Ce qu'on a installé, pour savoir le défaire.
    internal sealed class InstallFile
    {
        /// <summary>
        /// Paths relative to the game folder of files Install created. A full uninstall deletes
        /// only these from the record.
        /// </summary>
        public List<string> Created { get; set; } = new List<string>();
        public bool LoaderInstalled { get; set; }
        public string Version { get; set; } = "";

        private static string PathFor(string game)
        {
            // Kept under BepInEx\config, so a full uninstall also clears the record along with the
            // rest of config.
            return Path.Combine(game, "BepInEx", "config", "silkenpantheon-setup.txt");
        }

        /// <summary>
        /// A missing file gives an empty record with LoaderInstalled false. Lines are matched by
        /// prefix, unknown lines such as the # header are ignored, and a repeated version= line
        /// keeps the last value.
        /// </summary>
        internal static InstallFile Load(string game)
        {
            var data = new InstallFile();
            string path = PathFor(game);
            if (!File.Exists(path)) return data;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                // 8 and 5 are the lengths of "version=" and "file=".
                if (line.StartsWith("version=", StringComparison.Ordinal)) data.Version = line.Substring(8);
                else if (line == "loader=1") data.LoaderInstalled = true;
                else if (line.StartsWith("file=", StringComparison.Ordinal)) data.Created.Add(line.Substring(5));
            }
            return data;
        }

        /// <summary>
        /// Rewrites the whole file each time. It is written as UTF-8 without a byte-order mark.
        /// </summary>
        internal void Save(string game)
        {
            string path = PathFor(game);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string> { "# Silken Pantheon : fichiers installés par le lanceur (pour la désinstallation).",
                                           "version=" + Version };
            if (LoaderInstalled) lines.Add("loader=1");
            lines.AddRange(Created.Select(c => "file=" + c));
            File.WriteAllLines(path, lines, new UTF8Encoding(false));
        }
    }

    // Réglages mémorisés du lanceur lui-même.
    // Un fichier dans le profil local de l'utilisateur, pas sous game/ :
    // ce dossier est souvent protégé en écriture et les choix ne
    // concernent que l'outil.
    internal static class Settings
    {
        /// <summary>
        /// Named File, which hides System.IO.File, hence the fully qualified calls below.
        /// </summary>
        private static string File
        {
            get
            {
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(dir, "SilkenPantheon", "setup.txt");
            }
        }

        /// <summary>
        /// Returns the text after "key=", with the last matching line winning. Because the "=" is
        /// part of the test, key "game" doesn't match a "gamepath=" line. Returns null when the key
        /// is absent or the read fails.
        /// </summary>
        internal static string Load(string key)
        {
            try
            {
                if (!System.IO.File.Exists(File)) return null;
                return System.IO.File.ReadAllLines(File, Encoding.UTF8)
                    .Where(l => l.StartsWith(key + "=", StringComparison.Ordinal))
                    .Select(l => l.Substring(key.Length + 1)).LastOrDefault();
            }
            catch (IOException) { return null; }
        }

        internal static void Store(string key, string value)
        {
            // Removes earlier lines for the key and appends the new one, so each key keeps one
            // line. IO failures are ignored, which only means the choice isn't remembered.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File));
                var lines = System.IO.File.Exists(File)
                    ? System.IO.File.ReadAllLines(File, Encoding.UTF8)
                        .Where(l => !l.StartsWith(key + "=", StringComparison.Ordinal)).ToList()
                    : new List<string>();
                lines.Add(key + "=" + value);
                System.IO.File.WriteAllLines(File, lines, new UTF8Encoding(false));
            }
            catch (IOException) { }
        }
    }
}
