/*
 * Builds the mod's settings screen with the mod menu library. Each element starts from the current
 * value of a PantheonConfig entry and writes every change straight back through OnValueChanged, so
 * the screen keeps no state of its own. Elements appear in the order they are added, under two
 * text headers. The unlock-all button runs only on a second press within six seconds and reports
 * the outcome in its description.
 */
using BepInEx.Configuration;
using Silksong.ModMenu.Elements;
using Silksong.ModMenu.Models;
using Silksong.ModMenu.Screens;
using SilkenPantheon.Core;

namespace SilkenPantheon.UI;

/// <summary>
/// Le menu des options, construit avec le menu des mods.
/// </summary>
internal static class SettingsMenu
{
    internal static Silksong.ModMenu.Screens.AbstractMenuScreen Build(PantheonConfig config)
    {
        var screen = new Silksong.ModMenu.Screens.SimpleMenuScreen(Texts.Get("MOD_NAME"));

        // Affichage : le chronomètre du combat.
        screen.Add(new TextLabel(Texts.Get("MENU_SECTION_DISPLAY")));
        screen.Add(BuildBoolChoice(config.ShowFightTimer, "MENU_TIMER"));

        screen.Add(new TextLabel(Texts.Get("MENU_SECTION_TEST")));

        // Dévoile les statues sans avoir à abattre les boss.
        screen.Add(BuildBoolChoice(config.UnlockAllStatues, "MENU_UNLOCK_STATUES"));

        // Mode dieu : immortel ou invincible.
        screen.Add(BuildGodModeChoice(config));

        // Débloque tout dans le profil du jeu, après confirmation.
        screen.Add(BuildUnlockGameButton());

        // Journal détaillé, pour rapporter un bug.
        screen.Add(BuildBoolChoice(config.VerboseLogging, "MENU_VERBOSE"));

        return screen;
    }

    private static ChoiceElement<bool> BuildBoolChoice(ConfigEntry<bool> entry, string key)
    {
        var model = ChoiceModels.ForBool(Texts.Get("OFF"), Texts.Get("ON"));
        // The model starts from the saved value; the handler below copies each change to the
        // config entry.
        model.Value = entry.Value;

        // The description comes from the key with _DESC appended, e.g. MENU_TIMER_DESC.
        var element = new ChoiceElement<bool>(Texts.Get(key), model, Texts.Get(key + "_DESC"));
        element.OnValueChanged += value => entry.Value = value;
        return element;
    }

    private static TextButton BuildUnlockGameButton()
    {
        // Deux temps : un premier appui demande confirmation.
        var button = new TextButton(Texts.Get("MENU_UNLOCK_GAME"), Texts.Get("MENU_UNLOCK_GAME_DESC"));
        // Captured by the handler, so each button keeps its own arming time; -100 ensures the
        // first press only arms.
        float armedAt = -100f;
        button.OnSubmit = () =>
        {
            // When the game cannot run the unlock, only the description changes and the arming
            // time is untouched.
            if (!GameUnlocker.CanRun) { button.DescriptionText.text = Texts.Get("MENU_UNLOCK_GAME_NO_GAME"); return; }
            // A press more than 6 s after arming arms again instead of running; armed at 10, a
            // press at 15 runs and one at 17 re-arms.
            if (UnityEngine.Time.unscaledTime - armedAt > 6f)
            {
                armedAt = UnityEngine.Time.unscaledTime;
                button.ButtonText.text = Texts.Get("MENU_UNLOCK_GAME_CONFIRM");
                button.DescriptionText.text = Texts.Get("MENU_UNLOCK_GAME_CONFIRM_DESC");
                return;
            }
            // Disarmed before running, so any later run again needs two presses.
            armedAt = -100f;
            button.ButtonText.text = Texts.Get("MENU_UNLOCK_GAME");
            try
            {
                string profile = GameUnlocker.Run();
                // Only the file name of the returned profile path is shown.
                button.DescriptionText.text = string.Format(Texts.Get("MENU_UNLOCK_GAME_DONE"), System.IO.Path.GetFileName(profile));
            }
            catch (System.IO.IOException e)
            {
                // IOException is caught first and shows the FAILED text; any other exception falls
                // to the next handler and shows the PARTIAL text.
                Log.Error("Tout débloquer : " + e);
                button.DescriptionText.text = Texts.Get("MENU_UNLOCK_GAME_FAILED");
            }
            catch (System.Exception e)
            {
                Log.Error("Tout débloquer : " + e);
                button.DescriptionText.text = Texts.Get("MENU_UNLOCK_GAME_PARTIAL");
            }
        };
        return button;
    }

    private static ChoiceElement<GodMode> BuildGodModeChoice(PantheonConfig config)
    {
        // Three choices in this order; the model starts at the configured value, and the handler
        // writes changes back to config.GodMode.
        var model = ChoiceModels.ForLocalizedValues(new (GodMode, LocalizedText)[]
        {
            (GodMode.Off, Texts.Get("GOD_MODE_OFF")),
            (GodMode.Immortal, Texts.Get("GOD_MODE_IMMORTAL")),
            (GodMode.Invincible, Texts.Get("GOD_MODE_INVINCIBLE")),
        });
        model.Value = config.GodMode.Value;

        var element = new ChoiceElement<GodMode>(Texts.Get("MENU_GOD_MODE"), model, Texts.Get("MENU_GOD_MODE_DESC"));
        element.OnValueChanged += value => config.GodMode.Value = value;
        return element;
    }
}
