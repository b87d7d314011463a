/*
 * The game host: does the game's and BepInEx's part for the mod, with the stand-ins. Boot creates
 * the game's kept singletons (GameManager, UIManager, PlayerData, HeroController, GameCameras),
 * opens the title scene (the UIManager at the main menu), creates each [BepInPlugin] type of
 * Silksong.ModMenu.dll and then of SilkenPantheon.dll as BepInEx does (config under
 * <folder>/BepInEx/config, each plug-in on its own kept GameObject), and only then the desktop
 * platform, so the mod's test sandbox sees its Awake. Run plays frames until Application.Quit()
 * or the frame limit. The plug-ins read the host's command line themselves (--sp-autotest=...,
 * --sp-saves=..., --sp-out=...).
 *
 *   GameHost [FOLDER] [--frames=N] [--sp-...]
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SilkenPantheon.Host;

/// <summary>Starts the stand-in game with the plug-ins loaded, then runs its frames.</summary>
public static class GameHost
{
    /// <summary>The plug-in DLLs, in the order BepInEx loads them here.</summary>
    private static readonly string[] PluginAssemblies = { "Silksong.ModMenu", "SilkenPantheon" };

    /// <summary>Ten minutes of game time at 60 frames a second.</summary>
    public const int DefaultFrameLimit = 36000;

    /// <summary>GameHost [FOLDER] [--frames=N]: boots with the config under FOLDER (else beside the program), then runs.</summary>
    public static int Main(string[] args)
    {
        string folder = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)) ?? AppContext.BaseDirectory;
        string? frames = args.FirstOrDefault(a => a.StartsWith("--frames=", StringComparison.Ordinal));
        Logger.Listeners.Add(new ConsoleLogListener());
        Boot(folder);
        int limit = frames != null ? int.Parse(frames.Substring("--frames=".Length)) : DefaultFrameLimit;
        int ran = Run(limit);
        Console.WriteLine($"Hôte : {ran} images jouées, {(ran < limit ? "le jeu a quitté" : "limite atteinte")}.");
        return 0;
    }

    /// <summary>
    /// Creates the game's singletons, opens the title scene, then creates every plug-in and the platform.
    /// The config files go to <paramref name="gameFolder"/>/BepInEx/config.
    /// </summary>
    public static void Boot(string gameFolder)
    {
        Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
        new GameObject("GameManager").AddComponent<GameManager>();
        new GameObject("UIManager").AddComponent<UIManager>();
        PlayerData.instance = new PlayerData();
        new GameObject("Hero_Hornet").AddComponent<HeroController>();
        new GameObject("_GameCameras").AddComponent<GameCameras>();
        SceneManager.LoadScene(GameManager.TitleScene);
        foreach (string name in PluginAssemblies)
            foreach (var type in Assembly.Load(name).GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin)) && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                var go = new GameObject(type.FullName);
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent(type);
            }
        UnityEngine.Object.DontDestroyOnLoad(new GameObject("Platform").AddComponent<DesktopPlatform>());
    }

    /// <summary>Runs frames until the game quits or <paramref name="frameLimit"/> frames; returns how many ran.</summary>
    public static int Run(int frameLimit)
    {
        int ran = 0;
        while (ran < frameLimit && EngineHost.RunFrame()) ran++;
        return ran;
    }
}
