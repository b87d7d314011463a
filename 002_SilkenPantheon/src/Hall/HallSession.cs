/*
 * Stops the game from writing saves while the player is in the Hall or a Pantheon fight is
 * running, and keeps timestamped copies of the player's save file. Init subscribes to scene
 * changes and patches the three save entry points with prefixes that all go through Allow.
 * OnHallBuilt sets InHall, takes the bench snapshot and makes the copy. When the player leaves the
 * Hall, the snapshot is restored. InHall and PantheonFight.Active are the only state the prefixes
 * read.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using SilkenPantheon.Combat;
using SilkenPantheon.Core;
using SilkenPantheon.Testing;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SilkenPantheon.Hall;

/// <summary>
/// Keeps the Pantheon apart from the game's world: saving is forbidden in the Hall and
/// during a Pantheon fight, and the player's save file is copied aside when the Hall is built.
/// </summary>
public static class HallSession
{
    /// <summary>How many save copies are kept per save slot.</summary>
    const int BackupsKept = 10;

    /// <summary>Are we in the Hall right now?</summary>
    public static bool InHall { get; private set; }

    /// <summary>How many saves have we stopped since the launch of the game.</summary>
    public static int BlockedSaves { get; private set; }

    /// <summary>The last save-file copy that was made.</summary>
    public static string LastBackup { get; private set; }

    /// <summary>
    /// Follows the scene changes and registers the patches that stop every save inside the Hall
    /// or inside a fight.
    /// </summary>
    internal static void Init(Harmony harmony)
    {
        // Restore runs before InHall is updated, so it only fires on the change that actually
        // leaves the Hall, not on moves between two scenes outside it.
        SceneManager.activeSceneChanged += (_, next) =>
        {
            // Leaving the Hall puts the player's world back.
            if (InHall && next.name != "SilkenPantheon_Hall")
            {
                HallBench.Restore();
            }

            InHall = next.name == "SilkenPantheon_Hall";
        };

        // The explicit parameter list picks this exact overload of SaveGame. Harmony fills a
        // prefix's arguments by parameter name, so the Action<bool> parameter of each Block method
        // must keep the name used by the patched method.
        var saveGame = AccessTools.Method(typeof(GameManager), nameof(GameManager.SaveGame),
            [typeof(int), typeof(Action<bool>), typeof(bool), typeof(AutoSaveName)]);
        // A prefix that returns false makes Harmony skip the original method, which is how a save
        // is refused.
        harmony.Patch(saveGame, prefix: new HarmonyMethod(typeof(HallSession), nameof(BlockSave)));

        var restore = AccessTools.Method(typeof(GameManager), nameof(GameManager.CreateRestorePoint),
            [typeof(int), typeof(AutoSaveName), typeof(Action<bool>)]);
        harmony.Patch(restore, prefix: new HarmonyMethod(typeof(HallSession), nameof(BlockRestorePoint)));

        var data = AccessTools.Method(typeof(GameManager), nameof(GameManager.SaveGameData));
        harmony.Patch(data, prefix: new HarmonyMethod(typeof(HallSession), nameof(BlockSaveData)));
    }

    /// <summary>The hall has been built: remember the player's world and put a copy of the character aside.</summary>
    internal static void OnHallBuilt()
    {
        // InHall is set here as well as by the scene event, so saves are refused as soon as the
        // Hall exists. The snapshot is taken before the copy is made, and not retaken when the
        // Hall is rebuilt on the way back from a fight, whose respawn is the fight's own.
        InHall = true;
        if (!PantheonFight.Active) HallBench.Snapshot();
        Backup();
    }

    /// <summary>A normal save.</summary>
    static bool BlockSave(Action<bool> ogCallback) => Allow("SaveGame", ogCallback);

    /// <summary>A restore point.</summary>
    static bool BlockRestorePoint(Action<bool> callback) => Allow("CreateRestorePoint", callback);

    /// <summary>The write of the save data itself.</summary>
    static bool BlockSaveData(Action<bool> ogCallback) => Allow("SaveGameData", ogCallback);

    static bool Allow(string what, Action<bool> callback)
    {
        // Outside both the Hall and a fight, the original save runs untouched.
        if (!InHall && !PantheonFight.Active)
        {
            return true;
        }

        BlockedSaves++;
        Log.Info($"Sauvegarde bloquée {(InHall ? "dans le hall" : "pendant un combat du Panthéon")} ({what}).");
        // The callback was waiting for the answer: we give it one so that the game does not freeze.
        callback?.Invoke(true);
        // The callback already reported success, so the caller carries on as if the save happened,
        // while false skips the real write.
        return false;
    }

    /// <summary>Copies the player's save file aside, in the mod's config folder (or in the sandbox folder while a test is running).</summary>
    static void Backup()
    {
        try
        {
            int profile   = GameManager.instance.profileID;
            string source = SaveDirectory();
            // SaveDirectory is null on any platform other than desktop, and a profile of zero or
            // less has no file, so no copy is attempted.
            if (source == null || profile <= 0)
            {
                Log.Warn("Copie de la save : dossier ou emplacement inconnu, copie sautée.");
                return;
            }

            string file = Path.Combine(source, $"user{profile}.dat");
            if (!File.Exists(file))
            {
                Log.Warn($"Copie de la save : {file} introuvable.");
                return;
            }

            string folder = TestSandbox.Active
                ? Path.Combine(TestSandbox.SaveDir, "backups")
                : Path.Combine(Paths.ConfigPath, "silkenpantheon", "backups");
            Directory.CreateDirectory(folder);
            // The name has one-second resolution, so two copies within the same second replace
            // each other because of overwrite: true.
            string copy = Path.Combine(folder, $"user{profile}-{DateTime.Now:yyyyMMdd-HHmmss}.dat");
            File.Copy(file, copy, overwrite: true);
            LastBackup = copy;

            // The copies are ordered by the date in their name, so we keep the most recent ones.
            foreach (FileInfo old in new DirectoryInfo(folder).GetFiles($"user{profile}-*.dat")
                                                              .OrderByDescending(f => f.Name).Skip(BackupsKept))
            {
                // The pattern needs a dash right after the profile number, so profile 1 never
                // matches user10 copies. With 12 copies, the name sort drops the 2 oldest.
                old.Delete();
            }

            Log.Info($"Save copiée : {copy}");
        }
        catch (Exception ex)
        {
            // Any I/O failure is only logged, so building the Hall never fails because of the
            // copy.
            Log.Error($"Copie de la save : {ex.Message}");
        }
    }

    /// <summary>The folder where the game keeps the player's save files.</summary>
    static string SaveDirectory() =>
        Platform.Current is DesktopPlatform desktop
            ? Traverse.Create(desktop).Field("saveDirPath").GetValue<string>()
            : null;
}
