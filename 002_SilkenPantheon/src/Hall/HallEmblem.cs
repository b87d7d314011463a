/*
 * Builds a floor emblem from a crest sprite found among the loaded sprites. It sizes the emblem,
 * tints it by the tier earned on that floor and hangs it on a chain below the floor's ceiling. A
 * glow and a light are added only when a tier has been earned. HallElevator calls this once per
 * right-side call column.
 */
using System.Linq;
using SilkenPantheon.Bellhart;
using SilkenPantheon.Core;
using UnityEngine;

namespace SilkenPantheon.Hall;

/// <summary>
/// Emblèmes des étages — une crête du jeu pendue au-dessus des colonnes
/// d'appel.
///
/// <para>Tintée selon le palier obtenu sur l'étage, grise tant qu'aucun
/// ne l'est ; un halo s'y ajoute une fois le palier gagné.</para>
/// </summary>
internal static class HallEmblem
{
    private const string CrestSprite = "Crest__0007_warrior";

    private const float Size = 1.7f;

    /// <summary>Emblème d'un étage : la crête reprise, tintée.</summary>
    internal static void Build(Transform parent, int act, Vector3 anchor)
    {
        // Searches every loaded Sprite, including ones not in a scene, and takes the first one
        // whose name matches exactly.
        Sprite sprite = Resources.FindObjectsOfTypeAll<Sprite>()
            .FirstOrDefault(s => s.name == CrestSprite);
        if (sprite == null)
        {
            Log.Warn($"Sprite {CrestSprite} introuvable : étage {act} sans emblème.");
            return;
        }

        var earned = Progress.FloorTier(act);

        var go = new GameObject($"Emblème {act}");
        go.transform.SetParent(parent, false);

        var renderer = go.AddComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        renderer.sharedMaterial = HallKit.Plain();
        renderer.sortingOrder = -1;                              // derrière Hornet

        // Taille imposée sur le plus grand côté du sprite, centré sur l'ancre.
        float scale = Size / Mathf.Max(sprite.bounds.size.x, sprite.bounds.size.y);
        go.transform.localScale = new Vector3(scale, scale, 1f);
        // Subtracting the scaled bounds centre puts the sprite's visual centre on the anchor.
        go.transform.position = anchor - sprite.bounds.center * scale;
        renderer.color = earned == Tier.None ? Unearned : HallStatue.MarkColor(earned);

        // Pendu à une chaîne depuis le plafond de l'étage, l'emblème remonté
        // juste sous elle.
        float ceiling = HallLayout.CeilingY(act);
        // The chain runs from 0.3 above the ceiling down to 0.1 above the emblem's top. The emblem
        // is then shifted so that its top sits at the returned value plus 0.3.
        float hang = HallDecor.HangChain(go.transform.parent, anchor.x,
            ceiling + 0.3f, ceiling + 0.3f - (renderer.bounds.max.y + 0.1f), anchor.z + 0.05f);
        go.transform.position += new Vector3(0f, hang + 0.3f - renderer.bounds.max.y, 0f);
        // The anchor is moved to the emblem's new centre so the light lines up with where it now
        // hangs.
        anchor = new Vector3(anchor.x, renderer.bounds.center.y, anchor.z);

        if (earned != Tier.None)
        {
            go.AddComponent<AltarGlow>().Configure(0.95f, 0f);
            HallKit.Put(go.transform.parent, "light_effect_v02",
                anchor + new Vector3(0f, 0f, 0.1f), 0.32f, align: Align.Center,
                tint: HallStatue.MarkColor(earned) * new Color(1f, 1f, 1f, 0.5f));
        }

        Log.Debug($"Emblème de l'étage {act} : {earned}.");
    }

    /// <summary>
    /// This grey is used only when the floor has no earned tier.
    /// </summary>
    private static readonly Color Unearned = new Color(0.36f, 0.32f, 0.29f, 0.9f);
}
