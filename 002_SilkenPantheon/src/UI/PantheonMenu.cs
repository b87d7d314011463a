/*
 * Provides a single modal pick-list. Open builds an overlay on a new persistent object, stores the
 * options and callback, takes control away from the hero and registers the menu as Current, so a
 * second Open returns null until the first has closed. Update reads the game's hero actions each
 * frame to move the selection, or to choose: submit or jump chooses the current index, and cancel
 * or attack passes -1. Choose sets closing, which freezes input. A coroutine then fades the menu
 * out, clears Current, returns control, runs the callback and destroys the object. GameFont picks
 * a loaded game font that can draw the given text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using InControl;
using SilkenPantheon.Core;
using TMProOld;
using UnityEngine;
using UnityEngine.UI;

namespace SilkenPantheon.UI;

/// <summary>
/// Immutable row description: the label text, whether the cursor may stop on the row, and an
/// optional right-aligned note.
/// </summary>
public sealed class MenuOption
{
    public MenuOption(string label, bool enabled = true, string? note = null)
    {
        Label = label;
        Enabled = enabled;
        Note = note;
    }

    public string Label { get; }
    public bool Enabled { get; }
    public string? Note { get; }
}

/// <summary>
/// Menu maison du panthéon : il ne dépend que du noyau (InControl, UnityEngine, TMPro).
/// </summary>
public sealed class PantheonMenu : MonoBehaviour
{
    /// <summary>
    /// Set by Open and cleared in Close after the fade-out; while it is non-null, Open refuses new
    /// menus.
    /// </summary>
    public static PantheonMenu? Current { get; private set; }
    private const float FadeSeconds = 0.18f;
    /// <summary>
    /// Vertical spacing between rows in reference-canvas units; it also sets the plate's height.
    /// </summary>
    private const float RowHeight = 64f;

    private readonly List<TextMeshProUGUI> rows = new List<TextMeshProUGUI>();
    /// <summary>
    /// Parallel to rows: a note text is built for every option, empty when the option has no note.
    /// </summary>
    private readonly List<TextMeshProUGUI?> notes = new List<TextMeshProUGUI?>();
    private List<MenuOption> options = new List<MenuOption>();
    private Action<int>? onChoose;
    private CanvasGroup group = default!;
    private RectTransform cursor = default!;
    private int index;
    /// <summary>
    /// Set once by Choose; from then on moves, choices and input are ignored while the fade-out
    /// runs.
    /// </summary>
    private bool closing;
    /// <summary>
    /// The cursor's current height, eased toward the selected row each frame.
    /// </summary>
    private float cursorY;

    public static PantheonMenu? Open(string title, IList<MenuOption> options, int start, Action<int> choose)
    {
        // Returns null for an empty list or while another menu is open; the callback is then never
        // called.
        if (Current != null || options.Count == 0) return null;

        var host = new GameObject("SilkenPantheon Menu");
        DontDestroyOnLoad(host);
        PantheonMenu menu = host.AddComponent<PantheonMenu>();
        // Copied, so later changes to the caller's list do not reach the open menu.
        menu.options = options.ToList();
        menu.onChoose = choose;
        // For example, a start of 7 with 5 options becomes 4 and a negative start becomes 0; a
        // disabled start then moves to the first enabled option.
        menu.index = Mathf.Clamp(start, 0, options.Count - 1);
        if (!menu.options[menu.index].Enabled)
        {
            menu.index = menu.options.FindIndex(o => o.Enabled);
        }
        menu.BuildUi(title);
        Current = menu;

        // Le joueur s'immobilise : on ne se bat pas contre un menu.
        HeroController.instance?.RelinquishControl();
        return menu;
    }

    public int Index => index;
    internal IReadOnlyList<MenuOption> Options => options;

    public void Move(int delta)
    {
        if (closing) return;
        // On passe par-dessus les lignes inertes : le curseur ne s'y arrête pas.
        for (int step = 0; step < options.Count; step++)
        {
            // The loop takes at most Count steps. Adding Count before the modulo keeps the index
            // non-negative: index 0 with delta -1 in 5 options gives (0-1+5)%5 = 4, wrapping to
            // the last row.
            index = (index + delta + options.Count) % options.Count;
            if (options[index].Enabled) break;
        }
        Refresh();
    }

    public void Choose(int choice)
    {
        if (closing) return;
        // closing is set before the coroutine starts, so a second press during the fade cannot
        // choose twice.
        closing = true;
        StartCoroutine(Close(choice));
    }

    private void Update()
    {
        if (closing) return;

        // Without a game manager or input handler no input is read, but the cursor still eases.
        HeroActions? input = GameManager.instance != null ? GameManager.instance.inputHandler?.inputActions : null;
        if (input != null)
        {
            // Only one action is handled per frame, in this priority order.
            if (input.Up.WasPressed) Move(-1);
            else if (input.Down.WasPressed) Move(1);
            else if (input.MenuSubmit.WasPressed || input.Jump.WasPressed) Choose(index);
            else if (input.MenuCancel.WasPressed || input.Attack.WasPressed) Choose(-1);
        }

        // Glisse du curseur, comme les menus du jeu.
        if (cursor != null)
        {
            // Frame-rate independent easing: each frame closes 1-exp(-18·dt) of the gap, about 26%
            // at 60 fps.
            cursorY = Mathf.Lerp(cursorY, RowY(index), 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime));
            cursor.anchoredPosition = new Vector2(0f, cursorY);
        }
    }

    private IEnumerator Close(int choice)
    {
        // The callback runs only after the fade, with Current cleared and control returned, so it
        // may open another menu; an exception it throws is logged and the object is still
        // destroyed.
        yield return Fade(group, 1f, 0f);
        Current = null;
        HeroController.instance?.RegainControl();
        try
        {
            onChoose?.Invoke(choice);
        }
        catch (Exception e)
        {
            Log.Error("Menu : " + e);
        }
        Destroy(gameObject);
    }

    internal static IEnumerator Fade(CanvasGroup group, float from, float to)
    {
        // Runs on unscaled time; the loop stops before t reaches FadeSeconds, so the assignment
        // after it lands exactly on the target.
        for (float t = 0f; t < FadeSeconds; t += Time.unscaledDeltaTime)
        {
            group.alpha = Mathf.Lerp(from, to, Mathf.SmoothStep(0f, 1f, t / FadeSeconds));
            yield return null;
        }
        group.alpha = to;
    }

    /// <summary>
    /// Centres the rows on the plate and shifts them 30 units down: with 3 options, row 0 sits at
    /// 34, row 1 at -30 and row 2 at -94.
    /// </summary>
    private float RowY(int i) => ((options.Count - 1) / 2f - i) * RowHeight - 30f;

    // ----- Construction ---------------------------------------------------

    /// <summary>
    /// Makes the object a full-screen overlay above the game, scaled from 1920x1080 on height,
    /// and returns its group, fully transparent until faded in.
    /// </summary>
    internal static CanvasGroup Overlay(GameObject gameObject)
    {
        Canvas canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 30000; // au-dessus de tout le jeu
        canvas.additionalShaderChannels |=
            AdditionalCanvasShaderChannels.TexCoord1
            | AdditionalCanvasShaderChannels.Normal
            | AdditionalCanvasShaderChannels.Tangent;
        CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 1f;

        var group = gameObject.AddComponent<CanvasGroup>();
        group.alpha = 0f;
        return group;
    }

    private void BuildUi(string title)
    {
        group = Overlay(gameObject);

        // One font is chosen for the title, labels and notes together, so every row is drawn with
        // it; null leaves the TextMeshPro default.
        TMP_FontAsset? font = GameFont(title + string.Concat(options.Select(o => o.Label + o.Note)));

        // Voile et plaque centrée d'une teinte proche du fond du menu du jeu.
        var veil = Image("Voile", transform, new Color(0f, 0f, 0f, 0.72f));
        Stretch(veil.rectTransform);

        // The plate grows with the rows: 5 options give 5·64+170 = 490 units. The rules sit 18
        // units inside its edges and the title 62 units below the top.
        float plateHeight = options.Count * RowHeight + 170f;
        var plate = Image("Bande", transform, new Color(0.02f, 0.02f, 0.035f, 0.85f));
        // Twice the 1920 reference width, so the band spans the screen width.
        plate.rectTransform.sizeDelta = new Vector2(3840f, plateHeight);

        // Deux filets très discrets, comme les plaques du jeu original.
        var topRule = Image("Filet haut", plate.transform, new Color(0.85f, 0.85f, 0.95f, 0.35f));
        topRule.rectTransform.sizeDelta = new Vector2(1200f, 1.5f);
        topRule.rectTransform.anchoredPosition = new Vector2(0f, plateHeight / 2f - 18f);
        var bottomRule = Image("Filet bas", plate.transform, new Color(0.85f, 0.85f, 0.95f, 0.35f));
        bottomRule.rectTransform.sizeDelta = new Vector2(1200f, 1.5f);
        bottomRule.rectTransform.anchoredPosition = new Vector2(0f, -plateHeight / 2f + 18f);

        var titleText = Text("Titre", plate.transform, title, font, 44f, new Color(0.96f, 0.96f, 1f, 1f));
        titleText.rectTransform.anchoredPosition = new Vector2(0f, plateHeight / 2f - 62f);
        titleText.characterSpacing = 6f;

        // Curseur discret dans son propre calque : il glisse derrière les lignes.
        cursor = Image("Curseur", plate.transform, new Color(1f, 1f, 1f, 0.07f)).rectTransform;
        cursor.sizeDelta = new Vector2(1100f, 56f);
        // Starts on the selected row, so the cursor does not slide in on opening.
        cursorY = RowY(index);

        for (int i = 0; i < options.Count; i++)
        {
            TextMeshProUGUI label = Text("Ligne " + i, plate.transform, options[i].Label, font, 34f, Color.white);
            label.rectTransform.anchoredPosition = new Vector2(0f, RowY(i));
            rows.Add(label);

            TextMeshProUGUI note = Text("Note " + i, plate.transform, options[i].Note ?? "", font, 22f,
                new Color(0.8f, 0.82f, 0.9f, 0.7f));
            note.alignment = TextAlignmentOptions.Right;
            note.rectTransform.sizeDelta = new Vector2(420f, RowHeight);
            // The note sits 320 units right of centre, right-aligned in a 420-wide box.
            note.rectTransform.anchoredPosition = new Vector2(320f, RowY(i));
            notes.Add(note);
        }

        // Row colours are set before the fade-in starts.
        Refresh();
        StartCoroutine(Fade(group, 0f, 1f));
    }

    private void Refresh()
    {
        for (int i = 0; i < rows.Count; i++)
        {
            bool selected = i == index;
            // Disabled rows stay dim even when index points at them; the selected enabled row is
            // white and slightly larger.
            Color color = !options[i].Enabled ? new Color(1f, 1f, 1f, 0.28f)
                : selected ? new Color(1f, 1f, 1f, 1f) : new Color(0.78f, 0.79f, 0.86f, 0.75f);
            rows[i].color = color;
            rows[i].fontSize = selected ? 36f : 33f;
        }
    }

    internal static Image Image(string name, Transform parent, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var image = go.AddComponent<Image>();
        image.color = color;
        // No element catches pointer rays; the menu is driven only by the game's actions.
        image.raycastTarget = false;
        return image;
    }

    internal static TextMeshProUGUI Text(string name, Transform parent, string text, TMP_FontAsset? font, float size, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var t = go.AddComponent<TextMeshProUGUI>();
        if (font != null) t.font = font;
        t.text = text;
        t.fontSize = size;
        t.color = color;
        t.alignment = TextAlignmentOptions.Center;
        t.enableWordWrapping = false;
        t.raycastTarget = false;
        t.rectTransform.sizeDelta = new Vector2(900f, RowHeight);
        return t;
    }

    internal static void Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    // ----- Polices des menus du jeu --------------------------------------

    /// <summary>La police devant rendre la chaîne, piochée dans celles du jeu.</summary>
    internal static TMP_FontAsset? GameFont(string needed)
    {
        // Whitespace and duplicates are dropped before each font is asked for every remaining
        // character. Fonts named with trajan rank first, then perpetua, then the rest, with ties
        // in ordinal name order. Returns null after a warning when none covers the text.
        string chars = new string(needed.Where(c => !char.IsWhiteSpace(c)).Distinct().ToArray());
        var candidates = UnityEngine.Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
            .Where(f => f != null && f.HasCharacters(chars, out _))
            .OrderBy(f => f.name.IndexOf("trajan", StringComparison.OrdinalIgnoreCase) >= 0 ? 0
                : f.name.IndexOf("perpetua", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 2)
            .ThenBy(f => f.name, StringComparer.Ordinal)
            .ToList();
        if (candidates.Count == 0)
        {
            Log.Warn("Menu : aucune police du jeu ne contient « " + chars + " », police par défaut.");
            return null;
        }
        Log.Info("Menu : police " + candidates[0].name + " (candidates : " + string.Join(", ", candidates.Select(f => f.name)) + ").");
        return candidates[0];
    }
}
