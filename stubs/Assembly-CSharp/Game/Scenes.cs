/* Stand-in for the game: what its scenes hold: the scene manager, gates and doors
   (TransitionPoint), interactables and their prompt, respawn markers, benches, camera locks and the
   additive sub-scenes a scene asks for. */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GlobalEnums;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

/// <summary>Every scene the game loads has one, on its `_SceneManager` root tagged SceneManager.</summary>
public class CustomSceneManager : MonoBehaviour
{
    public MapZone mapZone;
    public bool manualMapTrigger;
    private SceneObjectPool[] scenePools = new SceneObjectPool[0];

    public static CustomSceneManager Of(Scene scene) =>
        scene.IsValid() ? scene.GetRootGameObjects().FirstOrDefault(r => r.CompareTag("SceneManager"))?.GetComponent<CustomSceneManager>() : null;

    /// <summary>Gives a freshly loaded scene its scene manager, unless its content brought one.</summary>
    public static void EnsureIn(Scene scene)
    {
        if (Of(scene) == null) new GameObject("_SceneManager") { tag = "SceneManager" }.AddComponent<CustomSceneManager>();
    }
}

public class SceneObjectPool { }

/// <summary>A sub-scene loaded beside its scene, e.g. a boss room, and unloaded with it.</summary>
public class SceneAdditiveLoadConditional : MonoBehaviour
{
    public string sceneNameToLoad;
    static readonly List<(string owner, AsyncOperationHandle<SceneInstance> handle)> Loaded = new List<(string, AsyncOperationHandle<SceneInstance>)>();

    static IEnumerable<SceneAdditiveLoadConditional> Pending =>
        FindObjectsByType<SceneAdditiveLoadConditional>(FindObjectsSortMode.None)
            .Where(c => !string.IsNullOrEmpty(c.sceneNameToLoad) && !SceneManager.GetSceneByName(c.sceneNameToLoad).isLoaded);

    public static bool ShouldLoadBoss
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Pending.Any();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IEnumerator LoadAll()
    {
        foreach (var c in Pending.ToList())
        {
            var handle = Addressables.LoadSceneAsync("Scenes/" + c.sceneNameToLoad, LoadSceneMode.Additive);
            Loaded.Add((c.gameObject.scene.name, handle));
            yield return handle;
        }
    }

    public static void Unload(Scene scene, List<AsyncOperationHandle<SceneInstance>> operations)
    {
        foreach (var entry in Loaded.Where(l => l.owner == scene.name).ToList())
        {
            Loaded.Remove(entry);
            if (entry.handle.IsValid()) operations.Add(Addressables.UnloadSceneAsync(entry.handle));
        }
    }
}

/// <summary>Something the hero can use when standing in its trigger: a prompt shows over PromptMarker.</summary>
public abstract class InteractableBase : MonoBehaviour
{
    public enum PromptLabels { Inspect, Enter, Leave, Challenge, OpenPromptText, SpeakPromptText }

    public Transform PromptMarker;
    public PromptLabels InteractLabel { get; set; }
    public bool CanInteract { get; private set; } = true;

    public void EnableInteraction() => CanInteract = true;
    public void DisableInteraction() => CanInteract = false;
    public abstract void Interact();

    /// <summary>True when the hero stands in this interactable's trigger and it accepts interaction.</summary>
    public bool InReach(Vector3 hero)
    {
        var box = GetComponent<Collider2D>();
        return CanInteract && isActiveAndEnabled && box != null && box.enabled
            && box.bounds.Contains(new Vector3(hero.x, hero.y, box.bounds.center.z));
    }
}

public static class InteractManager
{
    public static bool IsPromptVisible =>
        HeroController.instance != null && Object.FindObjectsByType<InteractableBase>(FindObjectsSortMode.None)
            .Any(i => i.InReach(HeroController.instance.transform.position));
}

/// <summary>A gate or door to another scene; using it travels to targetScene at the gate named entryPoint.</summary>
public class TransitionPoint : InteractableBase
{
    public static readonly List<TransitionPoint> TransitionPoints = new List<TransitionPoint>();

    public bool isADoor, dontWalkOutOfDoor, alwaysEnterRight, alwaysEnterLeft;
    public string targetScene, entryPoint;
    public HazardRespawnMarker respawnMarker;
    public UnityEvent OnDoorEnter;
    public GameManager.SceneLoadVisualizations sceneLoadVisualization;
    private bool skipSceneMapCheck;

    private void Awake() => TransitionPoints.Add(this);
    private void OnDestroy() => TransitionPoints.Remove(this);

    public override void Interact()
    {
        OnDoorEnter?.Invoke();
        GameManager.instance.BeginSceneTransition(new GameManager.SceneLoadInfo
            { SceneName = targetScene, EntryGateName = entryPoint, Visualization = sceneLoadVisualization });
    }
}

public class HazardRespawnMarker : MonoBehaviour { }

/// <summary>A named place the hero can come back to (a bench, a return point).</summary>
public class RespawnMarker : MonoBehaviour
{
    public bool respawnFacingRight;
    public TeamCherry.SharedUtils.OverrideFloat customFadeDuration;
    public OverrideMapZone overrideMapZone;
}

public class OverrideMapZone { }

public class RestBench : MonoBehaviour { }

/// <summary>While the hero is in its trigger, the camera keeps within these bounds (a negative bound is no limit).</summary>
public class CameraLockArea : MonoBehaviour
{
    public float cameraXMin = -1f, cameraXMax = -1f, cameraYMin = -1f, cameraYMax = -1f, lookYMin = -1f, lookYMax = -1f;
    public bool preventLookUp, preventLookDown;

    public void GetWorldBounds(ref float xMin, ref float yMin, ref float xMax, ref float yMax, ref float width, ref float height)
    {
        xMin = cameraXMin; yMin = cameraYMin; xMax = cameraXMax; yMax = cameraYMax;
        width = xMax - xMin; height = yMax - yMin;
    }
}
