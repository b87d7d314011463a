/*
 * Builds one elevator per shaft in HallLayout.Shafts, each made of a cabin (a one-way floor, cage
 * decor and a console) plus one call column per floor. The console opens a floor menu through
 * OpenFloorMenu, and a chosen floor runs RideThen, which carries the hero and then calls back to
 * re-enable the console. Call buttons use GoTo, which moves the cabin alone. Ride eases the cabin
 * between FloorY heights, sets Act to 0 while in transit, and uses Moving to refuse overlapping
 * rides.
 */
using System.Collections;
using SilkenPantheon.Core;
using SilkenPantheon.UI;
using UnityEngine;

namespace SilkenPantheon.Hall;

/// <summary>
/// Ascenseurs de la salle — une cabine par conduite, d'un étage à l'autre.
///
/// <para>Le poste de commande de la cabine liste les étages et fait
/// monter Hornet avec lui. Les boutons d'appel, un par étage le long du
/// mur, font venir la cabine seule.</para>
///
/// <para>Le voyage ne touche ni aux scènes ni aux caméras : la cabine se
/// déplace d'un étage à l'autre dans la salle, Hornet porté en parent.</para>
/// </summary>
public sealed class HallElevator : MonoBehaviour
{
    private const float CabinWidth = 6f;
    private const float CageHeight = 5.2f;

    /// <summary>
    /// The ride time is max(MinSeconds, SecondsPerFloor × floors crossed). One floor gives max(2.6,
    /// 2) = 2.6 s, and three floors give 6 s.
    /// </summary>
    private const float SecondsPerFloor = 2f;
    private const float MinSeconds = 2.6f;

    private ShaftSide side;
    private Transform cabin;

    /// <summary>
    /// Build assigns this to the shaft with a positive Dir and assigns LeftInstance to the others.
    /// If several shafts share a direction, the last one built wins.
    /// </summary>
    public static HallElevator Instance { get; private set; }
    public static HallElevator LeftInstance { get; private set; }

    internal ShaftSide Side => side;
    internal CabinConsole Console { get; private set; }
    public bool Moving { get; private set; }

    /// <summary>Étage où se trouve la cabine (0 = en transit).</summary>
    public int Act { get; private set; } = 1;

    internal Transform Cabin => cabin;

    /// <summary>
    /// The side must be assigned before Setup, because Setup reads ShaftX, CallX and Dir from it.
    /// </summary>
    internal static void Build(Transform root)
    {
        foreach (ShaftSide shaft in HallLayout.Shafts)
        {
            var go = new GameObject($"Ascenseur {shaft.Name}");
            go.transform.SetParent(root, false);
            var elevator = go.AddComponent<HallElevator>();
            elevator.side = shaft;
            elevator.Setup();

            if (shaft.Dir > 0) Instance = elevator;
            else LeftInstance = elevator;
        }
    }

    float ShaftX => side.CabinCenter;

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
        if (LeftInstance == this) LeftInstance = null;
    }

    void Setup()
    {
        var cabinGo = new GameObject("Cabine");
        cabinGo.transform.SetParent(transform, false);
        cabin = cabinGo.transform;
        // The cabin starts at the height of Act, which begins at 1.
        cabin.position = new Vector3(ShaftX, HallLayout.FloorY(Act), 0f);

        // Plancher — collider largeur de cabine.
        // Plateforme à sens unique : se marche d'en haut, se traverse par
        // en dessous.
        var floorGo = new GameObject("Plancher") { layer = HallBuilder.TerrainLayer };
        floorGo.transform.SetParent(cabin, false);
        floorGo.transform.localPosition = new Vector3(0f, -0.5f, 0f);
        var floor = floorGo.AddComponent<BoxCollider2D>();
        floor.size = new Vector2(CabinWidth, 1f);
        // usedByEffector hands collision filtering to the PlatformEffector2D added next. The 160°
        // surface arc limits solid contact to the upper side.
        floor.usedByEffector = true;
        var effector = floorGo.AddComponent<PlatformEffector2D>();
        effector.useOneWay = true;
        effector.surfaceArc = 160f;

        // Cabine — socle sous le plancher, montants sur les côtés,
        // grille en plafond. Un bloc sombre remplace le socle si le sprite
        // manque.
        Vector3 p = cabin.position;
        float half = CabinWidth / 2f;
        // Fit returns null when the sprite is missing, and only then is the dark fallback block
        // added. The decor below is placed in world space from p, the cabin's starting position.
        if (HallDecor.Fit(cabin, "bell_plat_base", p.x - half, p.x + half, p.y - 1.3f, p.y + 0.08f, -0.1f) == null)
            HallDecor.Block(cabin, "Plancher (visuel)",
                p + new Vector3(0f, -0.45f, 0.05f), new Vector2(CabinWidth, 0.9f),
                new Color(0.09f, 0.08f, 0.08f));
        foreach (float sign in new[] { -1f, 1f })
        {
            // Each post is inset 0.45 from a cabin edge. With a width of 6, half is 3 and the
            // posts stand at p.x ± 2.55.
            float x = p.x + sign * (half - 0.45f);
            HallDecor.Post(cabin, x, p.y - 0.05f, p.y + CageHeight - 0.15f, 0.3f);
        }
        HallDecor.Fit(cabin, "Belltown_floors_0001_1",
            p.x - half, p.x + half,
            p.y + CageHeight - 0.25f, p.y + CageHeight + 0.45f, 0.25f,
            false, true);
        // The two chains hang at p.x ± 1.6 when the width is 6.
        foreach (float dx in new[] { -half + 1.4f, half - 1.4f })
            HallDecor.HangChain(cabin, p.x + dx, p.y + CageHeight + 96f, 96f, 0.4f);
        HallDecor.HangLamp(cabin, p.x, p.y + CageHeight - 0.25f, 1.2f, 0.32f);

        // The console is a child of the cabin, so it travels with it. Its trigger is 5 by 1.8 and
        // sits 0.9 above the cabin origin.
        Console = Interactable<CabinConsole>(
            cabin, "Commande", new Vector3(0f, 0.9f, 0f),
            new Vector2(CabinWidth - 1f, 1.8f), InteractableBase.PromptLabels.SpeakPromptText);
        Console.Elevator = this;

        // Appels — colonnes le long du mur au fond du palier
        foreach (int act in HallLayout.Acts)
        {
            // Call buttons are parented to the elevator rather than the cabin, so each stays on
            // its own floor while the cabin moves.
            CallButton call = Interactable<CallButton>(
                transform, $"Appel {act}",
                new Vector3(side.CallX, HallLayout.FloorY(act) + 0.9f, 0f),
                new Vector2(3f, 1.8f), InteractableBase.PromptLabels.OpenPromptText);
            call.Elevator = this;
            call.Act = act;

            SpriteRenderer col = HallKit.Put(call.transform, "Belltown_0030_statue",
                new Vector3(side.CallX, HallLayout.FloorY(act) - 0.1f, 0.4f), 0.32f,
                align: Align.Bottom, flipX: side.Dir < 0);
            // Without the statue sprite the button still works, but it gets no light and no
            // emblem.
            if (col == null) continue;

            HallKit.Put(call.transform, "light_effect_v02",
                new Vector3(col.bounds.center.x, col.bounds.max.y - 0.8f, 0.5f),
                0.2f, align: Align.Center, tint: new Color(1f, 0.86f, 0.62f, 0.5f));

            // L'emblème de l'étage au-dessus de la colonne, côté droit
            // seulement.
            if (side.Dir > 0)
                HallEmblem.Build(call.transform, act,
                    new Vector3(col.bounds.center.x, col.bounds.max.y + 2.2f, 0.45f));
        }
    }

    /// <summary>
    /// Creates an inactive GameObject on layer 13 with a trigger collider and a prompt marker
    /// child. It adds T, then activates the object.
    /// </summary>
    internal static T Interactable<T>(Transform parent, string name, Vector3 localPos,
        Vector2 size, InteractableBase.PromptLabels label, float promptHeight = 3.6f)
        where T : InteractableBase
    {
        var go = new GameObject(name) { layer = HallBuilder.DetectorLayer };

        // Inactif le temps de l'AddComponent : le composant ne se réveille
        // qu'une fois son collider et son marqueur en place.
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        var trigger = go.AddComponent<BoxCollider2D>();
        trigger.isTrigger = true;
        trigger.size = size;

        var marker = new GameObject("Prompt Marker");
        marker.transform.SetParent(go.transform, false);
        marker.transform.localPosition = new Vector3(0f, promptHeight, 0f);

        T comp = go.AddComponent<T>();
        comp.PromptMarker = marker.transform;
        go.SetActive(true);

        // The label is set after activation; only PromptMarker is guaranteed to be present before
        // the component wakes.
        comp.InteractLabel = label;
        return comp;
    }

    /// <summary>Emblème de l'étage dans le menu.</summary>
    private static string EmblemKey(Tier t) => t switch
    {
        Tier.Attuned => "EMBLEM_BRONZE",
        Tier.Ascended => "EMBLEM_SILVER",
        _ => "EMBLEM_GOLD"
    };

    /// <summary>Menu du poste de commande ; appelle <paramref name="done"/>
    /// quand il y a lieu de rebrancher les interactions.</summary>
    internal void OpenFloorMenu(System.Action done)
    {
        // If the cabin is already moving, done runs at once so the console is not left disabled.
        if (Moving) { done(); return; }

        var options = new System.Collections.Generic.List<MenuOption>();
        foreach (int act in HallLayout.Acts)
        {
            Tier emblem = Progress.FloorTier(act);
            // The note becomes "here · emblem" when both parts exist, otherwise whichever one is
            // non-null. The second MenuOption argument is false only for the current floor.
            string note = emblem == Tier.None ? null : Texts.Get(EmblemKey(emblem));
            string here = act == Act ? Texts.Get("FLOOR_HERE") : null;
            options.Add(new MenuOption(Texts.Get("FLOOR_" + act),
                act != Act, here != null && note != null ? here + " · " + note : here ?? note));
        }

        // The initial selection is the floor before the current one, or index 1 when the cabin is
        // at index 0. For example, index 3 gives 2 and index 0 gives 1.
        int at = System.Array.IndexOf(HallLayout.Acts, Act);
        PantheonMenu.Open(Texts.Get("ELEVATOR_TITLE"), options, at == 0 ? 1 : at - 1, choice =>
        {
            // choice indexes HallLayout.Acts in the same order the options were built. A negative
            // value means the menu was cancelled, and the console is re-enabled immediately.
            if (choice >= 0) StartCoroutine(RideThen(HallLayout.Acts[choice], done));
            else done();
        });
    }

    /// <summary>Déplace la cabine vers un étage ; <paramref name="carryHero"/>
    /// emmène Hornet en parent le temps du voyage.</summary>
    public void GoTo(int act, bool carryHero)
    {
        // Requests made while moving, or for the current floor, are dropped silently.
        if (Moving || act == Act) return;
        StartCoroutine(Ride(act, carryHero));
    }

    private IEnumerator RideThen(int act, System.Action done)
    {
        // done runs only after Ride has finished, which means after the hero has regained control.
        Moving = true;
        yield return Ride(act, carryHero: true);
        done();
    }

    private IEnumerator Ride(int target, bool carryHero)
    {
        Moving = true;
        // from is captured before Act is set to 0 for the transit.
        int from = Act;
        Log.Debug($"Ascenseur : étage {from} → {target}{(carryHero ? " avec Hornet" : "")}.");

        HeroController hc = HeroController.instance;
        if (carryHero)
        {
            // Position à l'arrivée : dans la cabine (et non laissée au
            // milieu de la passerelle).
            Vector3 kept = hc.transform.position;
            // Keeps the hero at least 1 unit inside the cabin bounds. With CabinMin 10 and
            // CabinMax 16, x is clamped to [11, 15].
            const float inset = 1f;
            hc.transform.position = new Vector3(
                Mathf.Clamp(kept.x, side.CabinMin + inset, side.CabinMax - inset),
                kept.y, kept.z);
            // Control is taken, gravity is disabled and velocity is zeroed before parenting, so
            // the hero rides the cabin without falling or drifting.
            hc.RelinquishControl();
            hc.AffectedByGravity(false);
            hc.Body.linearVelocity = Vector2.zero;
            hc.SetHeroParent(cabin);
        }

        // While Act is 0, it matches no floor, so the menu marks no floor as current.
        Act = 0;                                                    // en transit
        yield return new WaitForSeconds(0.25f);

        float y0 = HallLayout.FloorY(from);
        float y1 = HallLayout.FloorY(target);
        float duration = Mathf.Max(MinSeconds, SecondsPerFloor * Mathf.Abs(from - target));

        for (float t = 0f; t < duration; t += Time.deltaTime)
        {
            // Applying SmoothStep twice gives a stronger ease-in and ease-out than applying it
            // once.
            float u = Mathf.SmoothStep(0f, 1f, t / duration);
            float s = Mathf.SmoothStep(0f, 1f, u);
            cabin.position = new Vector3(ShaftX, Mathf.Lerp(y0, y1, s), 0f);
            yield return null;
        }
        // The loop exits before t reaches duration, so the cabin is snapped exactly onto the
        // target height.
        cabin.position = new Vector3(ShaftX, y1, 0f);
        Act = target;

        if (carryHero)
        {
            // The hero is unparented first, then gravity is restored, then control is returned.
            hc.SetHeroParent(null);
            hc.AffectedByGravity(true);
            hc.RegainControl();
        }
        Moving = false;
    }
}

/// <summary>Poste de commande — ouvre le menu des étages.</summary>
public sealed class CabinConsole : InteractableBase
{
    internal HallElevator Elevator { get; set; }

    public override void Interact()
    {
        if (Elevator == null) return;
        // Interaction stays disabled until OpenFloorMenu calls EnableInteraction, either after a
        // ride, after a cancel, or at once if the cabin is busy.
        DisableInteraction();
        Elevator.OpenFloorMenu(EnableInteraction);
    }
}

/// <summary>Bouton d'appel d'un étage.</summary>
public sealed class CallButton : InteractableBase
{
    internal HallElevator Elevator { get; set; }
    internal int Act { get; set; }

    /// <summary>
    /// A button with no elevator does nothing.
    /// </summary>
    public override void Interact() => Elevator?.GoTo(Act, carryHero: false);
}
