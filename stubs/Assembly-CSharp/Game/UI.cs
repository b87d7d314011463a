/* Stand-in for the game: the menus' state (UIManager), the cameras (GameCameras, shake managers),
   the player's input actions, the event register and the singleton helpers. */
using System;
using System.Collections.Generic;
using InControl;
using UnityEngine;
using UnityEngine.SceneManagement;

public class UIManager : MonoBehaviour
{
    public static UIManager instance;
    public GlobalEnums.MainMenuState menuState;

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
        OnActiveSceneChanged(default, SceneManager.GetActiveScene());
        SceneManager.activeSceneChanged += OnActiveSceneChanged;
    }

    private void OnDestroy() => SceneManager.activeSceneChanged -= OnActiveSceneChanged;

    /// <summary>The title scene shows the main menu; any other scene closes the menus.</summary>
    void OnActiveSceneChanged(Scene from, Scene to) => menuState = to.name == GameManager.TitleScene
        ? GlobalEnums.MainMenuState.MAIN_MENU : GlobalEnums.MainMenuState.INACTIVE;

    public void UIGoToOptionsMenu() => menuState = GlobalEnums.MainMenuState.OPTIONS_MENU;
    public void UIGoToMainMenu() => menuState = GlobalEnums.MainMenuState.MAIN_MENU;
}

/// <summary>The game's cameras: the world camera under a shake manager, and the HUD camera.</summary>
public class GameCameras : MonoBehaviour
{
    public static GameCameras instance;
    public Camera mainCamera, hudCamera;
    public PlayMakerFSM cameraShakeFSM, hudCanvasSlideOut;
    public CameraShakeManager shakeManager;

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
        var parent = new GameObject("CameraParent");
        parent.transform.SetParent(transform, false);
        shakeManager = parent.AddComponent<CameraShakeManager>();
        mainCamera = Child(parent.transform, "tk2dCamera");
        hudCamera = Child(transform, "HudCamera");
    }

    static Camera Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var cam = go.AddComponent<Camera>();
        cam.orthographic = true;
        return cam;
    }
}

/// <summary>Shakes its camera; each running shake sits in currentShakes until it ends.</summary>
public class CameraShakeManager : MonoBehaviour
{
    private readonly List<object> currentShakes = new List<object>();
    public void CancelShake() => currentShakes.Clear();
}

public static class GlobalSettings
{
    public static class Camera
    {
        public static CameraShakeManager MainCameraShakeManager => GameCameras.instance != null ? GameCameras.instance.shakeManager : null;
    }
}

public class HeroActions : PlayerActionSet
{
    public readonly PlayerAction Up, Down, Jump, Attack, MenuSubmit, MenuCancel;

    public HeroActions()
    {
        Up = CreatePlayerAction("Up");
        Down = CreatePlayerAction("Down");
        Jump = CreatePlayerAction("Jump");
        Attack = CreatePlayerAction("Attack");
        MenuSubmit = CreatePlayerAction("Submit");
        MenuCancel = CreatePlayerAction("Cancel");
    }
}

/// <summary>Holds the player's input actions; it sits on the GameManager's object.</summary>
public class InputHandler : MonoBehaviour
{
    public HeroActions inputActions = new HeroActions();
}

public enum EventRegisterEvents { HealthUpdate }

/// <summary>The game's named events, heard by every state machine waiting for them.</summary>
public static class EventRegister
{
    public static void SendEvent(EventRegisterEvents eventName, GameObject sender) => SendEvent(eventName.ToString(), sender);

    public static void SendEvent(string eventName, GameObject sender)
    {
        foreach (var fsm in UnityEngine.Object.FindObjectsByType<PlayMakerFSM>(FindObjectsSortMode.None)) fsm.SendEvent(eventName);
    }
}

public abstract class ManagerSingleton<T> : MonoBehaviour where T : ManagerSingleton<T>
{
    public static T UnsafeInstance { get; private set; }
    protected virtual void Awake() => UnsafeInstance = (T)this;
}

/// <summary>The area or boss title shown on screen.</summary>
public class AreaTitle : ManagerSingleton<AreaTitle> { }

/// <summary>A blurred backdrop plane; nothing is drawn here, so it has no work to do.</summary>
public class BlurPlane : MonoBehaviour { }
