/*
 * Loads save slot one, travels to the given scene and gate, and looks up the comma-separated
 * sprite names among all loaded sprites. It lays the found sprites out in front of the camera,
 * eight per page in two rows of four, and captures one screenshot per page. Names that are not
 * found are logged and skipped. Each page's holder object is destroyed after its capture, so pages
 * never overlap.
 */
using System.Collections;
using System.Linq;
using SilkenPantheon.Core;
using UnityEngine;
using Object = UnityEngine.Object;
namespace SilkenPantheon.Testing;

/// <summary>Affiche des images de l'arène côte à côte : planche de contrôle.</summary>
internal static class GalleryScenario
{
    private const int PerPage = 8;
    /// <summary>
    /// The world-unit length that each sprite's longer side is scaled to.
    /// </summary>
    private const float Cell = 3.4f;

    internal static IEnumerator Run(AutoTest t, string scene, string gate, string names)
    {
        yield return t.LoadSaveSlot(1);
        if (t.Failed)
        {
            yield break;
        }
        yield return t.GoToScene(scene, gate);
        if (t.Failed)
        {
            yield break;
        }
        // A null list yields no names. Empty entries from doubled or trailing commas are dropped.
        var wanted = (names ?? "").Split(',').Where(n => n.Length > 0).ToList();
        var loaded = Resources.FindObjectsOfTypeAll<Sprite>();
        var sprites = new System.Collections.Generic.List<Sprite>();
        foreach (var name in wanted)
        {
            // If several loaded sprites share a name, the first one returned wins.
            var sprite = loaded.FirstOrDefault(s => s.name == name);
            if (sprite == null)
            {
                t.Step($"absent : {name}");
                continue;
            }
            sprites.Add(sprite);
        }
        var hero = GameManager.instance.hero_ctrl;
        var cam = GameCameras.instance.mainCamera;
        // One material is shared by every renderer on every page.
        var material = new Material(Shader.Find("Sprites/Default"));
        // The page loop runs while the page's first index is within the list, so 9 sprites give
        // pages 0 and 1, and page 1 holds one sprite.
        for (var page = 0; page * PerPage < sprites.Count; page++)
        {
            var holder = new GameObject("Gallery");
            var at = cam.transform.position;
            for (var i = 0; i < PerPage && page * PerPage + i < sprites.Count; i++)
            {
                var index = page * PerPage + i;
                var sprite = sprites[index];
                var go = new GameObject(sprite.name);
                go.transform.SetParent(holder.transform, false);
                var renderer = go.AddComponent<SpriteRenderer>();
                renderer.sprite = sprite;
                renderer.sharedMaterial = material;
                renderer.sortingOrder = 30_000;
                // Scaling by the longer side fits each sprite into a Cell-sized square: a sprite
                // 6.8 wide and 3.4 tall gets scale 0.5.
                var scale = Cell / Mathf.Max(sprite.bounds.size.x, sprite.bounds.size.y);
                go.transform.localScale = new Vector3(scale, scale, 1f);
                // Example: i = 5 gives column 1 and row 1, so x is at.x + (1 - 1.5) × 4.0 = at.x -
                // 2.0 and y is at.y - 2.2. Subtracting the scaled bounds centre puts the sprite's
                // visual centre, not its pivot, on that point.
                var column = i % 4;
                var row = i / 4;
                go.transform.position = new Vector3(
                    at.x + (column - 1.5f) * (Cell + 0.6f) - sprite.bounds.center.x * scale,
                    at.y + (row == 0 ? 2.2f : -2.2f) - sprite.bounds.center.y * scale,
                    0f);
                t.Step($"page {page} case {i} (ligne {row}, colonne {column}) : {sprite.name} "
                    + $"{sprite.rect.width:0}x{sprite.rect.height:0}");
            }
            hero.transform.position = new Vector3(hero.transform.position.x,
                hero.transform.position.y, hero.transform.position.z);
            // The half-second real-time wait lets the new renderers draw before the capture.
            yield return new WaitForSecondsRealtime(0.5f);
            yield return t.Capture($"galerie-{page}");
            Object.Destroy(holder);
        }
    }
}
