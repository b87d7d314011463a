/*
 * The two small enumerations the installer works with: what kind of package a download is, which
 * decides where its files go and how its presence is detected, and the state of the mod in a game
 * folder, which the main window shows.
 */
namespace SilkenPantheon.Launcher {
    /// <summary>
    /// Loader is BepInEx itself, Library goes into BepInEx\core, Patcher into BepInEx\patchers and
    /// Plugin into BepInEx\plugins.
    /// </summary>
    internal enum PackageKind { Loader, Library, Patcher, Plugin }

    /// <summary>
    /// NoGame: the folder doesn't hold the game. NotInstalled: the mod or the loader is missing.
    /// Installed: the mod matches the copy embedded in the launcher. Outdated: it differs.
    /// </summary>
    internal enum InstallState { NoGame, NotInstalled, Installed, Outdated }
}
