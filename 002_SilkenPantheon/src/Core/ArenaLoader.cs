/*
 * Loads boss scenes through Addressables on demand and unloads only what it loaded itself.
 * EnsureAdditive adds successful handles to the shared Forced list. ReleaseForced empties that
 * list and unloads those scenes, and HasForced tells whether any remain. IsLoaded and Find look
 * only at scenes currently loaded and compare scene names case-insensitively. EnsureAdditive and
 * ReleaseForced are coroutines and must be run as such.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace SilkenPantheon.Core
{
    /// <summary>
    /// Loads a boss's scene additively when it is not already present. Scenes loaded this way
    /// are tracked and released afterwards; scenes that were already loaded are never unloaded
    /// here, and only handles that are still valid are released.
    /// </summary>
    public static class ArenaLoader
    {
        /// <summary>
        /// Holds handles of scenes this class loaded. Scenes present beforehand are never added, so
        /// they are never released here.
        /// </summary>
        private static readonly List<AsyncOperationHandle<SceneInstance>> Forced = new();

        /// <summary>An already-present scene counts, so it is never loaded a second time.</summary>
        public static bool IsLoaded(string sceneName)
        {
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (scene.isLoaded && string.Equals(scene.name, sceneName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>Reports through `done` whether a load was attempted, and the error if it
        /// failed.</summary>
        public static IEnumerator EnsureAdditive(string sceneName, Action<bool, string> done)
        {
            // The callback gets (false, null) when nothing was attempted, (true, message) when the
            // load failed, and (true, null) when the scene loaded and is now tracked.
            if (IsLoaded(sceneName))
            {
                done(false, null);
                yield break;
            }
            // The Addressables key is "Scenes/" plus the name. The scene activates on load, with
            // priority 100.
            AsyncOperationHandle<SceneInstance> op = Addressables.LoadSceneAsync("Scenes/" + sceneName,
                LoadSceneMode.Additive, true, 100);
            yield return op;
            // A failed handle is not tracked, so ReleaseForced never touches it.
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                done(true, op.OperationException?.Message ?? "échec du chargement");
                yield break;
            }
            Forced.Add(op);
            Log.Debug($"Sous-scène {sceneName} chargée de force.");
            done(true, null);
        }

        public static IEnumerator ReleaseForced()
        {
            // The list is copied and then cleared, so a scene loaded while this release runs is
            // kept for the next call.
            AsyncOperationHandle<SceneInstance>[] loaded = Forced.ToArray();
            Forced.Clear();
            // Deactivate first so no mono keeps running through the async release, then release.
            foreach (AsyncOperationHandle<SceneInstance> op in loaded)
            {
                // Skips handles that are already released and scenes that are already gone.
                if (!op.IsValid() || !op.Result.Scene.isLoaded) continue;
                foreach (GameObject root in op.Result.Scene.GetRootGameObjects()) root.SetActive(false);
            }
            foreach (AsyncOperationHandle<SceneInstance> op in loaded)
            {
                // Scenes are unloaded one at a time, waiting for each to finish.
                if (op.IsValid()) yield return Addressables.UnloadSceneAsync(op);
            }
        }

        public static bool HasForced => Forced.Count > 0;

        /// <summary>`path` is "/"-separated from a root object of the named scene; only that
        /// scene is searched, so a root of the same name elsewhere is never picked up.</summary>
        public static GameObject Find(string sceneName, string path)
        {
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded || !string.Equals(scene.name, sceneName, StringComparison.OrdinalIgnoreCase)) continue;
                // Root names and the rest of the path match case-sensitively. If several roots
                // share the first name, each is tried until one resolves the full path.
                string[] parts = path.Split('/');
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    if (root.name != parts[0]) continue;
                    if (parts.Length == 1) return root;
                    Transform t = root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (t != null) return t.gameObject;
                }
            }
            return null;
        }
    }
}
