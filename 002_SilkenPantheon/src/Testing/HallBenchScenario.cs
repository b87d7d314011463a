/*
 * For each act floor of the hall, moves the right elevator there and places the heroine in front
 * of that floor's bench with 1 health. It then drives the bench's PlayMaker "Bench Control"
 * machine through sitting down and getting up by sending it events, and checks healing, the
 * atBench flag and regained input. The respawn scene, marker, type and map zone are joined into
 * one string before the loop and compared after each bench. The hall scene must also not appear
 * among the scenes where a bench was encountered. A failure on one floor moves on to the next
 * floor instead of ending the run.
 */
using System.Collections;
using System.Linq;
using SilkenPantheon.Core;
using SilkenPantheon.Hall;
using UnityEngine;

namespace SilkenPantheon.Testing;

/// <summary>Chaque banc du hall : Hornet s'assoit pour de bon, le soin tombe, Hornet se
/// relève, et rien du point de réapparition du joueur ne bouge.</summary>
internal static class HallBenchScenario
{
    internal static IEnumerator Run(AutoTest t)
    {
        yield return t.LoadSaveSlot(1);
        if (t.Failed)
        {
            yield break;
        }
        yield return t.GoToScene("Belltown", "right2");
        yield return HallScenario.EnterHall(t);
        if (t.Failed)
        {
            yield break;
        }
        t.WatchGameErrors(true);
        var hero = GameManager.instance.hero_ctrl;
        var pd = PlayerData.instance;
        var elevator = HallElevator.Instance;
        // Joining the four fields into one string lets a single comparison catch a change to any
        // of them.
        var respawnBefore = $"{pd.respawnScene}/{pd.respawnMarkerName}/{pd.respawnType}/{pd.mapZone}";
        foreach (var act in HallLayout.Acts)
        {
            var floor = HallLayout.FloorY(act);
            // The elevator is only moved when it is on another floor. The wait that follows has no
            // timeout.
            if (elevator.Act != act)
            {
                elevator.GoTo(act, false);
                while (elevator.Moving)
                {
                    yield return null;
                }
            }
            var bench = HallBuilder.Root.transform.Find($"Banc Acte {act}");
            if (bench == null)
            {
                t.Fail($"étage {act} : pas de banc");
                continue;
            }
            PlayMakerFSM fsm = null;
            // If several machines carry the name, the last one found is used.
            foreach (var candidate in bench.GetComponents<PlayMakerFSM>())
            {
                if (candidate.FsmName == "Bench Control")
                {
                    fsm = candidate;
                }
            }
            if (fsm == null)
            {
                t.Fail($"étage {act} : banc sans automate");
                continue;
            }
            // Devant le banc, d'abord.
            HallScenario.Put(hero, 36.8f, floor);
            // Starting at 1 health makes a full heal visible in the check against
            // CurrentMaxHealth.
            pd.health = 1;
            yield return new WaitForSecondsRealtime(1.2f);
            yield return t.Capture($"banc-{act}-devant");
            var waited = 0f;
            // Waits up to 4 seconds for Idle. The UP PRESSED event is sent even if Idle was never
            // reached.
            while (fsm.ActiveStateName != "Idle" && waited < 4f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            fsm.SendEvent("UP PRESSED");
            waited = 0f;
            while (fsm.ActiveStateName != "Resting" && waited < 10f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            if (fsm.ActiveStateName != "Resting")
            {
                t.Fail($"étage {act} : Hornet ne s'assoit pas (état {fsm.ActiveStateName})");
                continue;
            }
            yield return new WaitForSecondsRealtime(0.8f);
            yield return t.Capture($"banc-{act}-assise");
            // The heal and atBench checks record a failure but do not skip the floor, so the
            // heroine is still made to get up.
            if (pd.health != pd.CurrentMaxHealth)
            {
                t.Fail($"étage {act} : pas de soin au banc ({pd.health}/{pd.CurrentMaxHealth})");
            }
            if (!pd.atBench)
            {
                t.Fail($"étage {act} : atBench faux pendant le repos");
            }
            fsm.SendEvent("GET UP");
            waited = 0f;
            // Getting up is complete once atBench is false and the heroine accepts input again,
            // with a limit of 8 seconds.
            while ((pd.atBench || !hero.acceptingInput) && waited < 8f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            if (pd.atBench || !hero.acceptingInput)
            {
                t.Fail($"étage {act} : Hornet ne se relève pas (état {fsm.ActiveStateName})");
                continue;
            }
            // A short settle before the respawn fields are read again.
            yield return new WaitForSecondsRealtime(0.6f);
            var respawnAfter = $"{pd.respawnScene}/{pd.respawnMarkerName}/{pd.respawnType}/{pd.mapZone}";
            if (respawnAfter != respawnBefore
                || pd.scenesEncounteredBench.Contains("SilkenPantheon_Hall"))
            {
                t.Fail($"étage {act} : la réapparition a changé ({respawnBefore} → {respawnAfter})");
            }
            t.Step($"étage {act} : assise, soignée, relevée ; réapparition inchangée ({respawnAfter})");
        }
    }
}
