// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour and
// ScriptableObject, with destroyed objects comparing equal to null, Instantiate copying what Unity
// serialises, and the MonoBehaviour callbacks driven by Engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return id; }
        public override string ToString() { return name; }
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return id; }

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o is Component c ? c.gameObject : o as GameObject;
            if (go) go.transform.root.gameObject.keep = true;
        }

        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c && !(c is Transform)) c.gameObject.RemoveComponent(c);
            else o.destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Component c in Component.Live.ToArray())
                if (c is T t && c && c.gameObject.activeInHierarchy) found.Add(t);
            return found.ToArray();
        }

        public static GameObject Instantiate(GameObject original)
        {
            return original.Clone(original.transform.position, original.transform.rotation);
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            return original.Clone(position, rotation);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        public readonly Transform transform;
        public int layer;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            All.Add(this);
        }

        public bool activeInHierarchy
        {
            get { return activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (activeSelf != value) Activation(() => activeSelf = value);
        }

        /// <summary>Runs a change that may switch parts of this tree on or off, then calls the
        /// callbacks of what was switched.</summary>
        internal void Activation(Action change)
        {
            var nodes = new List<GameObject>();
            Collect(nodes);
            var before = new bool[nodes.Count];
            for (int i = 0; i < nodes.Count; i++) before[i] = nodes[i].activeInHierarchy;
            change();
            for (int i = 0; i < nodes.Count; i++)
                if (nodes[i].activeInHierarchy != before[i])
                {
                    if (before[i]) nodes[i].Slept(); else nodes[i].Woke();
                }
        }

        internal void Collect(List<GameObject> nodes)
        {
            nodes.Add(this);
            foreach (Transform c in transform.children.ToArray()) c.gameObject.Collect(nodes);
        }

        private void Woke()
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb && c && activeInHierarchy) mb.Wake();
        }

        private void Slept()
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb && c && mb.awoken && mb.enabled) Engine.Call(mb, "OnDisable");
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = Attach(type);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }

        private Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Component.Live.Add(c);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb && mb.awoken)
            {
                if (mb.enabled && activeInHierarchy) Engine.Call(mb, "OnDisable");
                Engine.Call(mb, "OnDestroy");
            }
            components.Remove(c);
            c.destroyed = true;
        }

        internal void DestroyTree()
        {
            var nodes = new List<GameObject>();
            Collect(nodes);
            foreach (GameObject n in nodes)
                foreach (Component c in n.components.ToArray())
                    if (c is MonoBehaviour mb && mb.awoken && mb.enabled && n.activeInHierarchy) Engine.Call(mb, "OnDisable");
            foreach (GameObject n in nodes)
                foreach (Component c in n.components.ToArray())
                    if (c is MonoBehaviour mb && mb.awoken) Engine.Call(mb, "OnDestroy");
            if (transform.parent != null) transform.parent.children.Remove(transform);
            foreach (GameObject n in nodes)
            {
                n.destroyed = true;
                foreach (Component c in n.components) c.destroyed = true;
            }
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c) && c) return c;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var nodes = new List<GameObject>();
            Collect(nodes);
            var found = new List<T>();
            foreach (GameObject n in nodes)
                if (includeInactive || n.activeInHierarchy)
                    foreach (Component c in n.components)
                        if (c is T t && c) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.components)
                        if (c is T found && c) return found;
            return default;
        }

        /// <summary>Calls the named method on every MonoBehaviour of this object, as Unity does.</summary>
        public void SendMessage(string methodName, object value)
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb && mb.enabled && c) Engine.Call(mb, methodName, value);
        }

        // ---- Instantiate: copies the tree, then the serialised fields, then wakes the copy ----

        internal GameObject Clone(Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(null, map);
            copy.name = name + "(Clone)";
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            foreach (KeyValuePair<Object, Object> kv in map)
                if (kv.Key is Component from && !(from is Transform)) CopyFields(from, (Component)kv.Value, map);
            var nodes = new List<GameObject>();
            copy.Collect(nodes);
            foreach (GameObject n in nodes)
                if (n.activeInHierarchy) n.Woke();
            return copy;
        }

        private GameObject CopyTree(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, activeSelf = activeSelf, hideFlags = hideFlags };
            map[this] = copy;
            map[transform] = copy.transform;
            if (parent != null)
            {
                copy.transform.parent_ = parent;
                parent.children.Add(copy.transform);
            }
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component c in components)
            {
                if (c is Transform || !c) continue;
                Component cc = copy.Attach(c.GetType());
                if (c is Behaviour b) ((Behaviour)cc).enabledField = b.enabledField;
                map[c] = cc;
            }
            foreach (Transform ch in transform.children) ch.gameObject.CopyTree(copy.transform, map);
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                    Type ft = f.FieldType;
                    object v = f.GetValue(from);
                    if (typeof(Object).IsAssignableFrom(ft)) f.SetValue(to, Remap(v, map));
                    else if (ft.IsArray && v != null && (typeof(Object).IsAssignableFrom(ft.GetElementType()) || ft.GetElementType().IsValueType))
                    {
                        var a = (Array)((Array)v).Clone();
                        for (int i = 0; i < a.Length; i++) a.SetValue(Remap(a.GetValue(i), map), i);
                        f.SetValue(to, a);
                    }
                    else if (ft.IsValueType || ft == typeof(string)) f.SetValue(to, v);
                }
        }

        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            return v is Object o && map.TryGetValue(o, out Object mapped) ? mapped : v;
        }
    }

    public class Component : Object
    {
        internal static readonly List<Component> Live = new List<Component>();
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>(bool includeInactive = false) { return gameObject.GetComponentInParent<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;

        public bool enabled
        {
            get { return enabledField; }
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (this is MonoBehaviour mb && mb.awoken && gameObject.activeInHierarchy)
                    Engine.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled { get { return this && enabledField && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Engine.Call(this, "Awake");
            }
            if (enabled && this && gameObject.activeInHierarchy) Engine.Call(this, "OnEnable");
        }
    }
}
