/* Stand-in for the Unity engine: GameObject, with its components, active flag, layer, tag and
   scene, and the enable/disable messages that follow changes of the hierarchy's active state. */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Scene homeScene;
        bool active = true;
        internal bool shownActive;
        Transform tr;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components) : this(name, false, components) { }

        GameObject(string name, bool quiet, Type[] types)
        {
            this.name = name;
            var trType = types.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            tr = (Transform)Attach(trType);
            SceneManager.Move(this, SceneManager.NewObjectScene);
            if (quiet) return;
            shownActive = true;
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => tr;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, and no list of defined tags exists. Unity throws
        /// when a tag that is not defined is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (tr.parent == null || tr.parent.gameObject.activeInHierarchy);
        public Scene scene => tr.root.gameObject.homeScene;

        public void SetActive(bool value) { active = value; Refresh(this); }

        /// <summary>
        /// A leading '/' is only trimmed off here, so "/Hand" also finds an active object named
        /// Hand that has a parent. Unity requires such an object to be a root.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (var go in Live.OfType<GameObject>().Where(g => g.activeInHierarchy && g.scene.IsValid()))
                if (name.Contains("/") ? Matches(go.transform, name.TrimStart('/')) : go.name == name) return go;
            return null;
        }

        static bool Matches(Transform t, string path)
        {
            int cut = path.LastIndexOf('/');
            if (cut < 0) return t.name == path;
            return t.name == path.Substring(cut + 1) && t.parent != null && Matches(t.parent, path.Substring(0, cut));
        }

        Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type) && tr != null)
            {
                if (type == tr.GetType()) return null;
                var old = tr; tr = (Transform)Attach(type); tr.Adopt(old);
                components.Remove(old); components.Remove(tr); components.Insert(0, tr);
                old.Kill();
                return tr;
            }
            var c = Attach(type);
            if (shownActive && activeInHierarchy) Behaviour.Wake(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Below(this, includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = tr; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.components.OfType<T>()) return c;
            return default;
        }

        static IEnumerable<GameObject> Below(GameObject go, bool inactive)
        {
            if (!inactive && !go.activeInHierarchy) yield break;
            yield return go;
            foreach (var child in go.tr.children.ToList())
                foreach (var g in Below(child.gameObject, inactive)) yield return g;
        }

        /// Brings messages in line with the active state of go and everything below it.
        internal static void Refresh(GameObject go)
        {
            if (go.dead || cloning) return;
            bool now = go.activeInHierarchy;
            if (now != go.shownActive)
            {
                go.shownActive = now;
                foreach (var c in go.components.ToList())
                    if (now) Behaviour.Wake(c); else Behaviour.Sleep(c);
            }
            foreach (var child in go.tr.children.ToList()) Refresh(child.gameObject);
        }

        internal static bool cloning;

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, true, new[] { src.tr.GetType() }) { layer = src.layer, tag = src.tag, active = src.active, hideFlags = src.hideFlags };
            go.tr.localPosition = src.tr.localPosition; go.tr.localRotation = src.tr.localRotation; go.tr.localScale = src.tr.localScale;
            map[src] = go; map[src.tr] = go.tr;
            foreach (var c in src.components)
                if (!(c is Transform)) map[c] = go.Attach(c.GetType());
            foreach (var child in src.tr.children.ToList())
            {
                CloneTree(child.gameObject, map).tr.SetParent(go.tr, false);
            }
            return go;
        }

        internal static void Wake(GameObject go) { go.shownActive = false; Refresh(go); }

        internal override void Kill()
        {
            if (dead) return;
            foreach (var child in tr.children.ToList()) child.gameObject.Kill();
            foreach (var c in components.ToList()) if (!(c is Transform)) c.Kill();
            tr.SetParent(null, false);
            SceneManager.Move(this, default);
            tr.Kill();
            base.Kill();
        }
    }
}
