/*
 * Drives the game through coroutines that an AutoTest runner steps through, and checks its state
 * after each move with t.Fail or t.Step. Run loads slot 1, enters the hall by the altar, rides the
 * right elevator, uses a call button and asks for a save. It then leaves by the hall's door and
 * compares the player data, the save file's hash and the camera sort mode with values taken in
 * Belltown beforehand. RunQuit returns to the title menu from inside the hall and reloads, and
 * RunTour only places Hornet and captures images. Callers check t.Failed after each awaited step
 * so that a failed move ends the scenario early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using SilkenPantheon.Bellhart;
using SilkenPantheon.Hall;
using SilkenPantheon.UI;
using UnityEngine;

namespace SilkenPantheon.Testing;

/// <summary>
/// The hall's promises that only playing can check : entering and
/// leaving without touching the save, the elevator and its call button,
/// the floors, the camera's sort mode, and not changing anything about
/// the game being played.
/// </summary>
internal static class HallScenario
{
    // Save file 1 touched by loading it (the game stamps when and where
    // you play). Inside the hall the game must not move anything else.
    private static readonly HashSet<string> Volatile =
    [
        "playTime", "date", "hazardRespawnLocation", "hazardRespawnFacing",
        "LastSetFieldName", "FisherWalkerIdleTimeLeft"
    ];

    internal static IEnumerator Run(AutoTest t)
    {
        yield return t.LoadSaveSlot(1);
        if (t.Failed) yield break;

        // The hash is taken straight after loading the slot, so every later comparison is against
        // the file as it was on disk before any travel.
        string savePath = Path.Combine(TestSandbox.SaveDir, "user1.dat");
        string hashBefore = Hash(savePath);
        yield return t.GoToScene("Belltown", "right2", 60);
        if (t.Failed) yield break;
        // Wait until the game counts Hornet as being in Bellhart.
        float settle = 0f;
        // The wait is capped at 20 seconds of unscaled time, and if the area never becomes
        // BELLHART the scenario carries on rather than failing; the snapshot is only taken after a
        // further 6 seconds.
        while (PlayerData.instance.currentArea != "BELLHART" && settle < 20f)
        { settle += Time.unscaledDeltaTime; yield return null; }
        yield return new WaitForSecondsRealtime(6f);
        // The data and sort mode are recorded in Belltown, before entering, because recording them
        // after EnterHall would capture the hall's own values and hide anything it failed to
        // restore.
        var before = Snapshot();
        var sortBefore = GameCameras.instance.mainCamera.transparencySortMode;
        // This is turned on here and turned off with false once the return trip is done, so it
        // brackets the whole hall visit.
        t.WatchGameErrors(true);
        yield return EnterHall(t);
        if (t.Failed) yield break;
        var hero = GameManager.instance.hero_ctrl;
        yield return new WaitForSecondsRealtime(1.5f);
        yield return t.Capture("01-hall-entree");
        if (GameCameras.instance.mainCamera.transparencySortMode != TransparencySortMode.Orthographic)
            t.Fail("tri de la caméra non réglé dans le hall");
        t.Step($"dans le hall, Hornet en ({hero.transform.position.x:0.0}, {hero.transform.position.y:0.0}), "
             + $"save copiée : {(HallSession.LastBackup != null ? Path.GetFileName(HallSession.LastBackup) : "non")}");

        // Put leaves the feet 1.3 above the floor, so Hornet drops onto floor 1 at x 60.
        Put(hero, 60f, HallLayout.FloorY(1));
        yield return new WaitForSecondsRealtime(1.2f);
        yield return t.Capture("02-acte1");
        var rightLift = HallElevator.Instance;
        if (rightLift == null) { t.Fail("ascenseur absent"); yield break; }
        int shot = 3;
        // Each Ride starts from the floor the cabin is on, so the order 4, 2, 3, 1 visits every
        // floor and ends on floor 1. shot goes 3, 5, 7, 9, and each Ride names its captures shot,
        // shot b and shot+1, so the names run up to 10 without colliding.
        foreach (int act in new[] { 4, 2, 3, 1 }) { yield return Ride(t, rightLift, act, shot); shot += 2; if (t.Failed) yield break; }

        // The Acte III call button brings the cabin to its floor.
        var call = UnityEngine.Object.FindObjectsByType<CallButton>(FindObjectsSortMode.None).First(
            c => c.Act == 3 && c.Elevator == rightLift);
        // After the rides the cabin waits on floor 1, so the call from floor 3 (Hornet at x 140)
        // must actually move it. First throws if no Act 3 button belongs to this elevator.
        Put(hero, 140f, HallLayout.FloorY(3));
        yield return new WaitForSecondsRealtime(1f);
        call.Interact();
        yield return WaitStill(rightLift);
        // WaitStill gives up after 20 seconds, so a cabin still travelling then shows up here as
        // the wrong Act.
        if (rightLift.Act != 3) t.Fail($"borne d'appel : cabine à l'étage {rightLift.Act} au lieu de 3");
        else t.Step("borne d'appel : la cabine est venue à l'Acte III");

        // The hall does not write the save.
        int blocked = HallSession.BlockedSaves;
        // saved stays null if the callback has not run within the 1.5 second wait. The check needs
        // all three: the blocked counter up by exactly one, the callback reporting true, and an
        // unchanged file hash.
        bool? saved = null;
        GameManager.instance.SaveGame(state => saved = state);
        yield return new WaitForSecondsRealtime(1.5f);
        if (HallSession.BlockedSaves != blocked + 1 || saved != true || Hash(savePath) != hashBefore)
            t.Fail($"sauvegarde dans le hall non bloquée (bloquées : {HallSession.BlockedSaves - blocked}, réponse : {saved})");
        else t.Step("sauvegarde demandée dans le hall : bloquée, save inchangée");

        // With capture false no images are taken, and this brings the cabin and Hornet back to
        // floor 1, where the door is.
        yield return Ride(t, rightLift, 1, 20, false);

        // Back through the hall's door, to the altar in Belltown.
        var door = TransitionPoint.TransitionPoints.FirstOrDefault(p => p.name == "door_entry");
        if (door == null) { t.Fail("porte du hall introuvable"); yield break; }
        Put(hero, door.transform.position.x, HallLayout.FloorY(1));
        yield return new WaitForSecondsRealtime(1.2f);
        // A missing prompt is recorded but does not stop the exit; the door is still used.
        if (!InteractManager.IsPromptVisible) t.Fail("pas d'invite devant la porte du hall");
        yield return t.Capture("12-porte");
        door.Interact();
        yield return WaitScene("Belltown");
        yield return new WaitForSecondsRealtime(1.5f);
        var altar = BellhartAltar.Current;
        // Hornet counts as back at the altar when her x is within 2.5 units of it, e.g. altar at
        // 40 accepts 37.5 to 42.5.
        if (GameManager.instance.sceneName != "Belltown" || altar == null
            || Mathf.Abs(hero.transform.position.x - altar.transform.position.x) > 2.5f)
            t.Fail("sortie : Hornet n'est pas revenue devant l'autel");
        else t.Step("sortie : retour devant l'autel");
        if (HallSession.InHall) t.Fail("le hall se croit encore actif après la sortie");
        var sortAfter = GameCameras.instance.mainCamera.transparencySortMode;
        if (sortAfter != sortBefore) t.Fail($"tri de la caméra non rendu après la sortie ({sortBefore} → {sortAfter})");
        else t.Step($"tri de la caméra rendu à la sortie ({sortAfter})");
        yield return t.Capture("13-retour-autel");
        t.WatchGameErrors(false);

        var after = Snapshot();
        // A key is compared only when it is in both snapshots and not Volatile. Values are
        // compared as strings, so a change that keeps the same string form goes unseen.
        var changed = before.Keys
            .Where(k => !Volatile.Contains(k) && after.TryGetValue(k, out var v) && v != before[k])
            .ToList();
        if (changed.Count > 0)
            t.Fail("données de la partie modifiées : " + string.Join(", ", changed.Select(k => k + " (" + before[k] + " → " + after[k] + ")")));
        else t.Step($"données de la partie identiques après l'aller-retour ({before.Count} champs comparés)");
        // This final hash comparison covers the whole visit, including the save requested inside
        // the hall.
        if (Hash(savePath) != hashBefore) t.Fail("la save a changé");
        else t.Step("save identique (empreinte)");
    }

    /// <summary>
    /// Quitting to the menu from inside the hall and reloading the save
    /// file : the save must stay untouched, and the game must come back
    /// where it was saved.
    /// </summary>
    internal static IEnumerator RunQuit(AutoTest t)
    {
        yield return t.LoadSaveSlot(1);
        if (t.Failed) yield break;
        // The scene right after loading is where the reload at the end must come back to.
        string startScene = GameManager.instance.sceneName;
        string savePath = Path.Combine(TestSandbox.SaveDir, "user1.dat");
        string hashBefore = Hash(savePath);

        // There is no Failed check after GoToScene; EnterHall reports the failure if Belltown was
        // not reached.
        yield return t.GoToScene("Belltown", "right2", 60);
        yield return EnterHall(t);
        if (t.Failed) yield break;
        yield return new WaitForSecondsRealtime(1f);

        // The same route the pause menu takes ;
        // the bare button click only opens the confirmation dialog.
        var gm = GameManager.instance;
        // The menu return is started on the GameManager itself rather than yielded here, and the
        // loop below polls for its outcome.
        gm.StartCoroutine(gm.ReturnToMainMenu(true, null));
        float waited = 0f;
        // GameManager.instance is read again on every frame because it can be null while scenes
        // change. The menu counts as reached only when the scene is Menu_Title and no hero
        // controller remains, within 60 seconds.
        while ((GameManager.instance == null || GameManager.instance.sceneName != "Menu_Title"
                || GameManager.instance.hero_ctrl != null) && waited < 60f)
        { waited += Time.unscaledDeltaTime; yield return null; }
        if (waited >= 60f) { t.Fail("retour au menu non atteint"); yield break; }
        yield return t.WaitForMainMenu();
        yield return new WaitForSecondsRealtime(2f);

        // The hash is checked after the extra 2 second wait, so it also catches writes made during
        // the switch to the menu.
        if (Hash(savePath) != hashBefore) t.Fail("la save a changé en quittant depuis le hall");
        else t.Step("quitter depuis le hall : save inchangée");

        yield return t.LoadSaveSlot(1);
        if (t.Failed || GameManager.instance == null)
        { t.Fail("partie non rechargée après le retour au menu"); yield break; }
        string after = GameManager.instance.sceneName;
        if (after != startScene)
            t.Fail($"reprise dans {after} au lieu de {startScene} (dernier banc)");
        else t.Step($"reprise au dernier banc ({after})");
        yield return t.Capture("reprise");
    }

    /// <summary>
    /// Not a scenario : every floor of the hall with the camera and its
    /// decoration, for a look at the building as a whole.
    /// </summary>
    internal static IEnumerator RunTour(AutoTest t)
    {
        yield return t.LoadSaveSlot(1);
        if (t.Failed) yield break;
        yield return t.GoToScene("Belltown", "right2", 60);
        yield return EnterHall(t);
        if (t.Failed) yield break;
        t.WatchGameErrors(true);
        var hero = GameManager.instance.hero_ctrl;
        // Each act is visited at five fixed x positions, and the captures are named from the act
        // and the rounded x.
        foreach (int act in HallLayout.Acts)
            foreach (float x in new[] { 22f, 52f, 84f, 116f, 138f })
            {
                Put(hero, x, HallLayout.FloorY(act));
                yield return new WaitForSecondsRealtime(1.4f);
                yield return t.Capture($"acte{act}-x{x:0}");
            }
        // The light wells themselves : once at the cabin, once on a ledge.
        foreach (var side in HallLayout.Shafts)
        {
            Put(hero, side.CabinCenter, HallLayout.FloorY(1));
            yield return new WaitForSecondsRealtime(1.4f);
            yield return t.Capture($"puits-{side.Name}-acte1");
            // ElementAt(8) takes the ninth ledge and throws if a shaft has fewer.
            var ledge = HallLayout.Ledges(side).ElementAt(8);
            Put(hero, (ledge.Left + ledge.Right) / 2f, ledge.Top);
            yield return new WaitForSecondsRealtime(1.4f);
            yield return t.Capture($"puits-{side.Name}-corniche");
        }
        t.WatchGameErrors(false);
    }

    // --- Scenario moves ---

    internal static IEnumerator EnterHall(AutoTest t)
    {
        // Entry uses BellhartAltar.Door, while the exit check in Run uses BellhartAltar.Current.
        var altar = BellhartAltar.Door;
        if (altar == null) { t.Fail("autel absent"); yield break; }
        altar.Interact();
        yield return WaitScene("SilkenPantheon_Hall");
        // WaitScene returns after 60 seconds even when the hall never loads, so the scene name has
        // to be checked here.
        if (GameManager.instance.sceneName != "SilkenPantheon_Hall")
        { t.Fail("le hall n'a pas été atteint ; scène : " + GameManager.instance.sceneName); yield break; }
        // A hall not marked active is recorded without stopping, and the entry step is still
        // logged.
        if (!HallSession.InHall) t.Fail("le hall n'est pas marqué actif");
        t.Step("entrée dans le hall par l'autel");
    }

    /// <summary>
    /// Rides the given elevator to act. If the cabin is already there it returns at once with no
    /// step or capture. Hornet always starts at the right shaft's cabin centre on the cabin's
    /// current floor.
    /// </summary>
    private static IEnumerator Ride(AutoTest t, HallElevator elevator, int act, int shot, bool capture = true)
    {
        var hero = GameManager.instance.hero_ctrl;
        if (elevator.Act == act) yield break;
        Put(hero, HallLayout.Right.CabinCenter, HallLayout.FloorY(elevator.Act));
        yield return new WaitForSecondsRealtime(1f);
        elevator.Console.Interact();
        yield return new WaitForSecondsRealtime(0.5f);
        var menu = PantheonMenu.Current;
        if (menu == null) { t.Fail("le menu de l'ascenseur ne s'est pas ouvert"); yield break;}
        if (capture) yield return t.Capture($"{shot:00}-menu-vers-{act}");
        // The menu index is the act's position in HallLayout.Acts; an act missing from Acts gives
        // -1.
        menu.Choose(Array.IndexOf(HallLayout.Acts, act));
        yield return new WaitForSecondsRealtime(1.2f);
        if (capture) yield return t.Capture($"{shot:00}b-trajet-vers-{act}");
        yield return WaitStill(elevator);
        yield return new WaitForSecondsRealtime(0.8f);

        // heightAboveFloor is Hornet's centre above the target floor; Put leaves it at 1.3, e.g.
        // floor 10 gives y 11.3. A value from -0.5 to 3 counts as being on that floor.
        float heightAboveFloor = hero.transform.position.y - HallLayout.FloorY(act);
        if (elevator.Act != act || heightAboveFloor < -0.5f || heightAboveFloor > 3f)
        {
            t.Fail($"ascenseur vers {act} : cabine à {elevator.Act}, Hornet à y={hero.transform.position.y:0.0}");
            yield break;
        }
        // Standing in the corridor of the new floor, not stuck in the cabin.
        Put(hero, 136f, HallLayout.FloorY(act));
        yield return new WaitForSecondsRealtime(1.2f);
        if (Mathf.Abs(hero.transform.position.y - HallLayout.FloorY(act)) > 3f)
            t.Fail($"étage {act} : Hornet n'est pas sur le sol du couloir");
        else t.Step($"ascenseur : étage {act} atteint, Hornet dans le couloir");
        if (capture) yield return t.Capture($"{shot + 1:00}-etage-{act}");
    }

    private static IEnumerator WaitStill(HallElevator elevator)
    {
        float waited = 0f;
        // One frame passes before Moving is read, so a move ordered in the same frame has a chance
        // to set it.
        yield return null; 
        while (elevator.Moving && waited < 20f) { waited += Time.unscaledDeltaTime; yield return null; }
    }

    internal static IEnumerator WaitScene(string scene)
    {
        var gm = GameManager.instance;
        float waited = 0f;
        // This returns after 60 seconds without reporting anything, so callers must check the
        // scene themselves. The GameManager read at the start is the one polled throughout.
        while ((gm.sceneName != scene || gm.IsInSceneTransition || !gm.HasFinishedEnteringScene) && waited < 60f)
        { waited += Time.unscaledDeltaTime; yield return null; }
    }

    /// <summary>
    /// The feet are placed 1.3 above the floor and z is kept, e.g. x 60 on floor 5 gives (60, 6.3,
    /// z).
    /// </summary>
    internal static void Put(HeroController hero, float x, float floorY)
        => hero.transform.position = new Vector3(x, floorY + 1.3f, hero.transform.position.z);

    private static Dictionary<string, string> Snapshot()
    {
        var pd = PlayerData.instance;
        var snap = new Dictionary<string, string>();
        // Only public instance fields are read.
        foreach (var f in typeof(PlayerData).GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            var v = f.GetValue(pd);
            // The string case must come before IEnumerable, because a string is enumerable too and
            // would otherwise be joined character by character with |.
            snap[f.Name] = v switch
            {
                null => "null",
                string text => text,
                System.Collections.IEnumerable list => string.Join("|", list.Cast<object>().Select(o => o?.ToString() ?? "null")),
                _ => JsonOrString(v)
            };
        }
        return snap;
    }

    private static string JsonOrString(object v)
    {
        // ToJson yields {} for values without serializable fields, such as plain numbers, so their
        // ToString form is used instead.
        string json = JsonUtility.ToJson(v);
        return json == "{}" ? v.ToString() : json;
    }

    private static string Hash(string path)
    {
        using var sha = SHA256.Create();
        // SHA-256 of the whole file, as upper-case hex without dashes; File.ReadAllBytes throws if
        // the file is missing.
        return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
    }
}
