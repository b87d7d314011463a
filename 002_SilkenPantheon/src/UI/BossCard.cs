/*
 * Shows one boss's card over the game: its portrait in its own colours (StatuePortraits.ColorFor)
 * and a table of the three tiers with their hit points and best times. Open builds the overlay on
 * a new persistent object, takes control away from the hero and registers the card as Current, so
 * a second Open returns null until the first has closed. Cancel or attack closes it: the card
 * fades out, clears Current, gives control back, calls the back action and destroys itself. The
 * hit points come from BaseHp, the value last seen in a fight or else bosses.json's hp, scaled by
 * Difficulty for each tier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SilkenPantheon.Combat;
using SilkenPantheon.Core;
using SilkenPantheon.Data;
using SilkenPantheon.Hall;
using TMProOld;
using UnityEngine;

namespace SilkenPantheon.UI;

/// <summary>
/// La fiche d'un boss : son portrait, puis ses PV et son record à chaque palier.
/// </summary>
public sealed class BossCard : MonoBehaviour
{
    /// <summary>
    /// Set by Open and cleared in Close after the fade-out; while it is non-null, Open refuses new
    /// cards.
    /// </summary>
    public static BossCard? Current { get; private set; }
    private const float RowHeight = 64f;
    /// <summary>The x of the three table columns, right of the portrait.</summary>
    private static readonly float[] Columns = { 80f, 360f, 600f };
    private static readonly Tier[] Tiers = { Tier.Attuned, Tier.Ascended, Tier.Radiant };

    private Action? back;
    private CanvasGroup group = default!;
    /// <summary>Set once by Close; from then on input is ignored while the fade-out runs.</summary>
    private bool closing;

    /// <summary>The boss in its own colours; null when its journal has no usable image.</summary>
    public Sprite? Portrait { get; private set; }

    /// <summary>A header row (tier, HP, best time), then one row per tier from Attuned to
    /// Radiant; an unknown value reads CARD_UNKNOWN.</summary>
    public IReadOnlyList<string[]> Rows { get; private set; } = Array.Empty<string[]>();

    public static BossCard? Open(BossEntry boss, string title, Action back)
    {
        if (Current != null) return null;

        var host = new GameObject("SilkenPantheon Card");
        DontDestroyOnLoad(host);
        BossCard card = host.AddComponent<BossCard>();
        card.back = back;
        card.Portrait = StatuePortraits.ColorFor(boss);
        string unknown = Texts.Get("CARD_UNKNOWN");
        var rows = new List<string[]> { new[] { Texts.Get("CARD_TIER"), Texts.Get("CARD_HP"), Texts.Get("CARD_BEST") } };
        foreach (Tier tier in Tiers)
        {
            int hp = TierHp(boss, tier);
            float? time = Progress.BestTime(boss.id, tier);
            rows.Add(new[]
            {
                Texts.Get("TIER_" + tier.ToString().ToUpperInvariant()),
                hp > 0 ? hp.ToString() : unknown,
                time.HasValue ? PantheonFight.FormatTime(time.Value) : unknown
            });
        }
        card.Rows = rows;
        card.BuildUi(title);
        Current = card;

        // Comme le menu des paliers : Hornet ne bouge pas pendant la lecture.
        HeroController.instance?.RelinquishControl();
        return card;
    }

    /// <summary>The starting HP last seen in a fight, else bosses.json's hp (0 when neither is
    /// known).</summary>
    public static int BaseHp(BossEntry boss)
    {
        int seen = Progress.SeenHp(boss.id);
        return seen > 0 ? seen : boss.hp;
    }

    /// <summary>The boss's HP at that tier, as PantheonFight sets it.</summary>
    public static int TierHp(BossEntry boss, Tier tier) => Difficulty.Hp(boss, tier, BaseHp(boss));

    public void Close()
    {
        if (closing) return;
        closing = true;
        StartCoroutine(FadeOut());
    }

    private void Update()
    {
        if (closing) return;
        HeroActions? input = GameManager.instance != null ? GameManager.instance.inputHandler?.inputActions : null;
        if (input != null && (input.MenuCancel.WasPressed || input.Attack.WasPressed)) Close();
    }

    private IEnumerator FadeOut()
    {
        // The back action runs after the fade, with Current cleared and control returned, so it
        // may open the tier menu again.
        yield return PantheonMenu.Fade(group, 1f, 0f);
        Current = null;
        HeroController.instance?.RegainControl();
        try
        {
            back?.Invoke();
        }
        catch (Exception e)
        {
            Log.Error("Fiche du boss : " + e);
        }
        Destroy(gameObject);
    }

    // ----- Construction ---------------------------------------------------

    private void BuildUi(string title)
    {
        group = PantheonMenu.Overlay(gameObject);

        TMP_FontAsset? font = PantheonMenu.GameFont(title + string.Concat(Rows.SelectMany(r => r)));

        var veil = PantheonMenu.Image("Voile", transform, new Color(0f, 0f, 0f, 0.72f));
        PantheonMenu.Stretch(veil.rectTransform);

        // The plate holds the title and the four rows, as the tier menu's plate holds its options.
        float plateHeight = Rows.Count * RowHeight + 170f;
        var plate = PantheonMenu.Image("Bande", transform, new Color(0.02f, 0.02f, 0.035f, 0.85f));
        plate.rectTransform.sizeDelta = new Vector2(3840f, plateHeight);

        var titleText = PantheonMenu.Text("Titre", plate.transform, title, font, 44f, new Color(0.96f, 0.96f, 1f, 1f));
        titleText.rectTransform.anchoredPosition = new Vector2(0f, plateHeight / 2f - 62f);
        titleText.characterSpacing = 6f;

        // Le portrait à gauche ; un boss sans image laisse la place vide.
        if (Portrait != null)
        {
            var portrait = PantheonMenu.Image("Portrait", plate.transform, Color.white);
            portrait.sprite = Portrait;
            portrait.preserveAspect = true;
            portrait.rectTransform.sizeDelta = new Vector2(360f, plateHeight - 150f);
            portrait.rectTransform.anchoredPosition = new Vector2(-420f, -30f);
        }

        // Row 0 is the header, drawn dimmer; the rows sit centred under the title like the menu's.
        for (int i = 0; i < Rows.Count; i++)
        {
            float y = ((Rows.Count - 1) / 2f - i) * RowHeight - 30f;
            Color color = i == 0 ? new Color(0.8f, 0.82f, 0.9f, 0.7f) : Color.white;
            for (int c = 0; c < Rows[i].Length; c++)
            {
                var cell = PantheonMenu.Text($"Case {i}-{c}", plate.transform, Rows[i][c], font, i == 0 ? 26f : 32f, color);
                cell.rectTransform.sizeDelta = new Vector2(260f, RowHeight);
                cell.rectTransform.anchoredPosition = new Vector2(Columns[c], y);
            }
        }

        StartCoroutine(PantheonMenu.Fade(group, 0f, 1f));
    }
}
