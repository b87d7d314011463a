/* Stand-in for the game: GameManager (scene transitions, loading and saving slots, return to the
   title menu) and SceneLoad, the staged scene load it runs. */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using GlobalEnums;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Loads scenes additively and saves or loads the player's slot files. A scene change is refused
/// while one is under way, then a staged SceneLoad runs with both of its gates opened at once, the
/// scenes loaded before it are unloaded, pending sub-scenes are loaded, the scene size is read from
/// the active scene's tile map and the hero enters at the named gate, while GameState moves from
/// EXITING_LEVEL through LOADING and ENTERING_LEVEL to PLAYING. Loading a slot replaces
/// PlayerData.instance and SceneData.instance from its JSON before travelling to the respawn scene,
/// and saving writes both back, reporting success or failure through the callback. Returning to the
/// menu can save first, then loads the title scene beside the others, makes it active and unloads
/// the rest.
/// </summary>
public class GameManager : MonoBehaviour
{
    public enum SceneLoadVisualizations { Default }

    public class SceneLoadInfo
    {
        public string SceneName, EntryGateName;
        public SceneLoadVisualizations Visualization;
        public bool AlwaysUnloadUnusedAssets;
    }

    public const string TitleScene = "Menu_Title";

    public static GameManager instance;
    public static bool IsCollectingGarbage;
    public static event Action<SceneLoad> SceneTransitionBegan;

    public HeroController hero_ctrl;
    public InputHandler inputHandler;
    public string sceneName;
    public float sceneWidth, sceneHeight;
    public int profileID;
    public GameState GameState = GameState.MAIN_MENU;
    public bool IsInSceneTransition { get; private set; }
    public bool HasFinishedEnteringScene { get; private set; }

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
        inputHandler = GetComponent<InputHandler>() ?? gameObject.AddComponent<InputHandler>();
        sceneName = SceneManager.GetActiveScene().name;
        ToolItemManager.LoadCrestArt();
        SceneManager.sceneBuilding += CustomSceneManager.EnsureIn;
        SceneManager.activeSceneChanged += OnActiveSceneChanged;
    }

    private void OnDestroy()
    {
        SceneManager.sceneBuilding -= CustomSceneManager.EnsureIn;
        SceneManager.activeSceneChanged -= OnActiveSceneChanged;
    }

    void OnActiveSceneChanged(Scene from, Scene to) => sceneName = to.name;

    public bool IsGamePaused() => Time.timeScale <= 0f;
    public bool IsGameplayScene() => hero_ctrl != null && sceneName != TitleScene;
    public MapZone GetCurrentMapZoneEnum() => CustomSceneManager.Of(SceneManager.GetActiveScene())?.mapZone ?? MapZone.NONE;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginSceneTransition(SceneLoadInfo info)
    {
        if (IsInSceneTransition) return;
        IsInSceneTransition = true;
        HasFinishedEnteringScene = false;
        GameState = GameState.EXITING_LEVEL;
        ScenePreloader.SpawnPreloader(info.SceneName);
        StartCoroutine(Transition(info));
    }

    IEnumerator Transition(SceneLoadInfo info)
    {
        var leaving = Enumerable.Range(0, SceneManager.sceneCount).Select(SceneManager.GetSceneAt).ToList();
        if (hero_ctrl != null) { hero_ctrl.isHeroInPosition = false; hero_ctrl.cState.transitioning = true; }
        var load = new SceneLoad(this, info.SceneName) { IsUnloadAssetsRequired = info.AlwaysUnloadUnusedAssets };
        SceneTransitionBegan?.Invoke(load);
        GameState = GameState.LOADING;
        load.Begin();
        load.IsFetchAllowed = true;
        load.IsActivationAllowed = true;
        while (!load.IsFinished) yield return null;
        foreach (var scene in leaving)
            if (scene.isLoaded && scene != SceneManager.GetActiveScene()) yield return SceneManager.UnloadSceneAsync(scene);
        if (SceneAdditiveLoadConditional.ShouldLoadBoss) yield return SceneAdditiveLoadConditional.LoadAll();
        var map = FindObjectsByType<tk2dTileMap>(FindObjectsSortMode.None).FirstOrDefault(m => m.gameObject.scene == SceneManager.GetActiveScene());
        sceneWidth = map != null ? map.width : 0f;
        sceneHeight = map != null ? map.height : 0f;
        GameState = GameState.ENTERING_LEVEL;
        if (hero_ctrl != null)
        {
            var gate = TransitionPoint.TransitionPoints.FirstOrDefault(p => p != null && p.name == info.EntryGateName);
            if (gate == null) hero_ctrl.PlaceAt(info.EntryGateName);
            yield return hero_ctrl.EnterScene(gate, 0f);
        }
        IsInSceneTransition = false;
        HasFinishedEnteringScene = true;
        GameState = GameState.PLAYING;
    }

    /// <summary>Reads save slot <paramref name="saveSlot"/> and enters the player's respawn point.</summary>
    public void LoadGameFromUI(int saveSlot)
    {
        string path = Platform.Current.SlotPath(saveSlot);
        if (!File.Exists(path)) { Debug.LogError("Save slot " + saveSlot + " not found: " + path); return; }
        var data = SaveDataUtility.DeserializeSaveData<SaveGameData>(File.ReadAllText(path));
        PlayerData.instance = data.playerData;
        SceneData.instance = data.sceneData;
        profileID = saveSlot;
        hero_ctrl = HeroController.instance != null ? HeroController.instance : new GameObject("Hero_Hornet").AddComponent<HeroController>();
        hero_ctrl.gameObject.SetActive(true);
        BeginSceneTransition(new SceneLoadInfo { SceneName = PlayerData.instance.respawnScene, EntryGateName = PlayerData.instance.respawnMarkerName });
    }

    public void SaveGame(Action<bool> callback) => SaveGame(profileID, callback);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame(int saveSlot, Action<bool> ogCallback, bool withAutoSave = false, AutoSaveName autoSaveName = AutoSaveName.NONE)
        => SaveGameData(saveSlot, ogCallback);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameData(int saveSlot, Action<bool> ogCallback)
    {
        bool ok = Write(Platform.Current.SlotPath(saveSlot));
        ogCallback?.Invoke(ok);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateRestorePoint(int saveSlot, AutoSaveName autoSaveName, Action<bool> callback)
        => callback?.Invoke(Write(Path.ChangeExtension(Platform.Current.SlotPath(saveSlot), ".restore")));

    static bool Write(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, SaveDataUtility.SerializeSaveData(new SaveGameData(PlayerData.instance, SceneData.instance), null));
            return true;
        }
        catch (Exception e) { Debug.LogError("Save failed: " + e.Message); return false; }
    }

    /// <summary>Where the player comes back after a death: the temporary respawn point if set, else the bench.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetRespawnInfo(out string scene, out string marker)
    {
        var pd = PlayerData.instance;
        bool temp = !string.IsNullOrEmpty(pd.tempRespawnScene);
        scene = temp ? pd.tempRespawnScene : pd.respawnScene;
        marker = temp ? pd.tempRespawnMarker : pd.respawnMarkerName;
    }

    public IEnumerator ReturnToMainMenu(bool willSave, Action<bool> callback, bool isGameOver = false, bool forceMainMenu = false)
    {
        bool saved = true;
        if (willSave) { bool? answer = null; SaveGame(ok => answer = ok); while (answer == null) yield return null; saved = answer.Value; }
        IsInSceneTransition = true;
        if (hero_ctrl != null) hero_ctrl.gameObject.SetActive(false);
        hero_ctrl = null;
        var leaving = Enumerable.Range(0, SceneManager.sceneCount).Select(SceneManager.GetSceneAt).Where(s => s.isLoaded).ToList();
        yield return SceneManager.LoadSceneAsync(TitleScene, LoadSceneMode.Additive);
        SceneManager.SetActiveScene(SceneManager.GetSceneByName(TitleScene));
        foreach (var scene in leaving) if (scene.isLoaded && scene.name != TitleScene) yield return SceneManager.UnloadSceneAsync(scene);
        GameState = GameState.MAIN_MENU;
        IsInSceneTransition = false;
        callback?.Invoke(saved);
    }
}

/// <summary>One scene load, in stages: fetch, activation, completion; its events mark each stage.</summary>
public class SceneLoad
{
    private readonly MonoBehaviour runner;
    public string TargetSceneName { get; }
    public bool IsFetchAllowed { get; set; }
    public bool IsActivationAllowed { get; set; }
    public bool IsUnloadAssetsRequired { get; set; }
    public bool IsFinished { get; private set; }

    public event Action FetchComplete, WillActivate, ActivationComplete, Complete, StartCalled, Finish;

    public SceneLoad(MonoBehaviour runner, string targetSceneName) { this.runner = runner; TargetSceneName = targetSceneName; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Begin() => runner.StartCoroutine(Run());

    IEnumerator Run()
    {
        while (!IsFetchAllowed) yield return null;
        var op = SceneManager.LoadSceneAsync(TargetSceneName, LoadSceneMode.Additive);
        op.allowSceneActivation = false;
        FetchComplete?.Invoke();
        while (!IsActivationAllowed) yield return null;
        WillActivate?.Invoke();
        op.allowSceneActivation = true;
        yield return op;
        SceneManager.SetActiveScene(Enumerable.Range(0, SceneManager.sceneCount).Select(SceneManager.GetSceneAt).Last(s => s.name == TargetSceneName));
        ActivationComplete?.Invoke();
        if (IsUnloadAssetsRequired) yield return Resources.UnloadUnusedAssets();
        GameManager.IsCollectingGarbage = false;
        Complete?.Invoke();
        yield return null;
        StartCalled?.Invoke();
        IsFinished = true;
        Finish?.Invoke();
    }
}

/// <summary>Prepares the next scene ahead of a transition; scenes here load at once, so there is nothing to prepare.</summary>
public static class ScenePreloader
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnPreloader(string sceneName) { }

    public static void Cleanup() { }
}
