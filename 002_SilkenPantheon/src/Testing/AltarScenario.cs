/*
 * Loads slot 1, goes to Belltown and checks that the altar stands in that scene with its door
 * leading to the hall's entry gate. It then enters the hall by that door, leaves by the hall's own
 * door and checks that Hornet is back in Belltown in front of the altar, with the hall no longer
 * marked active. Game errors are watched for the whole round trip.
 */
using System.Collections;
using System.Linq;
using SilkenPantheon.Bellhart;
using SilkenPantheon.Hall;
using UnityEngine;

namespace SilkenPantheon.Testing;

/// <summary>L'autel de Clochelle : posé dans la ville, sa porte mène au hall, et la porte du
/// hall ramène devant lui.</summary>
internal static class AltarScenario
{
    internal static IEnumerator Run(AutoTest t)
    {
        yield return t.LoadSaveSlot(1);
        if (t.Failed) yield break;
        yield return t.GoToScene(HallRoute.BellhartScene, "right2", 60f);
        if (t.Failed) yield break;
        t.WatchGameErrors(true);

        var altar = BellhartAltar.Current;
        var door = BellhartAltar.Door;
        // Both are set only when the build reached its end, and the door must lead to the hall's
        // entry gate.
        if (altar == null || door == null || altar.scene.name != HallRoute.BellhartScene
            || door.targetScene != HallRoute.HallScene || door.entryPoint != HallRoute.HallEntryGate)
        {
            t.Fail($"autel absent ou porte fausse (autel : {altar != null}, porte : {(door != null ? door.targetScene + ":" + door.entryPoint : "absente")})");
            yield break;
        }
        t.Step($"autel à ({altar.transform.position.x:0.0}, {altar.transform.position.y:0.0}), porte vers {door.targetScene}:{door.entryPoint}");
        yield return t.Capture("01-autel");

        yield return HallScenario.EnterHall(t);
        if (t.Failed) yield break;
        yield return new WaitForSecondsRealtime(1f);
        yield return t.Capture("02-hall");

        // Retour par la porte du hall, devant l'autel.
        var exit = TransitionPoint.TransitionPoints.FirstOrDefault(p => p.name == HallRoute.HallEntryGate);
        if (exit == null) { t.Fail("porte du hall introuvable"); yield break; }
        exit.Interact();
        yield return HallScenario.WaitScene(HallRoute.BellhartScene);
        yield return new WaitForSecondsRealtime(1f);
        var gm = GameManager.instance;
        var hero = gm.hero_ctrl;
        altar = BellhartAltar.Current;
        // Within 2.5 units of the altar, as HallScenario checks it.
        if (gm.sceneName != HallRoute.BellhartScene || altar == null || HallSession.InHall
            || Mathf.Abs(hero.transform.position.x - altar.transform.position.x) > 2.5f)
            t.Fail($"retour : scène {gm.sceneName}, hall actif {HallSession.InHall}, Hornet en x {hero.transform.position.x:0.0}");
        else t.Step("retour par la porte du hall, devant l'autel");
        yield return t.Capture("03-retour-autel");
        t.WatchGameErrors(false);
    }
}
