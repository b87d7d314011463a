/*
 * Drives an end-to-end unlock test as a coroutine. It loads save slot 1 and travels to Belltown.
 * It then records the save file bytes, a full game snapshot and counts of tools, crests and masks,
 * and runs the unlocker. Afterwards it checks that the returned backup matches the recorded bytes
 * and that abilities and counters reached their targets. It also checks that a snapshot diff
 * touches only the Allowed fields and ability flags. Every failure goes through t.Fail, and the
 * fatal ones end the coroutine with yield break.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using SilkenPantheon.Combat;
using SilkenPantheon.Core;
using UnityEngine;

#pragma warning disable CS0618

namespace SilkenPantheon.Testing;

/// <summary>Le déblocage : depuis une partie chargée, donne capacités, masques, soie, aiguille,
/// outils et crêtes, puis vérifie la copie de la save et que seuls les champs du périmètre changent.</summary>
internal static class UnlockScenario
{
    /// <summary>Les seuls champs que le déblocage a le droit de changer (PV, soie, outils,
    /// crêtes) ; tout changement hors liste est signalé.</summary>
    private static readonly string[] Allowed =
    [
        "playerData.maxHealthBase", "playerData.maxHealth", "playerData.health", "playerData.prevHealth",
        "playerData.silkMax", "playerData.silkSpoolParts", "playerData.silkRegenMax", "playerData.silk",
        "playerData.nailUpgrades", "playerData.ToolPouchUpgrades", "playerData.ToolKitUpgrades",
        "playerData.UnlockedExtraBlueSlot", "playerData.UnlockedExtraYellowSlot",
        "playerData.SeenToolGetPrompt", "playerData.SeenToolWeaponGetPrompt",
        "playerData.Tools", "playerData.ToolEquips", "playerData.ExtraToolEquips",
        "playerData.ToolPaneHasNew", "playerData.CurrentCrestID", "playerData.PreviousCrestID",
        "playerData.ToolLiquids",
    ];

    internal static IEnumerator Run(AutoTest t)
    {
        // La save choisie, puis Belltown.
        yield return t.LoadSaveSlot(1);
        // Later steps read PlayerData and the save file produced by this load, so a failed load
        // stops the test here.
        if (t.Failed) yield break;

        yield return t.GoToScene("Belltown", "right2", 60f);
        if (t.Failed) yield break;
        // Realtime waits keep counting when the game's time scale is zero, so a paused game does
        // not stall the test.
        yield return new WaitForSecondsRealtime(2f);
        if (!GameUnlocker.CanRun)
        {
            t.Fail("déblocage impossible en partie"); yield break;
        }

        // Game-error watching is switched on here and off only at the very end, so it spans the
        // unlock and every check after it.
        t.WatchGameErrors(true);
        var savePath = Path.Combine(TestSandbox.SaveDir, "user1.dat");
        // The save bytes are read before the unlocker runs; they are the reference the backup file
        // must match byte for byte.
        var saveBefore = File.ReadAllBytes(savePath);
        // This snapshot and the counts below are the baseline for the completeness checks and the
        // field diff further down.
        var before = GameSnapshot.Current();
        var pd = PlayerData.instance;
        var toolsBefore = ToolItemManager.GetUnlockedTools().Count();
        var crestsBefore = ToolItemManager.GetAllCrests().Count(c => c.IsUnlocked);
        var masksBefore = pd.maxHealthBase;

        yield return t.Capture("avant", null);

        // GameUnlocker.Run returns the backup file path; any exception fails the test and stops it
        // before any check runs.
        string backup;
        try { backup = GameUnlocker.Run(); }
        catch (Exception ex) { t.Fail($"déblocage : {ex.Message}"); t.WatchGameErrors(false); yield break; }

        yield return new WaitForSecondsRealtime(1.5f);
        yield return t.Capture("apres", null);

        // Relevé du HUD : transitions des FSM des masques et nombre de masques affichés.
        var slide = GameCameras.instance != null ? GameCameras.instance.hudCanvasSlideOut : null;
        if (slide != null)
        {
            // Collects each distinct transition event name from FSMs on objects whose name starts
            // with Health, capped at 80 entries, and only logs them.
            var maskTransitions = slide.GetComponentsInChildren<PlayMakerFSM>(true)
                .Where(m => m.gameObject.name.StartsWith("Health", StringComparison.Ordinal))
                .SelectMany(m => m.FsmStates.SelectMany(st => st.Transitions)
                                             .Select(tr => $"{m.gameObject.name}/{m.FsmName}:{tr.EventName}"))
                .Distinct().Take(80);
            Log.Info("[relevé] masques : " + string.Join(", ", maskTransitions));
            // Only active transforms are counted, and the trailing space in the prefix keeps an
            // object named just Health out; the count is reported beside max health, not checked.
            var maskIcons = slide.GetComponentsInChildren<Transform>(false)
                .Count(tr => tr.name.StartsWith("Health ", StringComparison.Ordinal));
            t.Step($"masques affichés : {maskIcons} (PV max {PlayerData.instance.maxHealth})");
        }

        // La copie : présente et identique à la save d'avant le déblocage.
        if (!File.Exists(backup) || !File.ReadAllBytes(backup).SequenceEqual(saveBefore))
            t.Fail($"copie de la save absente ou différente : {backup}");
        else
            t.Step($"copie de la save identique : {Path.GetFileName(backup)}");

        // Le périmètre : toutes les capacités données, les compteurs au maximum, de nouveaux outils et crêtes.
        var ungranted = GameUnlocker.Abilities.Where(a => !pd.GetBool(a)).ToList();
        var toolsAfter = ToolItemManager.GetUnlockedTools().Count();
        var crestsAfter = ToolItemManager.GetAllCrests().Count(c => c.IsUnlocked);
        var summary = $"masques {masksBefore} → {pd.maxHealthBase}, soie {pd.silkMax}, " +
                      $"cœurs {pd.silkRegenMax}, aiguille {pd.nailUpgrades}, " +
                      $"outils {toolsBefore} → {toolsAfter}, crêtes {crestsBefore} → {crestsAfter}, PV {pd.health}/{pd.CurrentMaxHealth}";
        // The targets are 10 base masks, 18 silk and nail upgrade 4, strictly more tools and
        // crests than before, and health equal to the current maximum; any miss fails with the
        // summary and the ungranted ability names.
        if (ungranted.Count > 0 || pd.maxHealthBase != 10 || pd.silkMax != 18 || pd.nailUpgrades != 4
            || toolsAfter <= toolsBefore || crestsAfter <= crestsBefore
            || pd.health != pd.CurrentMaxHealth)
            t.Fail("déblocage incomplet : " + summary + ", capacités manquantes : "
                   + string.Join(", ", ungranted));
        else
            t.Step("débloqué : " + summary);

        // A diff entry is excused when it begins with an allowed name followed by a space, a dot
        // or a bracket, so playerData.Tools covers playerData.Tools[...] and playerData.Tools.x
        // but not a longer name like playerData.ToolsX; ability flags are excused only when
        // followed by a space.
        var touched = FightScenario.Diff(before, GameSnapshot.Current())
            .Where(d => !Allowed.Any(a => d.StartsWith(a + " ", StringComparison.Ordinal)
                        || d.StartsWith(a + ".", StringComparison.Ordinal)
                        || d.StartsWith(a + "[", StringComparison.Ordinal)))
            .Where(d => !GameUnlocker.Abilities.Any(a =>
                        d.StartsWith("playerData." + a + " ", StringComparison.Ordinal)))
            .ToList();
        // At most 15 offending entries are listed, with the full count in parentheses.
        if (touched.Count > 0)
            t.Fail($"champs touchés hors périmètre ({touched.Count}) : {string.Join(", ", touched.Take(15))}");
        else
            t.Step("aucun autre champ de la partie touché (quêtes, cartes, acte, scènes)");

        // Second clic : une nouvelle copie, la première reste.
        try
        {
            if (GameUnlocker.Run() == backup)
                t.Fail("la seconde copie a écrasé la première");
        }
        catch (Exception ex) { t.Fail($"second déblocage : {ex.Message}"); }

        // The second unlock run just above compares only paths: a new path passes, and the first
        // backup file is not read again.
        yield return new WaitForSecondsRealtime(1f);
        t.WatchGameErrors(false);
    }
}
