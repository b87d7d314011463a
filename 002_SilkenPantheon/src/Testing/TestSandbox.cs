/*
 * Redirects the game's saves to a folder given on the command line, and turns off achievement
 * calls, but only for automated test runs. Init must run before DesktopPlatform's Awake, or the
 * redirect postfix never sees it.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using SilkenPantheon.Core;
using UnityEngine;

namespace SilkenPantheon.Testing;

/// <summary>
/// Isole un test automatique des sauvegardes du joueur : tout passe par une
/// plateforme de bureau redirigée vers le dossier donné au lancement, et les
/// succès du jeu sont sans effet.
/// Inactif hors test : il faut les options de test sur la ligne de commande.
/// </summary>
internal static class TestSandbox
{
    internal static bool Active { get; private set; }
    internal static string SaveDir { get; private set; }

    internal static void Init(Harmony harmony)
    {
        var args = Environment.GetCommandLineArgs();
        // Without an argument starting "--sp-autotest=", nothing is set or patched and Active
        // stays false.
        if (!args.Any(a => a.StartsWith("--sp-autotest=", StringComparison.Ordinal))) return;
        // The value after "--sp-saves=" has its surrounding quotes trimmed.
        SaveDir = args.FirstOrDefault(a => a.StartsWith("--sp-saves=", StringComparison.Ordinal))
            ?.Substring("--sp-saves=".Length).Trim('"');
        // A test run with no save folder throws instead of running against the normal saves.
        if (string.IsNullOrEmpty(SaveDir))
            throw new InvalidOperationException("Test automatique lancé sans --sp-saves : arrêt par sécurité.");
        Directory.CreateDirectory(SaveDir);
        Active = true;
        harmony.CreateClassProcessor(typeof(SandboxPatches)).Patch();
        Log.Info("[test] sauvegardes redirigées vers " + SaveDir + ", succès désactivés.");
    }

    [HarmonyPatch]
    private static class SandboxPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(DesktopPlatform), "Awake")]
        private static void RedirectSaveDir(DesktopPlatform __instance)
        {
            // Traverse writes the platform's private fields, pointing the save path, shared data
            // and restore handler at SaveDir.
            var t = Traverse.Create(__instance);
            t.Field("saveDirPath").SetValue(SaveDir);
            t.Field("roamingSharedData").SetValue(new JsonSharedData(SaveDir, "shared.dat", true));
            t.Field("desktopSaveRestoreHandler").SetValue(new DesktopSaveRestoreHandler(SaveDir));
            Log.Info("[test] plateforme : sauvegardes dans " + SaveDir);
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips the original method, so nothing is awarded,
        /// updated or queued.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(AchievementHandler), "AwardAchievementToPlayer")]
        private static bool NoAward() => false;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(AchievementHandler), "UpdateAchievementProgress")]
        private static bool NoProgress() => false;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(AchievementHandler), "QueueAchievement")]
        private static bool NoQueue() => false;
    }
}
