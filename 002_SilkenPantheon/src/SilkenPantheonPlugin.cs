/*
 * The plug-in class that BepInEx creates: the mod's start. Awake binds the settings in the
 * plug-in's config file, starts the log, then installs every hook in order: the test sandbox
 * first (it must see the platform's Awake), the fight engine, the hall's save guard and scene
 * loader, the Bellhart altar, and the automated test when one is asked for on the command line.
 * It then loads the boss list and checks that every act and every boss variant has its text. The
 * plug-in also hands the mod menu a button that opens the settings screen.
 */
using BepInEx;
using HarmonyLib;
using SilkenPantheon.Bellhart;
using SilkenPantheon.Combat;
using SilkenPantheon.Core;
using SilkenPantheon.Data;
using SilkenPantheon.Hall;
using SilkenPantheon.Testing;
using SilkenPantheon.UI;
using Silksong.ModMenu.Elements;
using Silksong.ModMenu.Plugin;
using Silksong.ModMenu.Screens;
using System.Linq;

namespace SilkenPantheon;

/// <summary>
/// Le plug-in du Panthéon de Soie, chargé par BepInEx.
/// </summary>
[BepInPlugin(Guid, "Silken Pantheon", "1.0.0")]
public sealed class SilkenPantheonPlugin : BaseUnityPlugin, IModMenuCustomElement
{
    /// <summary>Also the config file's name, which the launcher deletes on uninstall.</summary>
    public const string Guid = "io.github.jalvilia.silkenpantheon";

    /// <summary>The loaded plug-in; null before Awake.</summary>
    public static SilkenPantheonPlugin? Instance { get; private set; }

    /// <summary>The mod's options, bound in this plug-in's config file.</summary>
    public PantheonConfig Settings { get; private set; } = null!;

    private void Awake()
    {
        Instance = this;
        Settings = new PantheonConfig(Config);
        Log.Init(Logger, Settings);

        var harmony = new Harmony(Guid);
        TestSandbox.Init(harmony);
        PantheonFight.Init(harmony);
        HallSession.Init(harmony);
        HallSceneLoader.Patch(harmony);
        BellhartAltar.Init();
        AutoTest.StartIfRequested(gameObject);

        // Un texte absent se verrait en jeu sous la forme « [CLÉ] » : on le signale au démarrage.
        var needed = HallLayout.Acts.Select(act => "FLOOR_" + act)
            .Concat(BossRegistry.All.Where(b => !string.IsNullOrEmpty(b.variant)).Select(b => "VARIANT_" + b.variant));
        foreach (string key in needed.Except(Texts.Keys))
            Log.Error($"Texte manquant : {key}");
        Log.Info($"Panthéon de Soie chargé : {BossRegistry.All.Count} boss.");
    }

    /// <summary>The mod's entry in the mod menu: a button that opens the settings screen.</summary>
    public SelectableElement BuildCustomElement()
    {
        var button = new TextButton(Texts.Get("MOD_NAME"), "");
        button.OnSubmit = () => MenuScreenNavigation.Show(SettingsMenu.Build(Settings));
        return button;
    }
}
