/*
 * Builds one Hall statue under a child "Statue" object from the player's progress, and rebuilds it
 * whenever progress or the unlock-all setting changes. Rebuild decides Unlocked, tints the
 * portrait, then adds the name plate, the tier marks and the light honour only for unlocked
 * statues, and adds or removes the altar. The altar is a StatueShrine that calls OpenTierMenu.
 * That menu either opens the boss card, which leads back to the menu, or hands the chosen tier to
 * FightLauncher. Every path ends by calling done once. Update fades the name plate in when the
 * hero stands near.
 */
using System;
using System.Collections.Generic;
using SilkenPantheon.Combat;
using SilkenPantheon.Core;
using SilkenPantheon.Data;
using SilkenPantheon.UI;
using TeamCherry.Localization;
using TMProOld;
using UnityEngine;

namespace SilkenPantheon.Hall;

/// <summary>
/// One statue of the Hall: the boss's portrait on its plinth, three tier marks under it,
/// its name plate, its altar and, once the boss is beaten, the honour of light that goes with it.
/// </summary>
internal sealed class HallStatue : MonoBehaviour
{
    internal const float Depth = 0.02f;
    /// <summary>
    /// MaxHeight and MaxWidth cap the portrait's scaled size in world units. NameDistance is the
    /// horizontal reach for showing the name.
    /// </summary>
    const float MaxHeight      = 4.3f;
    const float MaxWidth       = 4.6f;
    const float NameDistance   = 3.4f;

    static readonly Color Unearned = new Color(0.16f, 0.14f, 0.13f, 1f);

    /// <summary>
    /// Indexed by tier value minus one, matching the bronze, silver and gold keys of MarkKey.
    /// </summary>
    static readonly Color[] MarkColors =
    [
        new Color(0.86f, 0.52f, 0.27f, 1f),
        new Color(0.84f, 0.87f, 0.92f, 1f),
        new Color(1f, 0.84f, 0.38f, 1f)
    ];

    /// <summary>
    /// One sprite is shared by every mark of every statue and is built on first use.
    /// </summary>
    static Sprite? diamond;

    /// <summary>
    /// Filled by Plaque and emptied on each rebuild, so MarkTints is empty for a statue that is not
    /// unlocked.
    /// </summary>
    readonly List<SpriteRenderer> marks = new List<SpriteRenderer>();
    Transform? visual;
    StatueShrine? shrine;
    TextMeshPro? nameText;
    /// <summary>
    /// Kept across rebuilds so a rebuild does not restart the fade of the name.
    /// </summary>
    float nameAlpha;
    Vector2 pos;
    float plinthTop;

    /// <summary>The colours of the three tier marks: dark if not earned, lit if earned.</summary>
    internal IEnumerable<UnityEngine.Color> MarkTints
    {
        get
        {
            foreach (SpriteRenderer mark in marks)
            {
                yield return mark.color;
            }
        }
    }

    /// <summary>The foot of the statue.</summary>
    internal Vector2 Foot => pos;

    /// <summary>The boss this statue stands for.</summary>
    internal BossEntry Boss { get; private set; } = null!;

    /// <summary>Is the statue unlocked for the player (StatueUnlocks): plinth shown, honoured, altar of the fight.</summary>
    internal bool Unlocked { get; private set; }

    /// <summary>The altar of the statue (null while it is not unlocked).</summary>
    internal StatueShrine? Shrine => shrine;

    /// <summary>Did we build the honour of the statue (the boss beaten at least once)?</summary>
    internal bool Honored { get; private set; }

    /// <summary>The fight engine: starts a fight with a boss at a tier and calls back when it is over.</summary>
    internal static Action<BossEntry, Tier, Action>? FightLauncher { get; set; }

    static PantheonConfig? Config => SilkenPantheonPlugin.Instance?.Settings;

    /// <summary>Puts a statue on its slot and builds it.</summary>
    internal static HallStatue Create(Transform slot, BossEntry boss, Vector2 pos, float plinthTop)
    {
        // AddComponent runs OnEnable before Boss is set. The immediate Rebuild means Unlocked,
        // Shrine and Honored are ready once Create returns.
        HallStatue statue = slot.gameObject.AddComponent<HallStatue>();
        statue.Boss      = boss;
        statue.pos       = pos;
        statue.plinthTop = plinthTop;
        statue.Rebuild();
        return statue;
    }

    /// <summary>The menu of the altar: the three tiers with their best times, then the boss card.</summary>
    internal void OpenTierMenu(Action done)
    {
        // The order of this array maps menu indices 0 to 2 to tiers, and index 3 is the boss card
        // added below.
        Tier[] tiers = [Tier.Attuned, Tier.Ascended, Tier.Radiant];
        Tier best = Progress.Best(Boss.id);
        var options = new List<MenuOption>();
        foreach (Tier tier in tiers)
        {
            float? time = Progress.BestTime(Boss.id, tier);
            options.Add(new MenuOption(Texts.Get(TierKey(tier)), true,
                time.HasValue ? PantheonFight.FormatTime(time.Value) : null));
        }

        options.Add(new MenuOption(Texts.Get("BOSS_CARD"), true, null));
        // The cursor starts on the entry whose index equals the best tier's int value, clamped to
        // the three tiers. For example, 1 selects the second entry and 3 clamps to the last.
        int selected = Mathf.Clamp((int)best, 0, tiers.Length - 1);

        if (PantheonMenu.Open(DisplayName(Boss), options, selected, choice =>
            {
                if (choice == tiers.Length)
                {
                    // The card's back action reopens this menu with the same done. If the card
                    // cannot open, done is called so the altar is enabled again.
                    if (BossCard.Open(Boss, DisplayName(Boss), () => OpenTierMenu(done)) == null)
                    {
                        done();
                    }
                    return;
                }

                // Any index outside the list, such as a negative one, ends the interaction without
                // a fight.
                if (choice < 0 || choice > tiers.Length)
                {
                    done();
                    return;
                }

                Tier chosen = tiers[choice];
                if (FightLauncher == null)
                {
                    Log.Info($"Statue {Boss.id} : palier {chosen} choisi (sans moteur de combat).");
                    done();
                    return;
                }

                // FightLauncher receives done and calls it before the fight starts, which
                // re-enables the altar.
                FightLauncher(Boss, chosen, done);
            }) == null)
        {
            // A null from Open means no menu appeared, so done is called at once.
            done();
        }
    }

    /// <summary>The boss's name as the game writes it (its title, or its journal name), with its variant.</summary>
    internal static string DisplayName(BossEntry boss)
    {
        string name;
        if (!string.IsNullOrEmpty(boss.titleKey))
        {
            var parts = new List<string>();
            // Missing title parts are skipped. If only _MAIN and _SUB resolve, the name is those
            // two joined by one space.
            foreach (string suffix in new[] { "_SUPER", "_MAIN", "_SUB" })
            {
                string part = GameText(boss.titleKey + suffix, "Titles");
                if (!string.IsNullOrEmpty(part))
                {
                    parts.Add(part);
                }
            }
            name = string.Join(" ", parts);
        }
        else
        {
            name = GameText(boss.nameKey, "Journal");
        }

        // When neither the title nor the journal name resolves, the raw journal field is shown.
        if (string.IsNullOrEmpty(name))
        {
            name = boss.journal;
        }

        if (!string.IsNullOrEmpty(boss.variant))
        {
            return name + " — " + Texts.Get("VARIANT_" + boss.variant);
        }

        return name;
    }

    /// <summary>
    /// Every value other than Attuned and Ascended, None included, falls to the radiant key.
    /// </summary>
    static string TierKey(Tier t) => t switch
    {
        Tier.Attuned  => "TIER_ATTUNED",
        Tier.Ascended => "TIER_ASCENDED",
        _             => "TIER_RADIANT"
    };

    static string MarkKey(Tier t) => t switch
    {
        Tier.Attuned  => "MARK_BRONZE",
        Tier.Ascended => "MARK_SILVER",
        _             => "MARK_GOLD"
    };

    /// <summary>The shared image of a tier mark, made once.</summary>
    static Sprite Diamond()
    {
        if (diamond != null)
        {
            return diamond;
        }

        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "SilkenPantheon Marque" };
        texture.wrapMode = TextureWrapMode.Clamp;
        var pixels = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // A diamond (|x|+|y| <= 32) with a darker bevel along its rim.
                float r = (Mathf.Abs(x + 0.5f - 32) + Mathf.Abs(y + 0.5f - 32)) / 32f;
                // Fully opaque up to r of about 0.93, then fading to clear at r = 1.
                float inside = Mathf.Clamp01((1 - r) * 14);   // crisp rim
                float bevel = Mathf.Clamp01((r - 0.72f) * 8) * inside;
                // At r = 0.9 the bevel is 1 and the light is 255 × 0.55 ≈ 140. Below r = 0.72 the
                // pixel stays pure white.
                byte light = (byte)(255 * (1 - 0.45f * bevel));
                pixels[y * 64 + x] = new Color32(light, light, light, (byte)(inside * 255));
            }
        }

        texture.SetPixels32(pixels);
        // The second argument drops the CPU copy of the pixels once they are uploaded.
        texture.Apply(false, true);
        // Keeps the cached texture and sprite alive when unused assets are unloaded, so the static
        // field stays valid.
        texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // At 64 pixels per unit the diamond is one world unit wide before the 0.34 mark scale.
        diamond = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
        diamond.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return diamond;
    }

    /// <summary>Rebuilds every statue of the Hall.</summary>
    internal static void RebuildAll()
    {
        foreach (HallStatue statue in FindObjectsByType<HallStatue>(FindObjectsSortMode.None))
        {
            statue.Rebuild();
        }
    }

    void Rebuild()
    {
        // Unity makes a destroyed component compare equal to null, so a Progress.Changed or
        // setting event that arrives after destruction does nothing.
        if (this == null)
        {
            return;
        }

        if (visual != null)
        {
            Destroy(visual.gameObject);
        }

        marks.Clear();
        // Clearing nameText stops Update's fade on a statue that is no longer unlocked.
        nameText = null;
        // A locked statue gets no honour, so the flag is cleared with the visuals.
        Honored = false;

        visual = new GameObject("Statue").transform;
        visual.SetParent(transform, false);

        PantheonConfig? config = SilkenPantheonPlugin.Instance?.Settings;
        Unlocked = config != null
            ? StatueUnlocks.IsUnlocked(Boss, config)
            : StatueUnlocks.IsDefeatedInSave(Boss); // before the plugin binds its settings
        Sprite? painting = StatuePortraits.For(Boss);
        // The portrait is dark when locked, grey when unlocked but unbeaten, and warm white once
        // any tier is beaten. Without a portrait, the plinth top stands in for the statue's top.
        float top = painting != null
            ? PlacePortrait(painting, Unlocked
                ? (Progress.Best(Boss.id) != Tier.None ? new Color(1f, 0.97f, 0.9f, 1f)
                                                       : new Color(0.72f, 0.69f, 0.66f, 1f))
                : new Color(0.16f, 0.14f, 0.13f, 1f))
            : plinthTop;

        if (Unlocked)
        {
            Plaque(top);
        }
        if (Unlocked)
        {
            Honor(top);
        }

        // This runs for locked statues too, so that an altar left by an earlier unlocked state is
        // removed.
        UpdateShrine(top);
    }

    /// <summary>Puts the portrait on the plinth, scaled to fit, and returns the height of its top.</summary>
    float PlacePortrait(Sprite portrait, Color color)
    {
        var picture = new GameObject("Portrait");
        picture.transform.SetParent(visual, false);
        picture.transform.position = new Vector3(pos.x, plinthTop - 0.05f, Depth);
        var portraitRenderer = picture.AddComponent<SpriteRenderer>();
        portraitRenderer.sprite = portrait;
        portraitRenderer.sharedMaterial = HallKit.Plain();
        portraitRenderer.color = color;
        portraitRenderer.sortingOrder = 0;
        Vector3 size = portrait.bounds.size;
        // The portrait is scaled to fit both caps and is never enlarged more than 1.6 times. For a
        // 2 × 3 unit sprite, the scale is min(1.43, 2.3, 1.6) = 1.43.
        float scale = Mathf.Min(MaxHeight / size.y, MaxWidth / size.x, 1.6f);
        picture.transform.localScale = new Vector3(scale, scale, 1f);
        // The renderer's bounds include the scale just set, so the returned top is the scaled
        // height.
        return portraitRenderer.bounds.max.y;
    }

    /// <summary>The name plate over the statue, and the tier marks under the plinth.</summary>
    void Plaque(float statueTop)
    {
        var sign = new GameObject("Nom");
        sign.transform.SetParent(visual, false);
        sign.transform.position = new Vector3(pos.x, statueTop + 0.45f, 0.2f);

        nameText = sign.AddComponent<TextMeshPro>();
        var text = nameText;
        string name = DisplayName(Boss);
        if (PantheonMenu.GameFont(name) is { } gameFont)
        {
            text.font = gameFont;
        }
        text.text                 = name;
        text.fontSize             = 3.6f;
        text.alignment            = TextAlignmentOptions.Center;
        text.enableWordWrapping   = false;
        // The alpha starts from nameAlpha so a rebuild keeps the current fade.
        text.color                = new Color(0.93f, 0.88f, 0.78f, nameAlpha);
        text.rectTransform.sizeDelta = new Vector2(8f, 1f);
        var glyphs = sign.GetComponent<MeshRenderer>();
        if (glyphs != null)
        {
            // The text sorts above the portrait (0), while the marks (-1) sort behind it.
            glyphs.sortingOrder = 5;
        }

        // Three gems, lit (or not) by the best tier reached.
        Tier rank = Progress.Best(Boss.id);
        for (int degree = 0; degree < 3; degree++)
        {
            var mark = new GameObject($"Marque {degree + 1}");
            mark.transform.SetParent(visual, false);
            // The marks sit 0.62 apart at x − 0.62, x and x + 0.62.
            mark.transform.position = new Vector3(pos.x + (degree - 1) * 0.62f, pos.y + 0.42f, 0.25f);
            mark.transform.localScale = Vector3.one * 0.34f;
            var markRenderer = mark.AddComponent<SpriteRenderer>();
            markRenderer.sprite = Diamond();
            markRenderer.sharedMaterial = HallKit.Plain();
            // A mark is lit when the best tier's value exceeds its index. A value of 2 lights the
            // first two marks.
            markRenderer.color = (int)rank > degree ? MarkColors[degree] : Unearned;
            markRenderer.sortingOrder = -1;
            marks.Add(markRenderer);
        }
    }

    /// <summary>The honour of the statue: coloured bloom, a shaft of light and a glow on the floor.</summary>
    void Honor(float statueTop)
    {
        Tier rank = Progress.Best(Boss.id);
        // Honored is reset first so a rebuild after lost progress leaves it false.
        Honored = false;
        if (rank == Tier.None || visual == null)
        {
            return;
        }

        Color tint = MarkColor(rank);
        float middle = (plinthTop + statueTop) / 2f;
        // The light shaft spans from the plinth top up to 14 units above the foot. It is centred
        // halfway, with a height equal to that span.
        float high = pos.y + 14f;
        Honored = true;

        // A colored bloom behind the figure, with a sober white core.
        HallDecor.Wash(visual, "light_effect_v02", new Vector3(pos.x, middle, 0.82f), 10f, 10f,
            new Color(tint.r, tint.g, tint.b, 0.95f));
        HallDecor.Wash(visual, "light_effect_v02", new Vector3(pos.x, middle, 0.72f), 5f, 6f,
                       new Color(1f, 1f, 1f, 0.6f));
        // A shaft of light from above, in the tier's colour.
        HallDecor.Wash(visual, "white_light", new Vector3(pos.x, (high + plinthTop) / 2f, 1.42f),
            5.5f, high - plinthTop, new Color(tint.r, tint.g, tint.b, 0.7f));
        // And a glow on the floor, in the tier's colour.
        HallDecor.Wash(visual, "door_glow_belltown_ground", new Vector3(pos.x, pos.y + 0.4f, 0.32f), 7f, 2.4f,
            new Color(tint.r, tint.g, tint.b, 0.8f));
    }

    /// <summary>A text from the game's own sheets, or empty when it has none.</summary>
    static string GameText(string key, string sheet)
    {
        try
        {
            string text = Language.Get(key, sheet);
            // A result starting with #!# is treated as a missing entry, the same as an exception.
            return text.StartsWith("#!#", StringComparison.Ordinal) ? "" : text.Trim();
        }
        catch (Exception)
        {
            return "";
        }
    }

    void OnEnable()
    {
        Progress.Changed          += Rebuild;
        if (Config != null)
        {
            // The handler is only attached if the settings exist when the statue is enabled.
            Config.UnlockAllStatues.SettingChanged += OnSettingChanged;
        }
    }

    void OnDisable()
    {
        Progress.Changed          -= Rebuild;
        if (Config != null)
        {
            Config.UnlockAllStatues.SettingChanged -= OnSettingChanged;
        }
    }

    void OnSettingChanged(object? sender, EventArgs e) => Rebuild();

    void Update()
    {
        if (nameText == null)
        {
            return;
        }

        HeroController hero = HeroController.instance;
        // The name shows only when no Pantheon menu is open and the hero is within 3.4 units
        // horizontally and 3 units vertically of a point one unit above the foot.
        bool near = hero != null && PantheonMenu.Current == null
            && Mathf.Abs(hero.transform.position.x - pos.x) < NameDistance
            && Mathf.Abs(hero.transform.position.y - (pos.y + 1f)) < 3f;
        // The fade moves 3 alpha per second of unscaled time, so a full fade takes about a third
        // of a second and still runs while the game is paused.
        nameAlpha = Mathf.MoveTowards(nameAlpha, near ? 1f : 0f, Time.unscaledDeltaTime * 3f);
        Color color = nameText.color;
        color.a = nameAlpha;
        nameText.color = color;
    }

    /// <summary>The altar appears once the statue is unlocked and goes away when it is not.</summary>
    void UpdateShrine(float statueTop)
    {
        if (!Unlocked)
        {
            if (shrine != null)
            {
                Destroy(shrine.gameObject);
                shrine = null;
            }
            return;
        }

        // The altar hangs from the statue's own transform, not from visual, so it survives
        // rebuilds and is made only once.
        if (shrine == null)
        {
            shrine           = HallElevator.Interactable<StatueShrine>(transform, "Invite",
                new Vector3(0f, 0.9f, 0f), new Vector2(3.2f, 1.8f), InteractableBase.PromptLabels.Challenge, 3.6f);
            shrine.Statue    = this;
        }

        // The prompt sits above the statue's head, whatever its height.
        shrine.PromptMarker.localPosition =
            new Vector3(0f, statueTop - pos.y + 1.1f, 0f);
    }

    /// <summary>The colour of a tier's mark.</summary>
    internal static Color MarkColor(Tier t) => MarkColors[Mathf.Clamp((int)t - 1, 0, MarkColors.Length - 1)];
}

/// <summary>The altar in front of a statue: interacting with it opens the statue's tier menu.</summary>
public sealed class StatueShrine : InteractableBase
{
    /// <summary>The statue that owns the altar.</summary>
    internal HallStatue? Statue { get; set; }

    /// <inheritdoc />
    public override void Interact()
    {
        if (Statue == null)
        {
            return;
        }

        // Interaction stays off until the menu chain calls EnableInteraction as its done, so a
        // second press cannot open a second menu.
        DisableInteraction();
        Statue.OpenTierMenu(EnableInteraction);
    }
}
