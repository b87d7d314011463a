/*
 * Exercises the boss statue hall from a fresh progress file for save slot 1, and checks that the
 * save file's bytes are unchanged when the run ends. Run forces the unlock-all setting off and
 * restores it. Body then walks a fixed order: check which statues are unlocked, open and cancel
 * the tier menu, open the boss card, launch a stubbed fight, record tiers, corrupt the progress
 * file, turn on unlock-all and compare the save. Later steps reuse the statue picked early on, so
 * an early yield break skips everything after it.
 */
using System.Collections;
using System.IO;
using System.Linq;
using SilkenPantheon.Core;
using SilkenPantheon.Data;
using SilkenPantheon.Hall;
using SilkenPantheon.UI;
using UnityEngine;

namespace SilkenPantheon.Testing;

/// <summary>
/// La salle des statues, vue par elle-même : les statues débloquées par la
/// partie, l'approche, l'invite, le menu des paliers et la fiche du boss, le
/// choix d'un palier, les marques tenues après rechargement, un fichier de
/// progression abîmé, le réglage « tout débloquer », et la save laissée intacte.
/// </summary>
internal static class StatueScenario
{
    internal static IEnumerator Run(AutoTest t)
    {
        // The setting is captured before anything changes so the finally block can put back the
        // user's own value.
        var config = SilkenPantheonPlugin.Instance.Settings;
        var unlockAllBefore = config.UnlockAllStatues.Value;
        config.UnlockAllStatues.Value = false;
        // The finally runs when the iterator finishes or is disposed, so the setting also comes
        // back when Body ends early through yield break.
        try
        {
            yield return Body(t, config);
        }
        finally
        {
            config.UnlockAllStatues.Value = unlockAllBefore;
        }
    }

    /// <summary>
    /// A heap object shared between the iterator and the FightLauncher lambda, which writes the
    /// launched boss and tier into it.
    /// </summary>
    private sealed class RunState
    {
        public string launched;
        public HallStatue first;
    }

    private static IEnumerator Body(AutoTest t, PantheonConfig config)
    {
        var state = new RunState();
        // Slot 1 : ses boss tués donnent les statues.
        yield return t.LoadSaveSlot(1);
        if (t.Failed) yield break;
        // Deleting this slot's progress file and then reloading makes every tier mark start empty.
        var progressFile = Progress.FileFor(Progress.Slot);
        if (File.Exists(progressFile)) File.Delete(progressFile); // partie neuve pour ce slot
        Progress.Reload();
        var savePath = Path.Combine(TestSandbox.SaveDir, "user1.dat");
        // A byte snapshot of the save, compared with the file at the very end.
        var saveBefore = File.ReadAllBytes(savePath);

        yield return t.GoToScene("Belltown", "right2", 60f);
        yield return HallScenario.EnterHall(t);
        if (t.Failed) yield break;
        t.WatchGameErrors(true);
        yield return new WaitForSecondsRealtime(1.0f);

        // Toute la vitrine : une statue par boss.
        var statues = UnityEngine.Object.FindObjectsByType<HallStatue>(FindObjectsSortMode.None).ToList();
        // This fails on a count mismatch or on two statues sharing a boss id.
        if (statues.Count != BossRegistry.All.Count ||
            statues.Select(x => x.Boss.id).Distinct().Count() != statues.Count)
            t.Fail($"{statues.Count} statues pour {BossRegistry.All.Count} boss");
        var badShown = 0;
        foreach (var statue in statues)
        {
            var shown = StatueUnlocks.IsDefeatedInSave(statue.Boss);
            // A statue must be unlocked and carry a shrine prompt exactly when its boss is
            // defeated in the save, and never one without the other.
            if (statue.Unlocked != shown || (statue.Shrine != null) != shown)
            {
                badShown++;
                t.Fail($"statue {statue.Boss.id} : débloquée={statue.Unlocked}, invite={statue.Shrine != null}, attendu {shown}");
            }
        }
        // Sorted by act and then by x, so unlocked[0] is the leftmost unlocked statue of the
        // lowest act.
        var unlocked = statues.Where(st => st.Unlocked).OrderBy(st => st.Boss.act).ThenBy(st => st.transform.position.x).ToList();
        t.Step($"{statues.Count} statues, {unlocked.Count} débloquées par la partie, {badShown} écart(s)");
        t.Step("débloquées : " + string.Join(", ", unlocked.Select(st => st.Boss.id)));
        if (unlocked.Count == 0) { t.Fail("aucune statue débloquée par la save de test"); yield break; }

        var hero = GameManager.instance.hero_ctrl;
        state.first = unlocked[0];
        var floorY = HallLayout.FloorY(state.first.Boss.act);
        // The hero is first placed 7 units to the right of the statue and then 1.6 units away,
        // with a capture at each spot.
        HallScenario.Put(hero, state.first.transform.position.x + 7f, floorY);
        yield return new WaitForSecondsRealtime(1.6f);
        yield return t.Capture("01-couloir");
        HallScenario.Put(hero, state.first.transform.position.x + 1.6f, floorY);
        yield return new WaitForSecondsRealtime(1.6f);
        yield return t.Capture("02-statue-proche");

        // L'invite ouvre le menu des paliers ; l'annulation le referme.
        state.first.Shrine.Interact();
        yield return new WaitForSecondsRealtime(0.6f);
        var menu = PantheonMenu.Current;
        // The later steps need the menu, so a missing or non-four-option menu stops the scenario.
        if (menu == null || menu.Options.Count != 4) { t.Fail("menu des paliers absent ou incomplet"); yield break; }
        t.Step("menu : " + string.Join(" | ", menu.Options.Select(o => o.Label + " (" + o.Note + ")")) + ", curseur " + menu.Index);
        menu.Move(1);
        yield return new WaitForSecondsRealtime(0.4f);
        yield return t.Capture("03-menu-paliers");
        // An index of -1 is handled as cancel, and the menu must close.
        menu.Choose(-1); // Échap : le menu se referme.
        yield return new WaitForSecondsRealtime(0.6f);
        if (PantheonMenu.Current != null) t.Fail("le menu ne se ferme pas à l'annulation");

        // La fiche du boss : image et PV.
        state.first.Shrine.Interact();
        yield return new WaitForSecondsRealtime(0.6f);
        // Option 3 is expected to open the boss card.
        PantheonMenu.Current?.Choose(3);
        yield return new WaitForSecondsRealtime(0.8f);
        var card = BossCard.Current;
        if (card == null) t.Fail("la fiche du boss ne s'ouvre pas");
        else
        {
            t.Step($"fiche de {state.first.Boss.id} : image {(card.Portrait ? card.Portrait.name : "absente")}, {string.Join(" | ", card.Rows.Skip(1).Select(r => string.Join(" ", r)))}");
            // The first row is skipped, and each of the three remaining rows must have a second
            // cell that is not the unknown-value text.
            if (card.Portrait == null || card.Rows.Count != 4 ||
                card.Rows.Skip(1).Any(r => r[1] == Texts.Get("CARD_UNKNOWN")))
                t.Fail("fiche incomplète (image ou PV manquants)");
            yield return t.Capture("03b-fiche-boss");
            card.Close();
            yield return new WaitForSecondsRealtime(0.8f); // décharge, puis retour au menu
            // Closing the card must leave no card open and bring back the four-option menu.
            if (BossCard.Current != null || PantheonMenu.Current == null || PantheonMenu.Current.Options.Count != 4)
                t.Fail("la fiche ne ramène pas au menu des paliers");
            PantheonMenu.Current?.Choose(-1);
            yield return new WaitForSecondsRealtime(0.6f);
        }

        // Les PV de base : chaque boss doit en avoir.
        var unknown = BossRegistry.All.Where(b => BossCard.BaseHp(b) <= 0).Select(b => b.id).ToList();
        t.Step(unknown.Count == 0 ? $"PV connus pour les {BossRegistry.All.Count} boss" : "PV inconnus : " + string.Join(", ", unknown));

        var realLauncher = HallStatue.FightLauncher;
        state.launched = null;
        // The stub records "id tier" and calls done at once, so choosing a tier runs no real
        // fight.
        HallStatue.FightLauncher = (b, tier, done) =>
        {
            state.launched = $"{b.id} {tier}";
            done();
        };
        state.first.Shrine.Interact();
        yield return new WaitForSecondsRealtime(0.6f);
        PantheonMenu.Current?.Choose(1);
        yield return new WaitForSecondsRealtime(0.6f);
        HallStatue.FightLauncher = realLauncher;
        t.Step($"palier choisi ({state.launched}), invite rendue : {PantheonMenu.Current == null}");
        if (state.launched == null) t.Fail("le choix du palier ne lance pas le combat");

        // The test expects a higher tier to return true and a lower tier recorded afterwards to
        // return false.
        var recordedSilver = Progress.Record(state.first.Boss.id, Tier.Ascended);
        var recordedBronze = Progress.Record(state.first.Boss.id, Tier.Attuned);
        // After one frame, the statue is found again by boss id instead of reusing the old
        // reference.
        yield return null;
        state.first = UnityEngine.Object.FindObjectsByType<HallStatue>(FindObjectsSortMode.None).First(x => x.Boss.id == state.first.Boss.id);
        // A mark counts as lit when its tint's red part is above 0.5, and Ascended must light
        // exactly two.
        var lit = state.first.MarkTints.Count(c => c.r > 0.5f);
        t.Step($"marque argent : montée={recordedSilver}, bronze ensuite ignoré={!recordedBronze}, marques allumées={lit}");
        if (!recordedSilver || recordedBronze || lit != 2) t.Fail("marques incohérentes");
        // The file must contain the boss id mapped to 2.
        if (!File.Exists(progressFile) || !File.ReadAllText(progressFile).Contains($"\"{state.first.Boss.id}\": 2"))
            t.Fail("fichier de progression absent ou faux : " + progressFile);
        else
            t.Step("fichier " + Path.GetFileName(progressFile) + " : " + File.ReadAllText(progressFile).Replace("\r", "").Replace("\n", " "));
        // Reloading from disk proves the mark was saved and is not held only in memory.
        Progress.Reload();
        t.Step("relu après rechargement : " + Progress.Best(state.first.Boss.id));
        if (Progress.Best(state.first.Boss.id) != Tier.Ascended) t.Fail("marque perdue au rechargement");
        // With fewer than three unlocked statues the indices clamp; with one, both calls hit
        // unlocked[0], so Radiant and then Attuned go to the same boss.
        Progress.Record(unlocked[Mathf.Min(1, unlocked.Count - 1)].Boss.id, Tier.Radiant);
        Progress.Record(unlocked[Mathf.Min(2, unlocked.Count - 1)].Boss.id, Tier.Attuned);
        yield return new WaitForSecondsRealtime(0.8f);
        yield return t.Capture("04-plaque-marques");
        // The showcase capture needs statues 1 and 2, and puts the hero midway between their feet,
        // 0.1 above.
        if (unlocked.Count >= 3)
        {
            var secondFoot = unlocked[1].Foot;
            var thirdFoot = unlocked[2].Foot;
            hero.transform.position = new Vector3((secondFoot.x + thirdFoot.x) / 2f, secondFoot.y + 0.1f, hero.transform.position.z);
            // Sans le HUD, pour la vitrine.
            var hud = GameCameras.instance.hudCamera;
            hud.enabled = false;
            yield return new WaitForSecondsRealtime(1.5f);
            yield return t.Capture("04b-vitrine");
            hud.enabled = true;
        }

        // Fichier de progression abîmé : marque oubliée, fichier gardé en .bad.
        File.WriteAllText(progressFile, "{ pas du json");
        Progress.Reload();
        t.Step("fichier abîmé : marque lue " + Progress.Best(state.first.Boss.id) + ", copie .bad " + File.Exists(progressFile + ".bad"));
        if (Progress.Best(state.first.Boss.id) != Tier.None || !File.Exists(progressFile + ".bad")) t.Fail("fichier abîmé mal géré");

        // Le réglage dev « tout débloquer » : le carnet du joueur n'est pas touché.
        config.UnlockAllStatues.Value = true;
        yield return null;
        var all = UnityEngine.Object.FindObjectsByType<HallStatue>(FindObjectsSortMode.None).ToList();
        var opened = all.Count(st => st.Unlocked && st.Shrine != null);
        t.Step($"tout débloquer : {opened}/{all.Count} statues ouvertes");
        if (opened != all.Count) t.Fail("réglage « tout débloquer » incomplet");

        foreach (var act in HallLayout.Acts)
        {
            // For each act, the hero stands at x = 52 on that act's floor.
            HallScenario.Put(hero, 52f, HallLayout.FloorY(act));
            yield return new WaitForSecondsRealtime(1.4f);
            yield return t.Capture("05-tout-acte" + act);
        }
        config.UnlockAllStatues.Value = false;
        yield return null;
        t.WatchGameErrors(false);
        // Byte-for-byte equality shows that nothing in the run wrote to the save.
        var unchanged = File.ReadAllBytes(savePath).SequenceEqual(saveBefore);
        t.Step("save identique : " + unchanged);
        if (!unchanged) t.Fail("la save a changé");
    }
}
