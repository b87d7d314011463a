/* Stand-in for the Unity engine: Component, Transform (a real hierarchy with local and world
   position, rotation and scale), Behaviour and MonoBehaviour with their messages and coroutines. */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string tag) => owner.CompareTag(tag);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
        internal override void Kill() { if (dead) return; base.Kill(); owner.components.Remove(this); }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform up;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => up; set => SetParent(value, true); }
        public Transform root => up == null ? this : up.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// The enumerator iterates a copy of the child list, so reparenting children inside a
        /// foreach does not change which children are visited. Unity's enumerator reads childCount
        /// and GetChild as it goes, so moving a child away there shifts the rest and skips one.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// There is no check against a new parent that lies below this transform. Unity refuses
        /// such a parent; this stub sets it anyway.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == up) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            var scene = gameObject.scene;
            if (up == null) SceneManagement.SceneManager.Move(gameObject, default);
            else up.children.Remove(this);
            up = p;
            if (p == null) SceneManagement.SceneManager.Move(gameObject, scene.IsValid() ? scene : SceneManagement.SceneManager.GetActiveScene());
            else p.children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            GameObject.Refresh(gameObject);
        }

        static float Div(float a, float b) => b == 0 ? 0 : a / b;

        internal void Adopt(Transform old)
        {
            localPosition = old.localPosition; localRotation = old.localRotation; localScale = old.localScale;
            up = old.up; if (up != null) up.children[up.children.IndexOf(old)] = this;
            foreach (var c in old.children) { c.up = this; children.Add(c); }
            old.children.Clear(); old.up = null;
        }

        public Vector3 position
        {
            get => up == null ? localPosition : up.TransformPoint(localPosition);
            set => localPosition = up == null ? value : up.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => up == null ? localRotation : up.rotation * localRotation;
            set => localRotation = up == null ? value : Quaternion.Inverse(up.rotation) * value;
        }
        public Vector3 lossyScale => up == null ? localScale : Vector3.Scale(up.lossyScale, localScale);
        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(localPosition, localRotation, localScale); return up == null ? m : up.localToWorldMatrix * m; }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return up == null ? q : up.TransformPoint(q);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = Quaternion.Inverse(localRotation) * ((up == null ? p : up.InverseTransformPoint(p)) - localPosition);
            return new Vector3(Div(q.x, localScale.x), Div(q.y, localScale.y), Div(q.z, localScale.z));
        }

        public bool IsChildOf(Transform other) { for (var t = this; t != null; t = t.up) if (t == other) return true; return false; }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        internal bool awake, shownEnabled;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; if (awake && gameObject.activeInHierarchy) Show(this, value); }
        }
        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;

        /// Sends Awake (once) and OnEnable to a component whose object has become active.
        internal static void Wake(Component c)
        {
            if (!(c is Behaviour b) || b.dead) return;
            if (!b.awake) { b.awake = true; Messages.Send(b, "Awake"); }
            if (b.on && !b.dead) Show(b, true);
        }
        internal static void Sleep(Component c)
        {
            if (c is MonoBehaviour m) m.StopAllCoroutines();
            if (c is Behaviour b && b.shownEnabled) Show(b, false);
        }

        static void Show(Behaviour b, bool on)
        {
            if (b.shownEnabled == on) return;
            b.shownEnabled = on;
            Messages.Send(b, on ? "OnEnable" : "OnDisable");
        }

        internal override void Kill()
        {
            if (dead) return;
            Sleep(this);
            if (awake) Messages.Send(this, "OnDestroy");
            base.Kill();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Routine> routines = new List<Routine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Loop.Start(this, routine);
        }
        public void StopAllCoroutines() { foreach (var r in routines.ToList()) Loop.Stop(r); }
    }

    /// Finds message methods by name, private ones too, and caches them per type.
    static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            try { var r = m.Invoke(target, null); if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return cache[(type, name)] = m;
        }
    }
}
