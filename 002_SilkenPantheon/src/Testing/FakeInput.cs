/*
 * Overrides hero input through Harmony postfixes that run after the game's own reads. A nonzero
 * Move replaces the hero's horizontal input, and the jump flag and frame numbers make the Jump
 * control report held, pressed and released. Install must run before the fields have any effect.
 * Press and Release set state that the postfixes read from the next frame on.
 */
using HarmonyLib;
using InControl;
using UnityEngine;

namespace SilkenPantheon.Testing;

/// <summary>
/// Substitue les entrées du joueur pendant un scénario de test : le déplacement
/// horizontal du héros et le bouton de saut.
/// </summary>
internal static class FakeInput
{
    /// <summary>
    /// Zero leaves the real input alone. Any other value overwrites it each time UpdateMoveInput
    /// runs, so a scenario must set it back to 0 to return control.
    /// </summary>
    internal static float Move;
    private static bool jump;
    /// <summary>
    /// The frames on which WasPressed and WasReleased report true; -1 matches no frame.
    /// </summary>
    private static int pressFrame = -1;
    private static int releaseFrame = -1;
    private static bool patched;

    internal static void Install()
    {
        // The flag keeps repeated calls from patching the same methods twice.
        if (patched) return;
        patched = true;
        var harmony = new Harmony("silkenpantheon.test.input");
        // Le déplacement est forcé après la lecture des vraies touches.
        harmony.Patch(AccessTools.Method(typeof(HeroController), "UpdateMoveInput"), postfix: new HarmonyMethod(typeof(FakeInput), nameof(MovePostfix)));
        harmony.Patch(AccessTools.PropertyGetter(typeof(OneAxisInputControl), nameof(OneAxisInputControl.IsPressed)), postfix: new HarmonyMethod(typeof(FakeInput), nameof(IsPressedPostfix)));
        // Le saut se lit aussi par ses fronts d'appui et de relâche.
        harmony.Patch(AccessTools.PropertyGetter(typeof(OneAxisInputControl), nameof(OneAxisInputControl.WasPressed)), postfix: new HarmonyMethod(typeof(FakeInput), nameof(WasPressedPostfix)));
        harmony.Patch(AccessTools.PropertyGetter(typeof(OneAxisInputControl), nameof(OneAxisInputControl.WasReleased)), postfix: new HarmonyMethod(typeof(FakeInput), nameof(WasReleasedPostfix)));
    }

    /// <summary>Un saut maintenu passe par les lectures de maintien et de front.</summary>
    internal static void Press()
    {
        jump = true;
        // The edge is reported one frame later. A Press on frame 100 makes WasPressed true only
        // during frame 101, while IsPressed stays true from now until Release.
        pressFrame = Time.frameCount + 1;
    }
    internal static void Release()
    {
        // A release counts only while a jump is held, so a second call, or the one made from
        // Reset, adds no extra release edge.
        if (jump) { jump = false; releaseFrame = Time.frameCount + 1; }
    }

    internal static void Reset()
    {
        Move = 0f;
        Release();
    }

    private static bool IsJump(OneAxisInputControl control)
    {
        // Compares by reference with the Jump action of the game manager's InputHandler, so other
        // controls keep their real values, and nothing is overridden before the game manager
        // exists.
        var input = GameManager.instance != null
            ? GameManager.instance.GetComponent<InputHandler>() : null;
        return input != null && ReferenceEquals(input.inputActions?.Jump, control);
    }

    private static void MovePostfix(HeroController __instance)
    {
        if (Move != 0f) __instance.move_input = Move;
    }
    private static void IsPressedPostfix(OneAxisInputControl __instance, ref bool __result)
    {
        if (jump && IsJump(__instance)) __result = true;
    }
    private static void WasPressedPostfix(OneAxisInputControl __instance, ref bool __result)
    {
        if (Time.frameCount == pressFrame && IsJump(__instance)) __result = true;
    }
    private static void WasReleasedPostfix(OneAxisInputControl __instance, ref bool __result)
    {
        if (Time.frameCount == releaseFrame && IsJump(__instance)) __result = true;
    }
}
