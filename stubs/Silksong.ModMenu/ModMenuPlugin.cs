/*
 * Stand-in for the Silksong.ModMenu plug-in, a BepInEx plug-in itself: it owns the "Mods" button
 * of the game's options menu. Submitting that button shows a Mods screen that lists the custom
 * element of each live plug-in implementing IModMenuCustomElement. Nothing is drawn.
 */
using System.Linq;
using BepInEx;
using Silksong.ModMenu.Elements;
using Silksong.ModMenu.Screens;
using UnityEngine;

namespace Silksong.ModMenu
{
    [BepInPlugin("Silksong.ModMenu", "Mod Menu", "1.0.0")]
    public class ModMenuPlugin : BaseUnityPlugin
    {
        private static ModMenuPlugin instance;
        private TextButton modOptionsButton;

        private void Awake()
        {
            instance = this;
            modOptionsButton = new TextButton("Mods", "") { OnSubmit = () => MenuScreenNavigation.Show(BuildModsScreen()) };
        }

        private static SimpleMenuScreen BuildModsScreen()
        {
            var screen = new SimpleMenuScreen("Mods");
            foreach (var plugin in FindObjectsByType<BaseUnityPlugin>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).OfType<Plugin.IModMenuCustomElement>())
                screen.Add(plugin.BuildCustomElement());
            return screen;
        }
    }
}

namespace Silksong.ModMenu.Plugin
{
    /// <summary>A plug-in that supplies its own entry for the Mods screen.</summary>
    public interface IModMenuCustomElement
    {
        SelectableElement BuildCustomElement();
    }
}
