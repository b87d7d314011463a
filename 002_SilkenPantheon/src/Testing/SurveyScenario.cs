/*
 * Surveys one scene from save slot 1 and reports through test steps and a file. It logs every
 * interactable and active transition, writes a sorted sprite table to "sprites.txt" in the output
 * folder, and finds floor points with downward raycasts. It then captures the hero standing at a
 * sample of those points.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SilkenPantheon.Testing;

/// <summary>
/// Relevé d'une salle : ses interactifs, ses portes, les sprites qui la composent
/// (dans « sprites.txt »), ses sols, et des captures du monde à plusieurs points du sol.
/// </summary>
internal static class SurveyScenario
{
    internal static IEnumerator Run(AutoTest t, string scene, string gate)
    {
        yield return t.LoadSaveSlot(1);
        if (t.Failed) yield break;
        // The cheat invincibility state is set before the hero is moved around the room.
        CheatManager.Invincibility = CheatManager.InvincibilityStates.Shielded;
        yield return t.GoToScene(scene, gate, 60f);
        if (t.Failed) yield break;

        var gm = GameManager.instance;
        var hero = gm.hero_ctrl;
        t.Step($"scène {scene} : {gm.sceneWidth:0} x {gm.sceneHeight:0}, Hornet en {Fmt(hero.transform.position)}");

        // Tout ce qui s'interagit dans la salle, activé comme désactivé.
        var interactables = Object.FindObjectsByType<InteractableBase>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var i in interactables)
        {
            var col = i.GetComponent<Collider2D>();
            t.Step($"interactif {PathOf(i.transform)} {i.GetType().Name} en {Fmt(i.transform.position)} calque {i.gameObject.layer}"
                + $" collider {(col != null ? col.GetType().Name + " " + col.bounds.size.ToString("F1") : "-")}"
                + $" label {i.InteractLabel}");
        }
        var transitions = Object.FindObjectsByType<TransitionPoint>(FindObjectsSortMode.None);
        foreach (var tp in transitions)
            t.Step($"porte {tp.name} → {tp.targetScene}:{tp.entryPoint} en {Fmt(tp.transform.position)}");

        // Tous les sprites utilisés dans la salle, atlas et rectangle compris.
        var users = new Dictionary<Sprite, List<string>>();
        foreach (var sr in Object.FindObjectsByType<SpriteRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (sr.sprite == null) continue;
            if (!users.TryGetValue(sr.sprite, out var owners)) users[sr.sprite] = owners = new List<string>();
            if (owners.Count < 3) owners.Add(PathOf(sr.transform) + " @" + Fmt(sr.transform.position));
        }
        // Every loaded Sprite is listed, not only the room's. Unused ones end with an empty owner
        // field, and the tab-separated lines are sorted as whole strings, so by name first.
        var lines = Resources.FindObjectsOfTypeAll<Sprite>()
            .Select(sp => $"{sp.name}\t{(sp.texture != null ? sp.texture.name : "-")}\t{sp.rect.width:0}x{sp.rect.height:0}\t"
                + (users.TryGetValue(sp, out var owners) ? string.Join(" | ", owners) : ""))
            .OrderBy(l => l);
        File.WriteAllLines(Path.Combine(t.OutDir, "sprites.txt"), lines);

        // Les sols : une rangée de départs, une descente par raycast.
        var floors = new List<Vector2>();
        // Columns run every 4 units, keeping 4 units from each edge; a scene 40 wide gives x = 4,
        // 8, …, 32.
        for (float x = 4f; x < gm.sceneWidth - 4f; x += 4f)
        {
            var top = gm.sceneHeight;
            // Each column takes up to 8 hits, restarting 3 units below the last hit to find lower
            // floors. The ray length equals the start height, so it reaches y = 0.
            for (var step = 0; step < 8 && top > 0; step++)
            {
                var hit = Physics2D.Raycast(new Vector2(x, top), Vector2.down, top, 256);
                if (hit.collider == null) break;
                floors.Add(hit.point);
                top = hit.point.y - 3f;
            }
        }
        t.Step("sols : " + string.Join(" ", floors.Select(Fmt)));

        // Hornet posée à plusieurs points du sol.
        var baseY = hero.transform.position.y;
        // Only floors within 12 units of the hero's height are kept; every sixth of these is used,
        // up to 14 spots.
        var spots = floors.Where(p => Mathf.Abs(p.y - baseY) < 12f).Where((_, idx) => idx % 6 == 0).Take(14).ToList();
        var shot = 0;
        foreach (var p in spots)
        {
            hero.transform.position = new Vector3(p.x, p.y + 1.5f, hero.transform.position.z);
            yield return new WaitForSecondsRealtime(1.5f);
            yield return t.Capture($"survey-{shot++:00}-x{p.x:0}-y{p.y:0}");
        }
    }

    private static string Fmt(Vector3 v) => $"({v.x:0.0},{v.y:0.0})";
    /// <summary>
    /// The Vector2 overload lets floors.Select(Fmt) bind as a method group.
    /// </summary>
    private static string Fmt(Vector2 v) => $"({v.x:0.0},{v.y:0.0})";
    /// <summary>
    /// Builds the hierarchy path from the root down, joined with "/".
    /// </summary>
    private static string PathOf(Transform tr) => tr.parent == null ? tr.name : PathOf(tr.parent) + "/" + tr.name;
}
