/*
 * Moves Hornet through FakeInput, which holds a direction and presses and releases a button, and
 * measures where her collider ends up. For the left then the right elevator it calls the cabin to
 * each floor and walks into it, and drops her into the shaft with the cabin at floor 4. It then
 * jumps her up the ledges, hopping onto each landing level with a ledge, and pushes her into the
 * outer wall. Each side supplies Dir, whose sign points from the landing towards the shaft, along
 * with the landing, cabin centre, band limits and outer wall x. WalkTo and JumpOnto drive the
 * input, and Settle waits until she is still and grounded.
 */
using System;
using System.Collections;
using System.Linq;
using SilkenPantheon.Hall;
using SilkenPantheon.UI;
using UnityEngine;

namespace SilkenPantheon.Testing;

/// <summary>
/// Walking the hall with Hornet's own legs, for bounds : the landings,
/// the cabins, the ledges, the outer walls. Hornet is placed on a floor,
/// the input is held the way pressing it does, and her position is
/// measured.
/// </summary>
internal static class HallWalkScenario
{
    /// <summary>
    /// For each shaft : from the landing into the cabin on every floor,
    /// a fall down the shaft, the ledges one by one, and the outer wall.
    /// Hornet leans on the obstacles with her own weight, so what is
    /// checked is her position after a while, not a single coordinate.
    /// </summary>
    internal static IEnumerator Run(AutoTest t)
    {
        // Installed once before loading; every Move, Press, Release and Reset below acts through
        // it, and Reset at the end clears it.
        FakeInput.Install();
        yield return t.LoadSaveSlot(1);
        if (t.Failed) yield break;
        yield return t.GoToScene("Belltown", "right2", 60);
        yield return HallScenario.EnterHall(t);
        if (t.Failed) yield break;
        t.WatchGameErrors(true);
        var hero = GameManager.instance.hero_ctrl;

        foreach (var lift in new[] { HallElevator.LeftInstance, HallElevator.Instance })
        {
            var side = lift.Side;
            foreach (int act in HallLayout.Acts)
            {
                float floor = HallLayout.FloorY(act);
                // The cabin is called to the floor, then Hornet walks from
                // the landing into it.
                yield return Call(lift, act);
                // Hornet starts four units back from the landing edge, on the side away from the
                // shaft, e.g. Landing 100 and Dir +1 give x 96. She then walks at most 3 seconds
                // to the cabin centre.
                HallScenario.Put(hero, side.Landing - side.Dir * 4f, floor);
                yield return new WaitForSecondsRealtime(0.6f);
                yield return WalkTo(t, hero, side.CabinCenter, 3f,
                    $"{side.Name}, étage {act} : palier → cabine", floor);
                yield return t.Capture($"marche-{side.Name}-{act}-cabine");
            }

            // The cabin sent to the bottom, Hornet walks off the top floor
            // into the shaft : she must come to rest on the bottom floor or
            // on a ledge.
            yield return Call(lift, 4);
            // Three units before the landing on floor 1, with the cabin on floor 4, holding Dir
            // for half a second carries her off the edge into the empty shaft.
            HallScenario.Put(hero, side.Landing - side.Dir * 3f, HallLayout.FloorY(1));
            yield return new WaitForSecondsRealtime(0.6f);
            FakeInput.Move = side.Dir;
            yield return new WaitForSecondsRealtime(0.5f);
            FakeInput.Move = 0f;
            yield return Settle(hero);
            float feet = Feet(hero);
            // Where she comes to rest passes if her feet are within 0.3 of floor 4 or of any ledge
            // top.
            if (Mathf.Abs(feet - HallLayout.FloorY(4)) > 0.3f
                && !HallLayout.Ledges(side).Any(l => Mathf.Abs(feet - l.Top) < 0.3f))
                t.Fail($"{side.Name} : après la chute, Hornet n'est sur rien de connu "
                     + $"(pieds {feet:0.00}, x {hero.transform.position.x:0.00})");
            else t.Step($"{side.Name} : chute dans le puits, posée à {feet:0.00}");
            yield return t.Capture($"marche-{side.Name}-chute");

            // The ledges, one jump after the other, from the bottom band.
            // Where a ledge is level with a floor, the landing is jumped to
            // and back.
            HallScenario.Put(hero, side.Dir > 0 ? side.BandMin + 1.2f : side.BandMax - 1.2f, HallLayout.FloorY(4));
            yield return new WaitForSecondsRealtime(0.6f);
            // She starts 1.2 inside the bottom band on the side the shaft lies on, and climbs the
            // ledges in the order Ledges gives them; the first ledge missed captures an image and
            // ends the climb.
            int reached = 0;
            foreach (var ledge in HallLayout.Ledges(side))
            {
                yield return JumpOnto(hero, (ledge.Left + ledge.Right) / 2f, ledge.Top);
                if (Mathf.Abs(Feet(hero) - ledge.Top) > 0.2f)
                {
                    t.Fail($"{side.Name} : corniche {reached + 1} (dessus {ledge.Top:0.00}) manquée, "
                         + $"pieds à {Feet(hero):0.00}, x {hero.transform.position.x:0.00}");
                    yield return t.Capture($"marche-{side.Name}-corniche-manquee");
                    break;
                }
                reached++;
                // 0 means no floor is within 0.01 of this ledge's top.
                int act = HallLayout.Acts.FirstOrDefault(a => Mathf.Abs(HallLayout.FloorY(a) - ledge.Top) < 0.01f);
                if (act != 0)
                {
                    yield return t.Capture($"marche-{side.Name}-corniche-{act}");
                    float start = hero.transform.position.x;
                    yield return JumpOnto(hero, side.Landing - side.Dir * 2f, ledge.Top);
                    // Being on the landing means x is past Landing on the side away from the
                    // shaft, with the feet still level with the ledge top.
                    bool onLanding = side.Dir > 0
                        ? hero.transform.position.x < side.Landing
                        : hero.transform.position.x > side.Landing;
                    if (!onLanding || Mathf.Abs(Feet(hero) - ledge.Top) > 0.2f)
                    {
                        t.Fail($"{side.Name} : saut de la corniche au palier de l'étage {act} manqué "
                             + $"(x {hero.transform.position.x:0.00}, pieds {Feet(hero):0.00})");
                        break;
                    }
                    t.Step($"{side.Name} : étage {act} atteint par les corniches ({reached} corniches)");
                    // She jumps back to the x she left from, so the climb carries on from the same
                    // ledge.
                    yield return JumpOnto(hero, start, ledge.Top);
                    if (Mathf.Abs(Feet(hero) - ledge.Top) > 0.2f)
                    { t.Fail($"{side.Name} : retour du palier sur la corniche de l'étage {act} manqué"); break; }
                }
            }

            // From the bottom band straight into the outer wall, as far as
            // Hornet gets it.
            HallScenario.Put(hero, side.Dir > 0 ? side.BandMin + 1.2f : side.BandMax - 1.2f, HallLayout.FloorY(4));
            yield return new WaitForSecondsRealtime(0.6f);
            FakeInput.Move = side.Dir;
            yield return new WaitForSecondsRealtime(1.2f);
            FakeInput.Move = 0f;
            // The collider edge facing the wall; e.g. Dir -1, x 3.4 and half width 0.5 give 2.9,
            // and with Outer at 3 that is 0.1 past the wall, so it fails the 0.05 tolerance.
            float bodyEdge = hero.transform.position.x + side.Dir * HalfWidth(hero);
            if (side.Dir * (bodyEdge - side.Outer) > 0.05f)
                t.Fail($"{side.Name} : Hornet entre dans le mur extérieur (bord {bodyEdge:0.00}, mur {side.Outer})");
            else t.Step($"{side.Name} : mur extérieur tenu (bord {bodyEdge:0.00})");
            yield return t.Capture($"marche-{side.Name}-mur");
        }

        FakeInput.Reset();
        t.WatchGameErrors(false);
    }

    /// <summary>
    /// Half the collider's width in world units.
    /// </summary>
    private static float HalfWidth(HeroController hero)
        => hero.GetComponent<Collider2D>().bounds.extents.x;

    /// <summary>Sole of her feet, not the centre of her body.</summary>
    private static float Feet(HeroController hero)
        => hero.GetComponent<Collider2D>().bounds.min.y;

    private static IEnumerator Call(HallElevator elevator, int act)
    {
        // The 0.2 second wait lets Moving become true before the loop reads it. Unlike WaitStill,
        // this loop has no time limit.
        elevator.GoTo(act, false);
        yield return new WaitForSecondsRealtime(0.2f);
        while (elevator.Moving) yield return null;
        yield return new WaitForSecondsRealtime(0.3f);
    }

    /// <summary>Waiting for Hornet to be on the ground and not moving.</summary>
    private static IEnumerator Settle(HeroController hero)
    {
        var body = hero.GetComponent<Rigidbody2D>();
        float still = 0f;
        // Hornet must stay below 0.1 speed (squared below 0.01) and on the ground for 0.4 seconds
        // in a row; any frame that breaks this resets the count. It gives up after 8 seconds.
        for (float s = 0f; s < 8f && still < 0.4f; s += Time.unscaledDeltaTime)
        {
            still = body.linearVelocity.sqrMagnitude < 0.01f && hero.cState.onGround
                ? still + Time.unscaledDeltaTime : 0f;
            yield return null;
        }
    }

    private static IEnumerator WalkTo(AutoTest t, HeroController hero, float x, float maxSeconds,
                                      string label, float floor)
    {
        // The lowest foot height seen during the walk and after it decides whether she fell, e.g.
        // floor 10 fails below 9.7.
        float lowest = float.MaxValue;
        for (float s = 0f; s < maxSeconds; s += Time.unscaledDeltaTime)
        {
            float dx = x - hero.transform.position.x;
            // Within 0.3 of the target the input is dropped. Arrival is then judged with 0.6, to
            // leave room for the slide after release.
            if (Mathf.Abs(dx) < 0.3f) break;
            FakeInput.Move = Mathf.Sign(dx);
            lowest = Mathf.Min(lowest, Feet(hero));
            yield return null;
        }
        FakeInput.Move = 0f;
        yield return new WaitForSecondsRealtime(0.4f);
        lowest = Mathf.Min(lowest, Feet(hero));
        if (lowest < floor - 0.3f)
            t.Fail($"{label} : Hornet tombe (pieds à {lowest:0.00}, sol à {floor:0.00})");
        else if (Mathf.Abs(hero.transform.position.x - x) > 0.6f)
            t.Fail($"{label} : Hornet n'arrive pas (x {hero.transform.position.x:0.00} au lieu de {x:0.00})");
        else t.Step($"{label} : pieds au plus bas {lowest:0.00} (sol {floor:0.00})");
    }

    /// <summary>
    /// Jumps towards <paramref name="x"/>, onto a ledge whose top is
    /// <paramref name="top"/> ; towards a high ledge it only steers once
    /// the feet are above it.
    /// </summary>
    private static IEnumerator JumpOnto(HeroController hero, float x, float top)
    {
        float start = Feet(hero);
        FakeInput.Press();
        for (float s = 0f; s < 2.5f; s += Time.unscaledDeltaTime)
        {
            float dx = x - hero.transform.position.x;
            // A ledge counts as low when its top is less than 0.6 above where the feet started.
            // E.g. start 10 and top 13 is high, so she only steers once her feet pass 12.6.
            bool ledgeIsLow = top - start < 0.6f;
            // Towards a high ledge, rise straight until the feet clear its
            // top, then steer onto it.
            bool steer = ledgeIsLow || Feet(hero) > top - 0.4f;
            FakeInput.Move = Mathf.Abs(dx) < 0.2f || !steer ? 0f : Mathf.Sign(dx);
            // Button released before landing, the way a real press does.
            if (s > 0.6f) FakeInput.Release();
            // The 0.2 second guard stops the ground contact at takeoff from ending the jump at
            // once. The loop is capped at 2.5 seconds.
            if (s > 0.2f && hero.cState.onGround) break;
            yield return null;
        }
        FakeInput.Reset();
        yield return Settle(hero);
    }
}
