/* Stand-in for the Unity engine: the base Object (name, null once destroyed, Destroy at the end of
   the frame, Instantiate copying a hierarchy, searches over live objects), Resources and the enums
   the searches take. */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        static int nextId;
        readonly int id = ++nextId;
        internal bool dead;
        string objectName;

        public Object() { Live.Add(this); }

        public virtual string name { get => objectName ?? ""; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && dead;
        public override int GetHashCode() => id;

        static bool Alive(Object o) => (object)o != null && !o.dead;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();
        public static void Destroy(Object obj, float t = 0f) { if (Alive(obj)) Doomed.Add((obj, Time.time + t)); }
        /// <summary>
        /// The allowDestroyingAssets argument is ignored here, and any live object is killed at
        /// once. Unity refuses to destroy an asset unless that flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) { if (Alive(obj)) obj.Kill(); }
        internal virtual void Kill() { dead = true; Live.Remove(this); }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // This stub moves the whole root of the hierarchy, even when the target is a child.
            // Unity only accepts root GameObjects, or components on them, and just logs a warning
            // for a child.
            if (go != null) SceneManagement.SceneManager.Move(go.transform.root.gameObject, SceneManagement.SceneManager.DontDestroyScene);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent);

        /// Copies a hierarchy and its components; references inside it point to the copies. The
        /// copy keeps the original's world pose, or its local pose under the given parent.
        static Object Copy(Object original, Transform parent)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject.cloning = true;
            GameObject go;
            try
            {
                go = GameObject.CloneTree(srcGo, map);
                go.name = srcGo.name + "(Clone)";
                foreach (var pair in map.ToList())
                    if (pair.Key is Component src) CopyFields(src, (Component)pair.Value, map);
                if (parent == null) { go.transform.localPosition = srcGo.transform.position; go.transform.localRotation = srcGo.transform.rotation; }
                else go.transform.SetParent(parent, false);
            }
            finally { GameObject.cloning = false; }
            GameObject.Wake(go);
            return original is Component c ? map[c] : go;
        }

        /// <summary>
        /// This stub copies every instance field down to Component level, private ones included,
        /// and skips only readonly and NonSerialized fields. A list or array that holds no
        /// hierarchy member stays shared with the original. Unity copies only serialized fields,
        /// and it gives the clone its own copies of serialized lists.
        /// </summary>
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour b) ((Behaviour)dst).enabled = b.enabled;
            for (var t = src.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    var v = f.GetValue(src);
                    if (v is Object o && map.TryGetValue(o, out var m)) v = m;
                    else if (v is IList list && !(v is Array) && list.Cast<object>().Any(e => e is Object eo && map.ContainsKey(eo)))
                    {
                        var copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out var em) ? em : e);
                        v = copy;
                    }
                    else if (v is Array arr && arr.Cast<object>().Any(e => e is Object eo && map.ContainsKey(eo)))
                    {
                        var copy = (Array)arr.Clone();
                        for (int i = 0; i < copy.Length; i++) if (copy.GetValue(i) is Object eo && map.TryGetValue(eo, out var em)) copy.SetValue(em, i);
                        v = copy;
                    }
                    f.SetValue(dst, v);
                }
        }

        static IEnumerable<T> InScenes<T>(bool inactive) where T : Object =>
            Live.OfType<T>().Where(o => (o as GameObject ?? (o as Component)?.gameObject) is GameObject g && g.scene.IsValid() && (inactive || g.activeInHierarchy));

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => InScenes<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            InScenes<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => InScenes<T>(false).FirstOrDefault();
        internal static T[] AllOf<T>() where T : Object => Live.OfType<T>().ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllOf<T>();
        /// <summary>
        /// This stub unloads nothing and returns an operation that is already done. Unity frees
        /// unreferenced assets over the following frames.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => AsyncOperation.Done();
    }
}
