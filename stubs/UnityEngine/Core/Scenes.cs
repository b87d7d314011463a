/* Stand-in for the Unity engine: scenes (UnityEngine.SceneManagement), Addressables scene loads
   and their operation handles (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement).
   There are no scene files: a loaded scene is empty until a handler of SceneManager.sceneBuilding
   (the game stand-in) fills it by name. */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal sealed class Data { internal string name; internal int handle; internal bool loaded; internal readonly List<GameObject> roots = new List<GameObject>(); }
        internal Data data;
        internal Scene(Data data) { this.data = data; }

        public int handle => data?.handle ?? 0;
        public string name => data?.name;
        public bool isLoaded => data != null && data.loaded;
        public bool IsValid() => data != null && data.loaded;
        public GameObject[] GetRootGameObjects() => data?.roots.ToArray() ?? new GameObject[0];
        public bool Equals(Scene other) => data == other.data;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
    }

    public static class SceneManager
    {
        static readonly List<Scene.Data> loaded = new List<Scene.Data>();
        static Scene.Data active, building;
        static int nextHandle;
        internal static readonly Scene DontDestroyScene = new Scene(new Scene.Data { name = "DontDestroyOnLoad", handle = -1, loaded = true });

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        /// Raised while a loaded scene is being built, so a game can fill it by name; objects
        /// created by the handler go into that scene.
        public static event Action<Scene> sceneBuilding;

        public static int sceneCount => loaded.Count;
        public static Scene GetSceneAt(int index) => new Scene(loaded[index]);
        public static Scene GetActiveScene() => new Scene(active);
        public static Scene GetSceneByName(string name) => new Scene(loaded.FirstOrDefault(d => d.name == name));

        internal static Scene NewObjectScene
        {
            get
            {
                if (building != null) return new Scene(building);
                if (active == null) active = Add("");
                return new Scene(active);
            }
        }

        static Scene.Data Add(string name)
        {
            var d = new Scene.Data { name = name, handle = ++nextHandle, loaded = true };
            loaded.Add(d);
            return d;
        }

        public static Scene CreateScene(string sceneName)
        {
            if (loaded.Any(d => d.name == sceneName)) throw new ArgumentException("A scene named '" + sceneName + "' is already loaded.");
            return new Scene(Add(sceneName));
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            var old = active;
            active = scene.data;
            if (old != active) activeSceneChanged?.Invoke(new Scene(old), scene);
            return true;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Only root GameObjects can be moved to a scene.");
            if (!scene.isLoaded) throw new ArgumentException("The scene is not loaded.");
            Move(go, scene);
        }

        internal static void Move(GameObject go, Scene scene)
        {
            go.homeScene.data?.roots.Remove(go);
            go.homeScene = scene;
            scene.data?.roots.Add(go);
        }

        /// Loads at once (Unity finishes it in the next frame).
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Load(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            Loop.Start(null, LoadLater(op, () => Load(sceneName, mode)));
            return op;
        }

        internal static IEnumerator LoadLater(AsyncOperation op, Action load)
        {
            yield return null;
            while (!op.allowSceneActivation) yield return null;
            load();
            op.isDone = true;
        }

        internal static Scene Load(string sceneName, LoadSceneMode mode)
        {
            var old = active;
            if (mode == LoadSceneMode.Single)
                foreach (var d in loaded.ToList()) Unload(d);
            // Any name loads here, even one that names no scene, and gives an empty scene. Unity
            // logs an error for a scene that is not in the build, and loads nothing.
            var scene = new Scene(Add(sceneName));
            building = scene.data;
            try { sceneBuilding?.Invoke(scene); }
            finally { building = null; }
            if (mode == LoadSceneMode.Single)
            {
                active = scene.data;
                activeSceneChanged?.Invoke(new Scene(old), scene);
            }
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        /// <summary>
        /// This stub raises no event when a scene goes away. Unity raises
        /// SceneManager.sceneUnloaded.
        /// </summary>
        static void Unload(Scene.Data d)
        {
            foreach (var go in d.roots.ToList()) Object.DestroyImmediate(go);
            d.loaded = false;
            loaded.Remove(d);
            if (active == d) active = null;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.isLoaded || loaded.Count == 1) return null;
            var op = new AsyncOperation();
            Loop.Start(null, LoadLater(op, () => UnloadNow(scene)));
            return op;
        }

        internal static void UnloadNow(Scene scene)
        {
            if (!scene.isLoaded) return;
            bool wasActive = active == scene.data;
            Unload(scene.data);
            if (wasActive && loaded.Count > 0) SetActiveScene(new Scene(loaded[0]));
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// Yielded in a coroutine, it waits until the operation ends.
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal sealed class State { internal TObject result; internal AsyncOperationStatus status; internal Exception error; internal bool released; }
        internal State state;

        public bool IsValid() => state != null && !state.released;
        public AsyncOperationStatus Status => state?.status ?? AsyncOperationStatus.None;
        public TObject Result => state != null ? state.result : default;
        public Exception OperationException => state?.error;

        internal static AsyncOperationHandle<TObject> Run(Func<TObject> work)
        {
            var handle = new AsyncOperationHandle<TObject> { state = new State() };
            Loop.Start(null, handle.Later(work));
            return handle;
        }

        IEnumerator Later(Func<TObject> work)
        {
            yield return null;
            try { state.result = work(); state.status = AsyncOperationStatus.Succeeded; }
            catch (Exception e) { Debug.LogException(e); state.error = e; state.status = AsyncOperationStatus.Failed; }
        }

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => Status == AsyncOperationStatus.None;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
        public Scene Scene { get; internal set; }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// The key is a scene's address, "Scenes/" plus its name; the scene loads on the next frame.
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100)
        {
            string name = key.ToString();
            name = name.Substring(name.LastIndexOf('/') + 1);
            return AsyncOperationHandle<SceneInstance>.Run(() => new SceneInstance { Scene = SceneManager.Load(name, loadMode) });
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle<SceneInstance> handle, bool autoReleaseHandle = true) =>
            AsyncOperationHandle<SceneInstance>.Run(() =>
            {
                SceneManager.UnloadNow(handle.Result.Scene);
                if (autoReleaseHandle) handle.state.released = true;
                return handle.Result;
            });
    }
}
