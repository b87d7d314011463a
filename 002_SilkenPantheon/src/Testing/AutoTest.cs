/*
 * Reads a scenario name from the command line, attaches this component to a host object, resets
 * the player's settings in memory and runs the chosen scenario from Start. Scenarios are nested
 * coroutines. Start drives them with its own stack, so any step that yields an IEnumerator runs to
 * completion in place, and an exception at any level becomes a failure. Shared helpers wait for
 * the main menu, load a save slot only after checking that the save folder is the sandbox, change
 * scenes, take screenshots and collect game log errors. Every helper reports through Step and
 * Fail, whose lists Finish writes to result.json before the game quits.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SilkenPantheon.Testing;

/// <summary>
/// Scénarios d'auto-test lancés au démarrage du jeu par la commande <c>--sp-autotest</c>.
/// Ils parcourent les chemins d'interface et vérifient les nouvelles images.
/// Le résultat est écrit dans result.json, puis le jeu est fermé.
/// </summary>
internal sealed class AutoTest : MonoBehaviour
{
    /// <summary>
    /// Messages from Step and Fail, kept in call order; Finish writes them as the steps and
    /// failures arrays, and a single entry in failures makes the run fail.
    /// </summary>
    private readonly List<string> steps = new();
    private readonly List<string> failures = new();
    private string scenario = "";
    private string outDir = "";
    private string? only;
    /// <summary>
    /// Set from --sp-scene= and --sp-gate=, or an empty string when the switch is absent, and
    /// passed unchanged to the scenarios that take a scene and a gate.
    /// </summary>
    private string? sceneArg = "";
    private string? gateArg = "";

    /// <summary>
    /// Scenarios check this after each awaited helper and stop early, because a helper that fails
    /// only records the failure and returns.
    /// </summary>
    internal bool Failed => failures.Count > 0;
    internal string OutDir => outDir;
    internal int FailureCount => failures.Count;

    /// <summary>
    /// Does nothing unless an argument starts with --sp-autotest=. The settings are reset before
    /// the component is added, so the scenario started from Start already sees the test values.
    /// </summary>
    internal static void StartIfRequested(GameObject host)
    {
        string[] args = System.Environment.GetCommandLineArgs();
        string? scenario = ReadArg(args, "--sp-autotest=");
        if (scenario is null) return;

        // Les tests pilotent des réglages : ceux du joueur sont ramenés aux valeurs
        // attendues sans être enregistrés.
        var plugin = SilkenPantheonPlugin.Instance;
        if (plugin != null)
        {
            plugin.Config.SaveOnConfigSet = false;   // pas d'écriture sur le disque
            var settings = plugin.Settings;
            // God mode off, statues locked and the timer hidden are the baseline that the
            // scenarios expect, whatever the player had chosen.
            settings.GodMode.Value = Core.GodMode.Off;
            settings.UnlockAllStatues.Value = false;
            settings.ShowFightTimer.Value = false;
            Core.Log.Info("Réglages du joueur isolés pour le test (valeurs par défaut, fichier non modifié).");
        }

        var test = host.AddComponent<AutoTest>();
        test.scenario = scenario;
        // Output goes to --sp-out= when given, otherwise to a folder under the persistent data
        // path; it is created here so captures and result.json can be written without further
        // checks.
        test.outDir = ReadArg(args, "--sp-out=")
                    ?? Path.Combine(Application.persistentDataPath, "silkenpantheon-tests");
        // Left null when the switch is absent; sheet splits it on commas and object-plan receives
        // an empty string in place of null, while the other scenarios get it as is.
        test.only = ReadArg(args, "--sp-only=");
        test.sceneArg = ReadArg(args, "--sp-scene=") ?? "";
        test.gateArg = ReadArg(args, "--sp-gate=") ?? "";
        Directory.CreateDirectory(test.outDir);
        Core.Log.Info($"Test automatique « {test.scenario} » → {test.outDir}");
    }

    /// <summary>
    /// Returns the text after the first argument that starts with the prefix, compared ordinally
    /// and case-sensitively, with surrounding double quotes trimmed, or null if none matches.
    /// Example: --sp-only="a,b" gives a,b. If a switch is repeated, only the first one counts.
    /// </summary>
    private static string? ReadArg(string[] args, string prefix) =>
        args.FirstOrDefault(a => a.StartsWith(prefix, System.StringComparison.Ordinal))?[prefix.Length..].Trim('"');

    /// <summary>
    /// Both limits count unscaled seconds, so a paused game does not stop the clock.
    /// </summary>
    private const float MainMenuTimeoutSeconds = 120f;
    private const float LoadSaveTimeoutSeconds = 120f;

    private IEnumerator Start()
    {
        Application.runInBackground = true;          // une fenêtre au second plan ralentit ou gèle la boucle
        AudioListener.volume = 0f;

        // An unknown name selects UnknownScenario, which records one failure, so Finish still
        // writes a result and the game still closes.
        var run = scenario switch
        {
            "menu" => MenuScenario(),
            "inventory" => InventoryScenario.Run(this, only),
            "survey" => SurveyScenario.Run(this, sceneArg, gateArg),
            "altar" => AltarScenario.Run(this),
            "map" => MapScenario.Run(this, sceneArg, gateArg),
            "sheet" => SheetScenario.Run(this, sceneArg, gateArg, (only ?? "").Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)),
            "hall" => HallScenario.Run(this),
            "hall-quit" => HallScenario.RunQuit(this),
            "hall-tour" => HallScenario.RunTour(this),
            "hall-walk" => HallWalkScenario.Run(this),
            "hall-bench" => HallBenchScenario.Run(this),
            "hall-ride" => HallRideScenario.Run(this),
            "jump-probe" => JumpProbeScenario.Run(this),
            "statues" => StatueScenario.Run(this),
            "fight" => FightScenario.Run(this, only),
            "arrivals" => ArrivalsScenario.Run(this, only),
            "godmode" => GodModeScenario.Run(this, only),
            "unlock" => UnlockScenario.Run(this),
            "emblems" => EmblemScenario.Run(this),
            "fonts" => FontScenario.Run(this),
            "gallery" => GalleryScenario.Run(this, sceneArg, gateArg, only),
            "object-plan" => ObjectPlanScenario.Run(this, sceneArg, gateArg, only ?? ""),
            _ => UnknownScenario()
        };
        // Steps through the nested coroutines by hand. When a step yields an IEnumerator, it is
        // pushed and advanced first, and its parent resumes only after it is exhausted and popped.
        // Other yielded values, such as WaitForSecondsRealtime or null, are passed up to Unity.
        // Only MoveNext and Current sit inside the try, because C# forbids yield return inside a
        // try that has a catch. An exception at any depth therefore records a failure and ends the
        // loop.
        var stack = new Stack<IEnumerator>();
        stack.Push(run);
        while (stack.Count > 0)
        {
            object current;
            try
            {
                if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                current = stack.Peek().Current;
            }
            catch (System.Exception e) { Fail($"exception : {e}"); break; }
            if (current is IEnumerator inner) stack.Push(inner);
            else yield return current;
        }

        // Reached after a normal end and after a caught exception alike, so the verdict is written
        // in both cases.
        Finish();
    }

    private IEnumerator UnknownScenario()
    {
        Fail($"scénario inconnu : {scenario}");
        yield break;
    }

    /// <summary>
    /// Polls once per frame until the UIManager reports the main menu. After 120 s it records a
    /// failure and ends without the success step.
    /// </summary>
    internal IEnumerator WaitForMainMenu()
    {
        float waited = 0f;
        while (!IsAtMainMenu())
        {
            if (waited > MainMenuTimeoutSeconds) { Fail($"menu principal non atteint après {MainMenuTimeoutSeconds} s"); yield break; }
            waited += Time.unscaledDeltaTime;   // le temps du jeu est figé par la pause
            yield return null;
        }
        Step($"menu principal atteint en {waited:0.0} s");
    }

    /// <summary>
    /// Refuses to load unless TestSandbox is active and the desktop platform's private save folder,
    /// read through Harmony's Traverse, has the same full path as the sandbox folder, compared
    /// without case. On any other platform the folder is null and the load is cancelled, so
    /// LoadGameFromUI is reached only when the two folders match. After loading, it waits until a
    /// hero exists, no transition is running, the scene has finished entering and the state is
    /// PLAYING, then lets two more real seconds pass.
    /// </summary>
    internal IEnumerator LoadSaveSlot(int slot)
    {
        yield return WaitForMainMenu();
        if (Failed) yield break;
        yield return new WaitForSecondsRealtime(2f);
        string? saveDir = Platform.Current is DesktopPlatform desktop
            ? Traverse.Create(desktop).Field("saveDirPath").GetValue<string>()
            : null;
        if (!TestSandbox.Active || saveDir is null
            || !string.Equals(Path.GetFullPath(saveDir), Path.GetFullPath(TestSandbox.SaveDir),
                System.StringComparison.OrdinalIgnoreCase))
        {
            Fail($"bac à sable inactif (dossier de la plateforme : {saveDir ?? "inconnu"}) : chargement annulé");
            yield break;
        }
        Step($"bac à sable vérifié : {saveDir}");
        var gm = GameManager.instance;
        gm.LoadGameFromUI(slot);
        float waited = 0f;
        while (gm.hero_ctrl == null || gm.IsInSceneTransition || !gm.HasFinishedEnteringScene
               || gm.GameState != GlobalEnums.GameState.PLAYING)
        {
            if (waited > LoadSaveTimeoutSeconds) { Fail($"partie {slot} non chargée après {LoadSaveTimeoutSeconds} s (état : {gm.GameState})"); yield break; }
            waited += Time.unscaledDeltaTime;
            yield return null;
        }
        Step($"partie {slot} chargée dans {gm.sceneName} en {waited:0.0} s");
        yield return new WaitForSecondsRealtime(2f);
    }

    /// <summary>
    /// Starts a transition into the scene through the named entry gate. It then polls until the
    /// transition is over and that scene has been entered, or until the timeout, 60 s by default,
    /// runs out. LastTransitionSeconds is set only on success, so after a failure it keeps the
    /// previous value.
    /// </summary>
    internal IEnumerator GoToScene(string scene, string gate, float timeout = 60f)
    {
        var gm = GameManager.instance;
        gm.BeginSceneTransition(new GameManager.SceneLoadInfo
        {
            SceneName = scene,
            EntryGateName = gate,
            Visualization = GameManager.SceneLoadVisualizations.Default,
            AlwaysUnloadUnusedAssets = true,
        });
        float waited = 0f;
        yield return null;
        while ((gm.IsInSceneTransition || !gm.HasFinishedEnteringScene || gm.sceneName != scene) && waited < timeout)
        {
            waited += Time.unscaledDeltaTime; yield return null;
        }
        if (gm.sceneName != scene || !gm.HasFinishedEnteringScene)
        { Fail($"scène {scene} non atteinte (actuelle : {gm.sceneName})"); yield break; }
        LastTransitionSeconds = waited;
    }

    /// <summary>Surveille le journal du jeu pendant une manœuvre : un geste qui casse
    /// une mécanique laisse une trace même quand l'image reste juste.</summary>
    internal void WatchGameErrors(bool on)
    {
        // Calls must come in pairs. True clears earlier entries and subscribes; false unsubscribes
        // and reports what was collected. A second true without a false adds the handler again,
        // and each message is then recorded twice.
        if (on)
        {
            gameErrors.Clear();
            Application.logMessageReceived += OnGameLog;
            return;
        }
        Application.logMessageReceived -= OnGameLog;
        foreach (string e in gameErrors)
        {
            // Each entry begins with the LogType name added in OnGameLog. Warning entries are
            // therefore reported as steps, while Error, Assert and Exception entries become
            // failures.
            if (e.StartsWith("Warning", System.StringComparison.Ordinal)) Step($"avertissement du jeu : {e}");
            else Fail($"erreur du jeu : {e}");
        }
        Step($"journal du jeu surveillé : {gameErrors.Count} erreur(s) ou avertissement(s)");
    }

    private void OnGameLog(string condition, string stackTrace, LogType type)
    {
        // Plain Log messages are ignored, and collection stops at 50 entries, so a flood of errors
        // cannot grow the list any further.
        if (type == LogType.Log || gameErrors.Count >= 50) return;
        // Messages connus du jeu de base, sans rapport avec la manœuvre : on les écarte du compte.
        if (System.Array.IndexOf(VanillaNoise, condition) >= 0
            || CoralSwimmerNoise.IsMatch(condition) || WindRegionNoise.IsMatch(condition)) return;
        // Only the first line of the stack trace is kept; an empty trace gives an empty string
        // here.
        string first = stackTrace.Split('\n')[0];
        gameErrors.Add($"{type}: {condition} ({first})");
    }

    private readonly List<string> gameErrors = new();
    internal float LastTransitionSeconds { get; private set; }

    /// <summary>
    /// Exact texts, compared whole through Array.IndexOf; a message that differs by even one
    /// character is still counted.
    /// </summary>
    private static readonly string[] VanillaNoise =
    {
        "Cannot set the parent of the GameObject 'Home' while activating or deactivating the parent GameObject 'Bone Circler Vicious'.",
        "Cannot set the parent of the GameObject 'Trapdoor L' while activating or deactivating the parent GameObject 'Tormented Trobbio'.",
        "Cannot set the parent of the GameObject 'Trapdoor R' while activating or deactivating the parent GameObject 'Tormented Trobbio'.",
    };

    /// <summary>
    /// Anchored at both ends. It accepts either child name, and a parent name with or without a
    /// copy suffix such as " (2)".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex CoralSwimmerNoise =
        new(@"^Cannot set the parent of the GameObject '(Patrol Point|Start Point)' while activating or deactivating the parent GameObject 'Coral Swimmer Small( \(\d+\))?'\.$");

    /// <summary>
    /// Matches the inactive-object message whether or not the region's name ends in (Clone).
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex WindRegionNoise =
        new(@"^Coroutine couldn't be started because the the game object 'Camera Wind Region(\(Clone\))?' is inactive!$");

    /// <summary>
    /// Visits the main menu, Options, Mods and the mod's settings screen, taking a capture at each,
    /// then backs out and checks that the main menu is reached again. Capture names are numbered 01
    /// to 05, so the images sort in the order they were taken.
    /// </summary>
    private IEnumerator MenuScenario()
    {
        yield return WaitForMainMenu();
        if (Failed) yield break;

        // 1. Menu principal.
        yield return new WaitForSecondsRealtime(3f);
        yield return Capture("01-menu-principal");

        // 2. Menu des mods.
        var plugin = SilkenPantheonPlugin.Instance;
        if (plugin == null) { Fail("plugin absent"); yield break; }

        FindUiManager().UIGoToOptionsMenu();
        yield return new WaitForSecondsRealtime(1.5f);
        yield return Capture("02-options");

        if (!OpenModsMenu()) yield break;
        yield return new WaitForSecondsRealtime(1.5f);
        yield return Capture("03-mods");

        // 3. Réglages de l'enrichissement.
        Silksong.ModMenu.Screens.MenuScreenNavigation.Show(SilkenPantheon.UI.SettingsMenu.Build(plugin.Settings));
        Step("écran de réglages ouvert");
        yield return new WaitForSecondsRealtime(1.5f);
        yield return Capture("04-reglages");

        // 4. Retour au menu principal.
        Silksong.ModMenu.Screens.MenuScreenNavigation.GoBackWhile(_ => true);
        yield return new WaitForSecondsRealtime(1.5f);
        FindUiManager().UIGoToMainMenu();
        yield return new WaitForSecondsRealtime(1.5f);
        // The last capture is taken even after this failure, so the image shows where navigation
        // stopped.
        if (!IsAtMainMenu()) Fail("retour au menu principal impossible");
        yield return Capture("05-retour-menu");
    }

    /// <summary>Le bouton « Mods » est privé dans le menu des mods : on passe par son champ.</summary>
    private bool OpenModsMenu()
    {
        // Reads the static instance field, then the button field from that instance, through
        // reflection. The flags cover both static and instance members, so one set serves both
        // lookups. A missing button, or one without a submit handler, is reported as a failure and
        // returns false, which ends MenuScenario.
        var type = typeof(Silksong.ModMenu.ModMenuPlugin);
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static;
        object? instance = type.GetField("instance", flags)?.GetValue(null);
        var button = type.GetField("modOptionsButton", flags)?.GetValue(instance) as Silksong.ModMenu.Elements.TextButton;
        if (button is null || button.OnSubmit is null)
        {
            Fail("bouton Mods introuvable dans le menu Options");
            return false;
        }
        button.OnSubmit.Invoke();
        Step("menu Mods ouvert");
        return true;
    }

    /// <summary>
    /// Searches the loaded objects on every call; IsAtMainMenu still tests for null because none
    /// may be loaded yet.
    /// </summary>
    private static UIManager FindUiManager() => Object.FindAnyObjectByType<UIManager>()!;

    private static bool IsAtMainMenu()
    {
        var ui = FindUiManager();
        return ui != null && ui.menuState == GlobalEnums.MainMenuState.MAIN_MENU;
    }

    /// <summary>
    /// Waits for the end of the frame so the screenshot holds the rendered image. It writes the
    /// image as name.png in the output folder, then hands the texture to the optional callback
    /// before finally destroys it, so the callback must not keep the texture. Any exception,
    /// including one from the callback, becomes a failure and the scenario goes on.
    /// </summary>
    internal IEnumerator Capture(string name, System.Action<Texture2D>? inspect = null)
    {
        yield return new WaitForEndOfFrame();
        Texture2D? shot = null;
        try
        {
            shot = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(outDir, name + ".png"), shot.EncodeToPNG());
            inspect?.Invoke(shot);
        }
        catch (System.Exception e) { Fail($"capture {name} : " + e.Message); }
        finally { if (shot != null) Object.Destroy(shot); }
    }
    /// <summary>
    /// Both also write to the mod's log, so the log shows the same sequence as result.json.
    /// </summary>
    internal void Step(string message) { steps.Add(message); Core.Log.Info("[test] " + message); }
    internal void Fail(string message) { failures.Add(message); Core.Log.Error("[test] ÉCHEC : " + message); }

    /// <summary>
    /// Builds the JSON text by hand, escaping every message through Quote. ok is true only when no
    /// failure was recorded. The file is written before Application.Quit, so it exists by the time
    /// the process ends.
    /// </summary>
    private void Finish()
    {
        string result = "{\n"
                        + $"  \"scenario\": {Quote(scenario)},\n"
                        + $"  \"ok\": {(failures.Count == 0 ? "true" : "false")},\n"
                        + "  \"steps\": [\n    " + string.Join(",\n    ", steps.Select(Quote)) + "\n  ],\n"
                        + "  \"failures\": [\n    " + string.Join(",\n    ", failures.Select(Quote)) + "\n  ]\n}\n";
        File.WriteAllText(Path.Combine(outDir, "result.json"), result);
        Core.Log.Info("[test] terminé, fermeture du jeu.");
        Application.Quit();
    }

    /// <summary>
    /// Backslashes are escaped first, so the ones added for quotes and newlines are not doubled
    /// again; carriage returns are dropped. Example: say "x" becomes "say \"x\"".
    /// </summary>
    private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "") + "\"";
}
