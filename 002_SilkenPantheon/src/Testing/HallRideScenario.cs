/*
 * Rides the left hall elevator and then the right one, four trips each. Before each trip the
 * heroine is placed in the shaft at the current floor's height. While the cabin moves, the test
 * tracks how far her height drifts from the cabin compared with the boarding offset, confirms the
 * cabin really moved, and takes up to two captures. At the end it checks that the cabin and
 * heroine reached the target floor and that input is back. Each trip starts from the act the
 * previous trip ended on, because the starting floor is read from elevator.Act.
 */
using System.Collections;
using SilkenPantheon.Core;
using SilkenPantheon.Hall;
using UnityEngine;

namespace SilkenPantheon.Testing;

/// <summary>Les deux ascenseurs du hall : monter et descendre d'un étage à l'autre. À
/// chaque trajet, Hornet et la cabine ne se séparent pas et arrivent ensemble.</summary>
internal static class HallRideScenario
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
        foreach (var elevator in new[] { HallElevator.LeftInstance, HallElevator.Instance })
        {
            var shaftX = elevator.Side.CabinCenter;
            // Quatre trajets d'un étage à l'autre, dans les deux sens.
            foreach (var target in new[] { 4, 2, 3, 1 })
            {
                var from = elevator.Act;
                HallScenario.Put(hero, shaftX, HallLayout.FloorY(from));
                yield return new WaitForSecondsRealtime(0.8f);
                var cabin = elevator.Cabin;
                // Seul le décalage pendant le trajet compte : le point d'embarquement est pris
                // à l'arrêt.
                var offset = hero.transform.position.y - cabin.position.y;
                var start = Time.unscaledTime;
                var worst = 0f;
                var photo = 0;
                elevator.GoTo(target, true);
                // One frame is yielded after GoTo so the trip is under way before the first cabin
                // height is recorded.
                yield return null;
                var lastY = cabin.position.y;
                var moved = false;
                while (elevator.Moving)
                {
                    var gap = Mathf.Abs(hero.transform.position.y - cabin.position.y - offset);
                    worst = Mathf.Max(worst, gap);
                    // Any frame-to-frame change above 0.001 counts as movement.
                    moved |= Mathf.Abs(cabin.position.y - lastY) > 0.001f;
                    var elapsed = Time.unscaledTime - start;
                    // Deux captures pendant le trajet.
                    if (photo < 2 && elapsed > 0.9f + photo * 1.1f)
                    {
                        yield return t.Capture($"trajet-{elevator.Side.Name}-{from}-{target}-{++photo}");
                    }
                    yield return null;
                }
                yield return new WaitForSecondsRealtime(0.6f);
                // Removing the boarding offset turns the heroine's height into the level she
                // stands on, which can be compared with the floor height directly.
                var landedY = hero.transform.position.y - offset;
                var floorY = HallLayout.FloorY(target);
                if (!moved)
                {
                    t.Fail($"{from} → {target} : la cabine n'a pas bougé");
                }
                if (worst > 0.3f)
                {
                    t.Fail($"{from} → {target} : Hornet décolle de la cabine pendant le trajet "
                        + $"({worst:0.00})");
                }
                // The cabin must stop within 0.01 of the floor, while the heroine gets 0.30 of
                // tolerance.
                if (Mathf.Abs(cabin.position.y - floorY) > 0.01f
                    || Mathf.Abs(landedY - floorY) > 0.30f || !hero.acceptingInput)
                {
                    t.Fail($"{from} → {target} : arrivée incorrecte (cabine {cabin.position.y:0.00}, "
                        + $"Hornet {landedY:0.00}, sol {floorY}, contrôle {hero.acceptingInput})");
                }
                yield return t.Capture($"arrivee-{elevator.Side.Name}-{target}");
                // The log calls a trip to a higher act number a descent and a trip to a lower
                // number an ascent.
                t.Step($"{elevator.Side.Name} {from} → {target} ({(target > from ? "descente" : "montée")}) :"
                    + $" cabine et Hornet arrivés ensemble, écart max {worst:0.00}");
            }
        }
    }
}
