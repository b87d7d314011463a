/*
 * Checks god mode over three fights against one boss: Immortal set before the fight, Invincible
 * set before the fight, and Immortal switched on only after the arena has loaded. The mod's
 * progress file is deleted and reloaded first, so any best tier other than Locked afterwards must
 * have come from these fights. A game snapshot taken in the hall and the bytes of the slot-one
 * save file must both be unchanged after the three fights. The player's god mode setting is put
 * back in a finally block, even when a fight fails.
 */
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using SilkenPantheon;
using SilkenPantheon.Combat;
using SilkenPantheon.Core;
using SilkenPantheon.Data;
using UnityEngine;

namespace SilkenPantheon.Testing;

/// <summary>Le mode dieu pendant un combat : santé gardée à un ou aucun dégât selon le
/// réglage, sans marquer le combat, sans écrire la moindre sauvegarde.
///
/// Le mode change aussi en plein combat ; à la fin du combat, l'invincibilité du jeu est
/// rendue.</summary>
internal static class GodModeScenario
{
    internal static IEnumerator Run(AutoTest t, string only)
    {
        // Une partie neuve et une marque neuve, pour tester un mode sans invincibilité de la partie.
        yield return t.LoadSaveSlot(1);
        if (t.Failed)
        {
            yield break;
        }
        var config = SilkenPantheonPlugin.Instance.Settings;
        var modeBefore = config.GodMode.Value;
        // Deleting and then reloading progress starts the test with no marks recorded, which is
        // what the Locked check in Fight relies on.
        var path = Progress.FileFor(Progress.Slot);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        Progress.Reload();
        var savePath = Path.Combine(TestSandbox.SaveDir, "user1.dat");
        // The save bytes are read before travelling to the hall, so a save written at any later
        // point, including during travel, makes the final comparison fail.
        var saveBefore = File.ReadAllBytes(savePath);

        yield return t.GoToScene("Belltown", "right2");
        yield return HallScenario.EnterHall(t);
        if (t.Failed)
        {
            yield break;
        }
        // When no boss id is given, the moss_mother entry is used.
        var boss = BossRegistry.All.FirstOrDefault(b => b.id == (string.IsNullOrEmpty(only) ? "moss_mother" : only));
        if (boss == null)
        {
            t.Fail($"boss introuvable : {only}");
            yield break;
        }
        t.WatchGameErrors(true);
        try
        {
            // This snapshot is taken in the hall before any fight and compared only after the
            // third fight, so a change made by any one of them is caught.
            var reference = GameSnapshot.Current();
            yield return Fight(t, boss, GodMode.Immortal, false);
            yield return Fight(t, boss, GodMode.Invincible, false);
            yield return Fight(t, boss, GodMode.Immortal, true);
            var diff = FightScenario.Diff(reference, GameSnapshot.Current());
            if (diff.Count > 0)
            {
                t.Fail("partie modifiée après les combats en mode dieu : "
                    + string.Join(", ", diff.Take(12)));
            }
            else
            {
                t.Step("partie identique après les combats en mode dieu");
            }
        }
        finally
        {
            config.GodMode.Value = modeBefore;
        }
        // The one-second wait gives any delayed save write time to land before the file is read
        // again.
        yield return new WaitForSecondsRealtime(1f);
        t.WatchGameErrors(false);
        var saveAfter = File.ReadAllBytes(savePath);
        var identical = saveBefore.SequenceEqual(saveAfter);
        t.Step($"save identique : {identical}");
        if (!identical)
        {
            t.Fail("la save a changé");
        }
    }

    /// <summary>Un combat sous un mode : deux coups encaissés, puis le boss marqué vaincu
    /// et l'issue vérifiée.</summary>
    private static IEnumerator Fight(AutoTest t, BossEntry boss, GodMode mode, bool switchDuringFight)
    {
        var config = SilkenPantheonPlugin.Instance.Settings;
        var gm = GameManager.instance;
        var hero = HeroController.instance;
        var pd = PlayerData.instance;
        var label = $"{mode}{(switchDuringFight ? " activé en plein combat" : string.Empty)}";
        // For the mid-fight switch, the fight begins with god mode Off, and the real mode is only
        // applied once the arena is running.
        config.GodMode.Value = switchDuringFight ? GodMode.Off : mode;
        // Recorded so the test can require the game's own invincibility flag to be back at this
        // value after the fight ends.
        var invincibilityBefore = CheatManager.Invincibility;
        FightOutcome? outcome = null;
        // The handler writes the outcome into this coroutine's local variable. It is removed in
        // the finally block so that a later fight's event never reaches an earlier fight.
        void OnFinished(BossEntry b, Tier ti, FightOutcome o) => outcome = o;
        PantheonFight.Finished += OnFinished;
        try
        {
            if (!PantheonFight.Start(boss, Tier.Radiant))
            {
                t.Fail($"{label} : le combat n'a pas démarré");
                yield break;
            }
            var waited = 0f;
            // Waits up to 90 real seconds until the boss scene is current, fully entered and has a
            // BossSceneController. Unscaled time keeps this timeout running even if the game's
            // time scale drops.
            while ((gm.sceneName != boss.scene || gm.IsInSceneTransition || !gm.HasFinishedEnteringScene
                || BossSceneController.Instance == null) && waited < 90f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            if (gm.sceneName != boss.scene)
            {
                t.Fail($"{label} : arène non atteinte ({gm.sceneName})");
                yield break;
            }
            yield return new WaitForSecondsRealtime(1.5f);

            if (switchDuringFight)
            {
                config.GodMode.Value = mode;
                // One frame lets the new mode take effect before damage is dealt.
                yield return null;
            }
            // Le boss porte un nom, pas un objet, et peut avoir été détruit en route.
            var attacker = ArenaLoader.Find(boss.BossScene, boss.boss) ?? hero.gameObject;
            var healthBefore = pd.health;
            var lowest = healthBefore;
            // Deals two hits of one damage each. After each hit, health is sampled every frame for
            // 2.5 real seconds, so the lowest value is caught even if health is restored
            // afterwards.
            for (var hit = 0; hit < 2; hit++)
            {
                hero.TakeDamage(attacker, GlobalEnums.CollisionSide.left, 1,
                    GlobalEnums.HazardType.SPIKES, GlobalEnums.DamagePropertyFlags.None, true);
                var observed = 0f;
                while (observed < 2.5f)
                {
                    lowest = Mathf.Min(lowest, pd.health);
                    yield return null;
                    observed += Time.unscaledDeltaTime;
                }
            }
            // A Defeat outcome counts as a death even if the death state is not set.
            var killed = hero.cState.dead || outcome == FightOutcome.Defeat;
            // Immortal passes only if health reached exactly 1 without dying. Invincible passes
            // only if health never dropped below its starting value.
            var ok = mode == GodMode.Immortal ? (!killed && lowest == 1) : (!killed && lowest == healthBefore);
            var detail = $"PV {healthBefore} → minimum {lowest}, morte {killed}, "
                + $"invincibilité du jeu {CheatManager.Invincibility}";
            if (!ok)
            {
                t.Fail($"{label} : {detail}");
            }
            else
            {
                t.Step($"{label} : {detail}");
            }
            yield return t.Capture(mode.ToString().ToLowerInvariant()
                + (switchDuringFight ? "-bascule" : string.Empty));
            // Setting the boss's flag is what ends the fight here, without the boss actually being
            // beaten.
            if (!string.IsNullOrEmpty(boss.flag))
            {
                pd.SetBool(boss.flag, true);
            }
            var waitedDone = 0f;
            // Waits up to 60 seconds for the Finished event, then up to 30 seconds for the return
            // to the hall.
            while (outcome == null && waitedDone < 60f)
            {
                waitedDone += Time.unscaledDeltaTime;
                yield return null;
            }
            waitedDone = 0f;
            while ((gm.IsInSceneTransition || !Hall.HallSession.InHall) && waitedDone < 30f)
            {
                waitedDone += Time.unscaledDeltaTime;
                yield return null;
            }
            // Victoire sans marque, de retour au hall, invincibilité du jeu rendue.
            var best = Progress.Best(boss.id);
            // Passing requires a Victory outcome, no stored best tier, the game's invincibility
            // restored to its earlier value, and the heroine back in the hall.
            if (outcome != FightOutcome.Victory || best != Tier.None
                || CheatManager.Invincibility != invincibilityBefore || !Hall.HallSession.InHall)
            {
                t.Fail($"{label} : issue {outcome?.ToString() ?? "aucune"}, marque {best}, "
                    + $"invincibilité rendue {CheatManager.Invincibility} (avant {invincibilityBefore}), "
                    + $"hall {Hall.HallSession.InHall}");
            }
            else
            {
                t.Step($"{label} : victoire sans marque, invincibilité du jeu rendue "
                    + $"({CheatManager.Invincibility})");
            }
            yield return new WaitForSecondsRealtime(1.5f);
        }
        finally
        {
            PantheonFight.Finished -= OnFinished;
        }
    }
}
