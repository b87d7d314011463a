using System.Collections;
using System.Linq;
using System.Collections.Generic;
using SilkenPantheon.UI;
using UnityEngine;

namespace SilkenPantheon.Testing;

/// <summary>
/// Les emblèmes des étages : les marques de l'Acte I sont posées, puis on vérifie
/// la couleur des emblèmes des deux premiers étages et l'emblème affiché dans le
/// menu de l'ascenseur.
/// </summary>
internal static class EmblemScenario
{
    internal static IEnumerator Run(AutoTest t)
    {
        yield return t.LoadSaveSlot(1);
        if (t.Failed) yield break;

        // On repart d'un document de progression vierge.
        string progressFile = Core.Progress.FileFor(Core.Progress.Slot);
        // Deleting the file and reloading starts from no marks, so only the marks recorded below
        // decide the emblem tiers.
        if (System.IO.File.Exists(progressFile)) System.IO.File.Delete(progressFile);
        Core.Progress.Reload();

        // Tous les boss de l'Acte I en Ascended, le premier en Radiant : l'emblème est argent.
        var act1 = Data.BossRegistry.ForAct(1).ToList();
        foreach (var boss in act1)
            Core.Progress.Record(boss.id, Core.Tier.Ascended);
        Core.Progress.Record(act1[0].id, Core.Tier.Radiant);
        t.Step($"marques posées : {act1.Count} boss de l'Acte I en Ascended, {act1[0].id} en Radiant ; "
            + $"emblème calculé {Core.Progress.FloorTier(1)}");

        yield return t.GoToScene("Belltown", "right2");
        yield return HallScenario.EnterHall(t);
        if (t.Failed) yield break;
        t.WatchGameErrors(true);
        yield return new WaitForSecondsRealtime(1f);
        // Floor 1 must show the Ascended mark colour, and floor 2, with no marks, must stay unlit.
        Check(t, 1, Hall.HallStatue.MarkColor(Core.Tier.Ascended));
        Check(t, 2, null);

        HallScenario.Put(HeroController.instance, 139f, Hall.HallLayout.FloorY(1));
        yield return new WaitForSecondsRealtime(1.6f);
        yield return t.Capture("emblème-acte1");

        // Le menu de l'ascenseur porte l'emblème de chaque étage.
        var elevator = Hall.HallElevator.Instance;
        if (elevator != null)
        {
            // Given an empty callback; the menu is closed below through Choose(-1), without a
            // choice.
            elevator.OpenFloorMenu(() => { });
            yield return new WaitForSecondsRealtime(0.6f);
            PantheonMenu? menu = Object.FindObjectsByType<PantheonMenu>(FindObjectsSortMode.None)
                .FirstOrDefault();
            string items = menu == null ? "menu absent" : string.Join(" | ", menu.Options.Select(o => o.Label + " (" + o.Note + ")"));
            if (menu == null || !items.Contains(Core.Texts.Get("EMBLEM_SILVER")))
                t.Fail("menu de l'ascenseur sans l'emblème : " + items);
            else t.Step("menu de l'ascenseur : " + items);
            yield return t.Capture("emblème-menu");
            menu?.Choose(-1);                          // fermeture sans choix
            yield return new WaitForSecondsRealtime(0.4f);
        }

        // Reloads from file, then floor 2 must compute as None, since no Act II boss was
        // marked.
        Core.Progress.Reload();
        if (Core.Progress.FloorTier(2) != Core.Tier.None)
            t.Fail($"emblème de l'Acte II sans aucune marque : {Core.Progress.FloorTier(2)}");
        t.WatchGameErrors(false);
    }

    /// <summary>
    /// Finds the emblem by its object name. With no expected colour, it passes when the red channel
    /// is below 0.4. Otherwise each RGB channel must lie within 0.02 of the expected value, and
    /// alpha is ignored. Example: expected (0.50, 0.50, 0.50) accepts (0.51, 0.49, 0.50) but
    /// rejects (0.53, 0.50, 0.50).
    /// </summary>
    private static void Check(AutoTest t, int act, Color? expected)
    {
        GameObject? emblem = GameObject.Find($"Emblème {act}");
        var renderer = emblem != null ? emblem.GetComponent<SpriteRenderer>() : null;
        if (renderer == null)
        { t.Fail($"emblème de l'étage {act} absent"); return; }
        // Sans couleur attendue, l'emblème doit rester éteint.
        bool lit = expected.HasValue;
        bool ok = lit ? Close(renderer.color, expected.Value) : renderer.color.r < 0.4f;
        string detail = $"emblème de l'étage {act} : couleur {renderer.color}, {(lit ? "attendu argent" : "attendu éteint")}";
        if (ok) t.Step(detail);
        else t.Fail(detail);
    }

    private static bool Close(Color a, Color b) =>
        Mathf.Abs(a.r - b.r) < 0.02f
        && Mathf.Abs(a.g - b.g) < 0.02f
        && Mathf.Abs(a.b - b.b) < 0.02f;
}
