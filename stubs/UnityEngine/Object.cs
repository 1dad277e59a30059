// Stand-in for the Unity engine's object model (no Unity engine can be had here): objects with
// Unity's null rules, GameObject trees with components, Instantiate as a deep copy, deferred
// Destroy, messages sent by name, and the scene that the frame loop (PlayerLoop) runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int nextId = 1;
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        [NonSerialized] internal bool destroyed;
        [NonSerialized] internal bool dontDestroyOnLoad;
        [NonSerialized] private string objectName = "";
        [NonSerialized] internal int instanceId = nextId++;

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => instanceId;

        public static void DontDestroyOnLoad(Object target)
        {
            if (target is Component c) target = c.gameObject;
            target.dontDestroyOnLoad = true;
        }

        /// <summary>Destroyed at the end of the current frame, as Unity does.</summary>
        public static void Destroy(Object obj)
        {
            if (obj && !PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (Transform child in go.transform.children.ToArray()) DestroyImmediate(child.gameObject);
                    foreach (Component c in go.components.ToArray()) DestroyComponent(c);
                    if (go.transform.parent) go.transform.parent.children.Remove(go.transform);
                    Scene.Remove(go);
                    go.destroyed = true;
                    break;
                // Here a Transform takes its whole GameObject with it. Unity refuses to destroy a
                // Transform component and logs an error instead.
                case Transform t:
                    DestroyImmediate(t.gameObject);
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        /// <summary>
        /// Only OnDestroy is sent here, and only to behaviours that were awoken. Unity first sends
        /// OnDisable to an enabled behaviour on an active object.
        /// </summary>
        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb && mb.awoken) Messages.Send(mb, "OnDestroy");
            Coroutine.StopAll(c as MonoBehaviour);
            c.gameObject.components.Remove(c);
            c.destroyed = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Scene.ToArray())
            {
                if (!go || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                found.AddRange(go.components.OfType<T>().Where(c => c));
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            switch (original)
            {
                case GameObject go:
                    return (T)(Object)Cloner.CloneTree(go, out _);
                case Component c:
                    Cloner.CloneTree(c.gameObject, out var map);
                    return (T)map[c];
                default:
                    var copy = (Object)original.MemberwiseClone();
                    copy.instanceId = nextId++;
                    copy.destroyed = false;
                    return (T)copy;
            }
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = copy is GameObject go ? go.transform : ((Component)(Object)copy).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        /// <summary>Runs the destroys that Destroy deferred to the end of the frame.</summary>
        internal static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                Object obj = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                DestroyImmediate(obj);
            }
        }
    }

    public class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool isAsset;
        [NonSerialized] private bool active = true;
        [NonSerialized] private Transform ownTransform;

        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform => ownTransform;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, AssetBundle.Loading) { }

        internal GameObject(string name, bool asset, bool withTransform = true)
        {
            this.name = name;
            isAsset = asset;
            if (withTransform) AddComponentInternal(new Transform());
            if (!asset) Scene.Add(this);
        }

        internal void AddComponentInternal(Component c)
        {
            c.ownerObject = this;
            components.Add(c);
            if (c is Transform t) ownTransform = t;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Only Awake is sent to a new behaviour here. Unity follows Awake with OnEnable when the
        /// behaviour is enabled and its object is active.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            AddComponentInternal(c);
            if (c is MonoBehaviour mb) mb.TryAwake();
            return c;
        }

        /// <summary>
        /// Only Awake reaches behaviours when the object turns on, and nothing is sent when it
        /// turns off. Unity also sends OnEnable and OnDisable.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (value) AwakeTree(this);
        }

        internal static void AwakeTree(GameObject go)
        {
            if (go.isAsset || !go.activeInHierarchy) return;
            foreach (var mb in go.components.OfType<MonoBehaviour>().ToArray()) mb.TryAwake();
            foreach (Transform child in go.transform.children.ToArray()) AwakeTree(child.gameObject);
        }

        public bool CompareTag(string value) => tag == value;

        /// <summary>
        /// A tag that no object has just gives an empty array here. Unity throws a UnityException
        /// when the tag is not defined in its tag list.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            Scene.Where(go => go && go.activeInHierarchy && go.tag == tag).ToArray();

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                found.AddRange(go.components.OfType<T>());
                foreach (Transform child in go.transform.children) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        /// <summary>
        /// Inactive objects are searched too. Unity's default overload returns only components on
        /// active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject ownerObject;

        public GameObject gameObject => ownerObject;
        public Transform transform => ownerObject.transform;
        public override string name { get => ownerObject.name; set => ownerObject.name = value; }
        public bool CompareTag(string value) => ownerObject.CompareTag(value);
        public T GetComponent<T>() => ownerObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => ownerObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => ownerObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => ownerObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;

        internal void TryAwake()
        {
            if (awoken || gameObject.isAsset || !gameObject.activeInHierarchy) return;
            awoken = true;
            Messages.Send(this, "Awake");
        }

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);

        public void StopCoroutine(Coroutine routine) => routine?.Stop();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance here, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    /// <summary>Calls a message (Awake, Update, OnTriggerEnter, ...) by name, as Unity does: the most
    /// derived instance method of that name, public or not.</summary>
    public static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        public static bool Send(Component target, string message, params object[] args)
        {
            MethodInfo method = Find(target.GetType(), message, args.Length);
            if (method == null) return false;
            try
            {
                method.Invoke(target, args.Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
            return true;
        }

        private static MethodInfo Find(Type type, string name, int argCount)
        {
            if (cache.TryGetValue((type, name), out var found)) return found;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == argCount);
                if (found != null) break;
            }
            return cache[(type, name)] = found;
        }

        /// <summary>Sends a message to every enabled behaviour of an object.</summary>
        public static void SendToObject(GameObject go, string message, params object[] args)
        {
            foreach (var b in go.components.OfType<MonoBehaviour>().ToArray())
                if (b && b.isActiveAndEnabled) Send(b, message, args);
        }
    }

    /// <summary>Instantiate's deep copy: every object of the copied tree is copied, and references
    /// that point inside the tree are pointed at the copies.</summary>
    internal static class Cloner
    {
        internal static GameObject CloneTree(GameObject root, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject copy = CopyObjects(root, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            copy.transform.parent = null;
            copy.name = root.name + "(Clone)";
            GameObject.AwakeTree(copy);
            return copy;
        }

        private static GameObject CopyObjects(GameObject go, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(go.name, false, false) { layer = go.layer, tag = go.tag };
            copy.SetActive(go.activeSelf);
            map[go] = copy;
            foreach (Component c in go.components)
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.AddComponentInternal(cc);
                map[c] = cc;
                pairs.Add((c, cc));
            }
            foreach (Transform child in go.transform.children) CopyObjects(child.gameObject, map, pairs);
            return copy;
        }

        internal static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsNotSerialized && !f.IsInitOnly &&
            (f.DeclaringType.Assembly == typeof(Object).Assembly || f.IsPublic || f.IsDefined(typeof(SerializeField)));

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f)) f.SetValue(to, Map(f.GetValue(from), map));
        }

        private static object Map(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array array:
                    var newArray = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++) newArray.SetValue(Map(array.GetValue(i), map), i);
                    return newArray;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(Map(item, map));
                    return newList;
                // Other reference values, such as instances of plain serializable classes, end up
                // shared between the original and the copy. Unity's Instantiate gives the copy its
                // own instance of such a field.
                default:
                    return value;
            }
        }
    }
}
