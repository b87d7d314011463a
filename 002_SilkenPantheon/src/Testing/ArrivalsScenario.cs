/*
 * From the hall, starts an Attuned fight for each boss of the registry, or only the one named by
 * --sp-only, and reports where Hornet arrived in the arena: PantheonFight.LastArrival and
 * LastArrivalGap, with her distance to the boss, which fails beyond 22 units. Each fight is then
 * left through a door, which the mod turns into a return to the hall, before the next one starts.
 */
using System.Collections;
using System.Linq;
using SilkenPantheon.Combat;
using SilkenPantheon.Core;
using SilkenPantheon.Data;
using SilkenPantheon.Hall;
using UnityEngine;

namespace SilkenPantheon.Testing;

/// <summary>L'arrivée dans chaque arène : Hornet doit se poser près du boss, puis quitter le
/// combat par une porte la ramène au hall.</summary>
internal static class ArrivalsScenario
{
    internal static IEnumerator Run(AutoTest t, string only)
    {
        yield return t.LoadSaveSlot(1);
        if (t.Failed) yield break;
        yield return t.GoToScene(HallRoute.BellhartScene, "right2", 60f);
        yield return HallScenario.EnterHall(t);
        if (t.Failed) yield break;

        var bosses = BossRegistry.All.Where(b => string.IsNullOrEmpty(only) || b.id == only).ToList();
        if (bosses.Count == 0) { t.Fail($"boss introuvable pour le test : {only}"); yield break; }
        var gm = GameManager.instance;
        foreach (var boss in bosses)
        {
            if (!PantheonFight.Start(boss, Tier.Attuned)) { t.Fail($"{boss.id} : le combat n'a pas démarré"); yield break; }
            var waited = 0f;
            for (; (gm.sceneName != boss.scene || gm.IsInSceneTransition || !gm.HasFinishedEnteringScene) && waited < 90f; waited += Time.unscaledDeltaTime) yield return null;
            yield return new WaitForSecondsRealtime(1f);

            // Only the horizontal distance counts, as in the fight scenario.
            var bossGo = ArenaLoader.Find(boss.BossScene, boss.boss);
            var hero = gm.hero_ctrl;
            var gap = bossGo != null ? Mathf.Abs(hero.transform.position.x - bossGo.transform.position.x) : -1f;
            var report = $"{boss.id} : arrivée « {PantheonFight.LastArrival ?? "aucune"} » (écart prévu {PantheonFight.LastArrivalGap:0.0}), {(bossGo != null ? $"à {gap:0.0} du boss" : "boss introuvable")} dans {gm.sceneName}";
            if (gm.sceneName != boss.scene || bossGo == null || gap > 22f) t.Fail(report);
            else t.Step(report);
            yield return t.Capture($"arrivee-{boss.id}");

            // Sortie par une porte : le mod ramène Hornet au hall et abandonne le combat.
            gm.BeginSceneTransition(new GameManager.SceneLoadInfo { SceneName = HallRoute.BellhartScene, EntryGateName = "right2", Visualization = GameManager.SceneLoadVisualizations.Default });
            for (waited = 0f; (PantheonFight.Active || !HallSession.InHall || gm.IsInSceneTransition || !gm.HasFinishedEnteringScene) && waited < 60f; waited += Time.unscaledDeltaTime) yield return null;
            if (PantheonFight.Active || !HallSession.InHall) { t.Fail($"{boss.id} : pas de retour au hall (moteur actif {PantheonFight.Active}, scène {gm.sceneName})"); yield break; }
            yield return new WaitForSecondsRealtime(1f);
        }
    }
}
