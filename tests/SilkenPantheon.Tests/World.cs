/*
 * The stand-in game booted once for the whole test run, as the game host boots it (the plug-ins
 * created by GameHost.Boot), with its folders under a temporary directory. Tests drive it through
 * the game: save files in the platform's folder, scene content added when a scene loads (a bench
 * in Belltown, a boss in its arena), the player's buttons, and frames run one by one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HutongGames.PlayMaker;
using Newtonsoft.Json.Linq;
using SilkenPantheon.Combat;
using SilkenPantheon.Core;
using SilkenPantheon.Data;
using SilkenPantheon.Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SilkenPantheon.Tests;

[CollectionDefinition(Name)]
public sealed class GameCollection { public const string Name = "game"; }

internal static class World
{
    /// <summary>The folder given to the host; config, saves and outputs live under it.</summary>
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "sp-tests-" + Guid.NewGuid().ToString("N"));
    internal static readonly List<string> Log = new();
    /// <summary>Content a scene gets when it loads by name, as the game's scenes hold it.</summary>
    internal static readonly Dictionary<string, Action<Scene>> Content = new();

    static bool booted;

    internal static void Boot()
    {
        if (booted) return;
        booted = true;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
        // The desktop platform keeps its saves under the user's application data folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "appdata")).FullName);
        BepInEx.Logging.Logger.Listeners.Add(new Listener());
        SceneManager.sceneBuilding += scene => { if (Content.TryGetValue(scene.name, out var fill)) fill(scene); };
        Content["Belltown"] = Belltown;
        GameHost.Boot(Root);
        Frames(2);
    }

    internal static GameManager Gm => GameManager.instance;
    internal static string SaveDir => Path.GetDirectoryName(Platform.Current.SlotPath(1));

    internal static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Assert.True(EngineHost.RunFrame(), "the game quit");
    }

    /// <summary>Runs frames until the condition holds; fails after the limit.</summary>
    internal static void Until(Func<bool> done, string what, int limit = 3600)
    {
        for (int i = 0; !done(); i++)
        {
            if (i == limit) Assert.Fail("not reached: " + what + "\n" + string.Join("\n", Log.Skip(Log.Count - 12)));
            Frames(1);
        }
    }

    internal static bool Settled => !Gm.IsInSceneTransition && Gm.HasFinishedEnteringScene;

    /// <summary>Writes save slot <paramref name="slot"/> (respawning in Belltown) and loads it from the menu.</summary>
    internal static PlayerData LoadSave(int slot, Action<PlayerData> edit = null)
    {
        Boot();
        Until(() => !Gm.IsInSceneTransition, "no transition");
        var pd = new PlayerData { respawnScene = "Belltown", respawnMarkerName = "Bench Marker" };
        edit?.Invoke(pd);
        Directory.CreateDirectory(SaveDir);
        File.WriteAllText(Platform.Current.SlotPath(slot),
            SaveDataUtility.SerializeSaveData(new SaveGameData(pd, new SceneData()), null));
        Gm.LoadGameFromUI(slot);
        Until(() => Settled && Gm.sceneName == pd.respawnScene, "save loaded");
        return PlayerData.instance;
    }

    /// <summary>Quits to the title menu, as the pause menu does.</summary>
    internal static void ToTitle()
    {
        Boot();
        Gm.StartCoroutine(Gm.ReturnToMainMenu(false, null));
        Until(() => Gm.sceneName == GameManager.TitleScene && !Gm.IsInSceneTransition, "title");
    }

    /// <summary>Goes into the hall through the altar's door in Belltown, as the player does.</summary>
    internal static void EnterHall()
    {
        Door("door_silkenPantheon").Interact();
        Until(() => Settled && Gm.sceneName == "SilkenPantheon_Hall", "hall");
    }

    /// <summary>Leaves the hall by its exit door.</summary>
    internal static void LeaveHall()
    {
        Door("door_entry").Interact();
        Until(() => Settled && Gm.sceneName == "Belltown", "Belltown");
    }

    internal static TransitionPoint Door(string name) => TransitionPoint.TransitionPoints.Single(p => p != null && p.name == name);

    /// <summary>An arena scene as the game holds it: its floor, its entry gate and the boss with its health.</summary>
    internal static void Arena(string scene, string gate, string boss, int hp) => Content[scene] = _ =>
    {
        Solid("Floor", new Vector2(40f, 2f), new Vector2(80f, 4f));
        var door = new GameObject(gate);
        door.SetActive(false);
        door.transform.position = new Vector3(70f, 4.9f, 0f);
        door.AddComponent<BoxCollider2D>().isTrigger = true;
        var point = door.AddComponent<TransitionPoint>();
        point.targetScene = "Bone_05";
        point.entryPoint = "left1";
        door.SetActive(true);
        var body = new GameObject(boss);
        body.transform.position = new Vector3(40f, 5.5f, 0f);
        body.AddComponent<HealthManager>().hp = hp;
    };

    internal static HealthManager BossHealth(BossEntry boss) =>
        ArenaLoader.Find(boss.BossScene, boss.boss).GetComponent<HealthManager>();

    /// <summary>Starts a fight from the hall and waits until the boss's hit points are raised.</summary>
    internal static void StartFight(BossEntry boss, Tier tier)
    {
        Assert.True(PantheonFight.Start(boss, tier));
        Until(() => Settled && Gm.sceneName == boss.scene && PantheonFight.LastBossHp.after > 0, "fight under way");
    }

    /// <summary>A fight won: the boss hit, then struck down, and the way back to the hall.</summary>
    internal static void WinFight(BossEntry boss, Tier tier)
    {
        StartFight(boss, tier);
        var health = BossHealth(boss);
        health.Hit(new HitInstance { DamageDealt = 10 });
        Frames(60);
        health.Hit(new HitInstance { DamageDealt = 100000 });
        Until(() => !PantheonFight.Active && Settled && Gm.sceneName == "SilkenPantheon_Hall", "back in the hall");
        Frames(2);
    }

    /// <summary>Belltown: ground under the altar's place and a bench with its bench FSM.</summary>
    static void Belltown(Scene scene)
    {
        Solid("Ground", new Vector2(40f, 2f), new Vector2(80f, 4f));
        var bench = new GameObject("RestBench");
        bench.transform.position = new Vector3(20f, 5.3f, 0f);
        bench.AddComponent<RestBench>();
        bench.AddComponent<PlayMakerFSM>().Fsm = new Fsm
        {
            Name = "Bench Control", StartState = "Idle",
            States = new[]
            {
                new FsmState { Name = "Idle", Transitions = new[] { new FsmTransition { EventName = "SIT", ToState = "Resting" } } },
                new FsmState { Name = "Resting", Transitions = new[] { new FsmTransition { EventName = "LEAVE", ToState = "Idle" } } },
            },
        };
        new GameObject("Bench Marker").AddComponent<RespawnMarker>().transform.position = new Vector3(20f, 5.3f, 0f);
        var statue = new GameObject("Belltown_0030_statue");
        statue.transform.position = new Vector3(60f, 4f, 0.4f);
        statue.AddComponent<SpriteRenderer>().sprite = Blank("Belltown_0030_statue");
    }

    /// <summary>A blank placeholder for a piece of the game's art.</summary>
    internal static Sprite Blank(string name)
    {
        var sprite = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0f));
        sprite.name = name;
        return sprite;
    }

    /// <summary>Terrain (layer 8) with a box collider.</summary>
    static void Solid(string name, Vector2 center, Vector2 size)
    {
        var go = new GameObject(name) { layer = 8 };
        go.transform.position = center;
        go.AddComponent<BoxCollider2D>().size = size;
    }

    /// <summary>Presses and releases one of the player's buttons.</summary>
    internal static void Press(Func<HeroActions, InControl.PlayerAction> button)
    {
        var action = button(Gm.inputHandler.inputActions);
        action.SetState(true);
        Frames(1);
        action.SetState(false);
        Frames(1);
    }

    /// <summary>
    /// Runs the game host in its own process with an automated test (its command line is the
    /// test's switch); returns result.json (null when none was written) and what it printed.
    /// </summary>
    internal static (JObject result, string output) AutoTest(string dir, string scenario, string saves)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "GameHost.dll"), dir, "--frames=20000",
                     "--sp-autotest=" + scenario, "--sp-out=" + dir, saves != null ? "--sp-saves=" + saves : "--sp-none" })
            start.ArgumentList.Add(arg);
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(Root, "appdata");
        using var host = Process.Start(start);
        var error = host.StandardError.ReadToEndAsync();
        string output = host.StandardOutput.ReadToEnd() + error.Result;
        Assert.True(host.WaitForExit(120000), "host still running");
        string file = Path.Combine(dir, "result.json");
        return (File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : null, output);
    }

    sealed class Listener : BepInEx.Logging.ILogListener
    {
        public void LogEvent(object sender, BepInEx.Logging.LogEventArgs e) => Log.Add(e.Level + " " + e.Data);
    }
}
