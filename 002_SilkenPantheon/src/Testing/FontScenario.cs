/*
 * Lists every TextMesh Pro font that is loaded once the main menu is up, and logs whether each one
 * covers the sample text. It then draws the sample in two sizes per font on a full-screen overlay
 * canvas, so that one capture shows every font with its material. Rows stack downward from near
 * the top of the canvas. The canvas is destroyed right after the capture.
 */
using System.Collections;
using System.Linq;
using SilkenPantheon;
using SilkenPantheon.Core;
using TMProOld;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace SilkenPantheon.Testing;

/// <summary>Affiche les polices et leur matériau : repère une police manquante ou un décor
/// noir sur la carte (capture "polices").</summary>
internal static class FontScenario
{
    /// <summary>
    /// Accented capitals and typographic punctuation are included so that a font lacking them is
    /// reported as incomplete.
    /// </summary>
    private const string Sample = "Mère Forestière — Ascended · Dégâts doublés · vous êtes ici · ÀÉÈÊÇ";

    internal static IEnumerator Run(AutoTest t)
    {
        yield return t.WaitForMainMenu();
        // FindObjectsOfTypeAll also returns loaded assets that no scene object uses, so fonts that
        // are present but not on screen are still checked.
        var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().Where(f => f != null).ToList();
        var canvasGo = new GameObject("Fonts Canvas");
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The very high sorting order keeps this overlay above the game's own canvases.
        canvas.sortingOrder = 32_000;
        // TextMesh Pro shaders read extra vertex data, and the canvas must be told to pass these
        // channels through for the text to render as the shader expects.
        canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1
            | AdditionalCanvasShaderChannels.Normal | AdditionalCanvasShaderChannels.Tangent;
        var scaler = canvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        var background = new GameObject("Fond").AddComponent<Image>();
        background.transform.SetParent(canvasGo.transform, false);
        background.color = new Color(0.05f, 0.05f, 0.07f, 1f);
        background.rectTransform.anchorMin = Vector2.zero;
        background.rectTransform.anchorMax = Vector2.one;
        background.rectTransform.offsetMin = Vector2.zero;
        background.rectTransform.offsetMax = Vector2.zero;

        // Each drawn size moves y down by the size plus 40. A drawn font therefore takes 44+40 +
        // 22+40 = 146 reference units, starting 480 above the canvas centre.
        var y = 480f;
        for (var i = 0; i < fonts.Count; i++)
        {
            var font = fonts[i];
            // Spaces are dropped and repeated characters removed, so each glyph is queried once.
            var complete = font.HasCharacters(new string(Sample.Where(c => c != ' ').Distinct().ToArray()),
                out var missing);
            t.Step($"police {i} : {font.name} (id {font.GetInstanceID()}), matériau {font.material?.name}, "
                + $"complète={complete}" + (complete ? "" : " manque " + (missing == null ? "(table vide)" : new string(missing.ToArray()))));
            // A null missing list marks a font with no character table at all. Such a font is
            // logged above but never drawn, and it takes no vertical space.
            if (missing == null)
            {
                continue; // aucune image : le texte déborderait, le piège est déjà signalé
            }
            foreach (var size in new[] { 44f, 22f })
            {
                var go = new GameObject($"T{i}-{size}");
                go.transform.SetParent(canvasGo.transform, false);
                var tmp = go.AddComponent<TextMeshProUGUI>();
                tmp.font = font;
                tmp.fontSize = size;
                tmp.text = $"{i} {Sample}";
                tmp.enableWordWrapping = false;
                tmp.alignment = TextAlignmentOptions.Left;
                tmp.rectTransform.sizeDelta = new Vector2(1800, 60);
                tmp.rectTransform.anchoredPosition = new Vector2(0, y);
                y -= size + 40f;
            }
        }
        // Waits one real-time second, unaffected by time scale, so the text meshes are built
        // before the screenshot.
        yield return new WaitForSecondsRealtime(1f);
        yield return t.Capture("polices");
        Object.Destroy(canvasGo);
    }
}
