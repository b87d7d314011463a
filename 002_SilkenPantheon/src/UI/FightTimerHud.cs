/*
 * Draws a fight timer in the top-right corner of the screen on a persistent overlay. Install
 * creates it once and subscribes OnFinished to PantheonFight.TimerFinished. Awake builds the
 * canvas, a hidden CanvasGroup and two right-aligned labels. Each Update then reads the settings
 * entry and PantheonFight's state to decide what to show: the running time on the boss's scene, or
 * the frozen last time and record notice for FinalSeconds after a finish. The timer is shown and
 * hidden by fading the group's alpha, and Shown returns its text only while that alpha is above
 * 0.01.
 */
using SilkenPantheon.Combat;
using SilkenPantheon.Core;
using TMProOld;
using UnityEngine;
using UnityEngine.UI;

namespace SilkenPantheon.UI;

/// <summary>
/// Le chronomètre du combat, discret, en haut à droite : le temps en cours sur l'arène du boss,
/// puis, une fois le chrono arrêté, le dernier temps figé et la mention de record. Il ne
/// s'affiche que si l'option est activée.
/// </summary>
internal sealed class FightTimerHud : MonoBehaviour
{
    /// <summary>
    /// Length of the post-finish display window in unscaled seconds; OnFinished adds it to the
    /// current time to set finalUntil.
    /// </summary>
    private const float FinalSeconds = 5f;

    /// <summary>
    /// Single instance: Install returns early while it is set, so repeated calls add neither a
    /// second host nor a second TimerFinished subscription.
    /// </summary>
    private static FightTimerHud instance;

    private CanvasGroup group;
    private TMProOld.TextMeshProUGUI time;
    private TMProOld.TextMeshProUGUI note;
    private bool fontSet;

    internal static void Install()
    {
        if (instance != null) return;
        GameObject host = new GameObject("Silken Pantheon Timer");
        // Kept across scene loads, so the labels and the event subscription outlive scene changes.
        DontDestroyOnLoad(host);
        instance = host.AddComponent<FightTimerHud>();
        PantheonFight.TimerFinished += instance.OnFinished;
    }

    private void Awake()
    {
        Canvas canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 29000; // sous le menu, au-dessus du jeu
        canvas.additionalShaderChannels |=
            AdditionalCanvasShaderChannels.TexCoord1
            | AdditionalCanvasShaderChannels.Normal
            | AdditionalCanvasShaderChannels.Tangent;
        CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Matching fully on height scales the 1920x1080 layout by screen height only, so the
        // corner offsets below stay proportional to height.
        scaler.matchWidthOrHeight = 1f;

        group = gameObject.AddComponent<CanvasGroup>();
        // Starts fully transparent and never takes input; Update fades it in when there is
        // something to show.
        group.alpha = 0f;
        group.interactable = false;
        group.blocksRaycasts = false;

        // Both labels hang from the top-right corner, 60 units in from the right edge: the time 48
        // units down and the notice 96 units down.
        time = Label("Temps", 40f, new Vector2(-60f, -48f));
        note = Label("Mention", 22f, new Vector2(-60f, -96f));
        note.color = new Color(1f, 0.86f, 0.55f, 0.95f);
    }

    private TMProOld.TextMeshProUGUI Label(string name, float size, Vector2 pos)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        TMProOld.TextMeshProUGUI t = go.AddComponent<TMProOld.TextMeshProUGUI>();
        t.fontSize = size;
        t.color = new Color(0.95f, 0.95f, 1f, 0.92f);
        t.alignment = TextAlignmentOptions.Right;
        t.enableWordWrapping = false;
        t.raycastTarget = false;
        t.characterSpacing = 2f;
        RectTransform rt = t.rectTransform;
        // Pivot and anchors at (1,1) make anchoredPosition an offset from the canvas's top-right
        // corner; the height is 1.4 times the font size, e.g. 56 for the 40-point time.
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
        rt.sizeDelta = new Vector2(600f, size * 1.4f);
        rt.anchoredPosition = pos;
        return t;
    }

    /// <summary>
    /// -1 means no frozen display is pending, because unscaledTime is never below it.
    /// </summary>
    private float finalUntil = -1f;

    private void OnFinished()
    {
        // The window opens only when a last time exists; e.g. a finish at unscaledTime 100 keeps
        // the frozen time visible until 105.
        finalUntil = PantheonFight.LastFightTime.HasValue
            ? Time.unscaledTime + FinalSeconds
            : -1f;
    }

    private void Update()
    {
        // Skips the frame if any object built in Awake is gone.
        if (group == null || time == null || note == null) return;

        // A missing plugin, settings object or entry counts as disabled.
        bool enabledInSettings = SilkenPantheonPlugin.Instance?.Settings?.ShowFightTimer.Value ?? false;

        // The running display needs an active fight and a loaded scene whose name equals the
        // boss's scene.
        bool onBossArena =
            PantheonFight.Active
            && PantheonFight.Boss != null
            && GameManager.instance != null
            && GameManager.instance.sceneName == PantheonFight.Boss.scene;

        // Le temps figé reste affiché quelques secondes après la fin du chrono.
        bool afterFinish = !PantheonFight.Active && Time.unscaledTime < finalUntil
            && PantheonFight.LastFightTime.HasValue;

        bool show = enabledInSettings && (onBossArena || afterFinish);
        if (show)
        {
            // The font is looked up on first display and retried each frame until one is found
            // that covers the digits, separators and record text.
            if (!fontSet)
            {
                TMP_FontAsset font = PantheonMenu.GameFont("0123456789:." + Texts.Get("TIMER_RECORD"));
                if (font != null)
                {
                    time.font = font;
                    note.font = font;
                    fontSet = true;
                }
            }

            // The null-forgiving read is covered by afterFinish, which already requires
            // LastFightTime.HasValue.
            float shown = afterFinish ? PantheonFight.LastFightTime!.Value : PantheonFight.TimerValue;
            time.text = PantheonFight.FormatTime(shown);

            bool stopped = afterFinish || PantheonFight.TimerStopped;
            // A stopped time is tinted warm; a running timer stays half-transparent until
            // TimerStarted.
            time.color = stopped
                ? new Color(1f, 0.93f, 0.75f, 0.98f)
                : new Color(0.95f, 0.95f, 1f, PantheonFight.TimerStarted ? 0.92f : 0.45f);

            note.text = afterFinish && PantheonFight.LastTimeRecord ? Texts.Get("TIMER_RECORD") : string.Empty;
        }

        // Fades at 4 alpha units per unscaled second, so a full fade takes 0.25 s whatever the
        // time scale.
        float goal = show ? 1f : 0f;
        group.alpha = Mathf.MoveTowards(group.alpha, goal, Time.unscaledDeltaTime * 4f);
    }

    /// <summary>Valeur affichée : vide quand le chronomètre est masqué.</summary>
    internal static string Shown =>
        instance != null && instance.group != null && instance.group.alpha > 0.01f && instance.time != null
            ? instance.time.text
            : string.Empty;
}
