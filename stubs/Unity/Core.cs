// Stand-in for the Unity engine's object model (UnityEngine): objects and fake null, GameObjects and
// components, the transform hierarchy, Instantiate, the lifecycle messages and the frame loop.
// Plain code written from the plug-in's callers; one call to Engine.RunFrame runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        [NonSerialized] internal bool destroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public override string ToString() => name;

        static bool Alive(Object o) => !(o is null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return !Alive(b);
            if (b is null) return !Alive(a);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Unlike Unity, which gives the copy the original's world position and rotation, the copy
        /// here takes the original's local values as its world ones. Cloning a child object
        /// therefore moves it, unless its parent sits at the origin with no turn or scale.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, (Transform)null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Instantiate(original, (Transform)null);
            var t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            t.localPosition = position;
            t.localRotation = rotation;
            return copy;
        }

        /// <summary>Copies the whole hierarchy; references inside it point at the copy's own objects.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original is GameObject go ? go : ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            // Every copy stays inactive until its fields are in place, so no Awake sees a half-made copy.
            var root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, false);
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform))
                    Engine.CopyFields(from.GetType(), from, pair.Value, map, typeof(Component));
            foreach (var pair in map)
                if (pair.Key is GameObject from) ((GameObject)pair.Value).activeSelfValue = from.activeSelf;
            Engine.Awaken(root);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.activeSelfValue = false;
            copy.layer = source.layer;
            map[source] = copy;
            map[source.transform] = copy.transform;
            if (source.transform is RectTransform rt) Engine.CopyFields(typeof(RectTransform), rt, copy.transform, map, typeof(Transform));
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var c in source.components)
                if (!(c is Transform)) map[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType(), true), false);
            foreach (var child in source.transform.children)
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>Destroyed at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj) Engine.pending.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            // Destroying a Transform on its own does nothing here, while Unity refuses it with an
            // error message.
            if (obj is GameObject go) Engine.DestroyTree(go);
            else if (obj is Component c && !(c is Transform)) Engine.DestroyComponent(c);
            else if (!(obj is Component)) obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        /// <summary>
        /// The sort mode is ignored, so InstanceID order is never applied. Only components are
        /// searched, so asking for GameObject finds nothing, unlike Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Engine.objects.Where(g => !g.destroyed && (findObjectsInactive == FindObjectsInactive.Include || g.activeInHierarchy))
                             .SelectMany(g => g.components.OfType<T>()).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true, keepOnLoad;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform(), false);
            Engine.objects.Add(this);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            // No OnEnable or OnDisable message is sent here, neither on this call nor when a
            // Behaviour's enabled flag changes, whereas Unity sends both.
            if (value) Engine.Awaken(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
            => Attach((Component)Activator.CreateInstance(componentType, true), activeInHierarchy);

        internal Component Attach(Component c, bool awake)
        {
            c.owner = this;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Engine.behaviours.Add(mb);
                if (awake) Engine.Awake(mb);
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (var child in t.children) Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.TryGetComponent(out T c)) return c;
            return default;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>Awake, Start (void or a coroutine), Update, LateUpdate and OnDestroy are found by name.</summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
    }

    public class Transform : Component
    {
        [NonSerialized] Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Only a direct child with exactly that name matches; Unity also accepts a slash-separated
        /// path such as "a/b".
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            Engine.Awaken(gameObject);
        }

        public void SetSiblingIndex(int index)
        {
            // A call on a root object is ignored here; in Unity it reorders the scene's roots.
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Math.Min(index, parentTransform.children.Count), this);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// These are plain stored values with no layout behind them. In Unity, sizeDelta, offsetMin
        /// and offsetMax are linked, so with the default 100 by 100 size and centred anchors
        /// offsetMin reads (-50, -50). Here, setting one leaves the others as they were.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>
        /// Time moves only by the step the host passes, and there is no time scale, so time and
        /// unscaledTime stay equal, unlike Unity when Time.timeScale is not 1.
        /// </summary>
        internal static void Advance(float step)
        {
            frameCount++;
            deltaTime = step;
            time += step;
            unscaledTime += step;
        }
    }

    /// <summary>The frame loop that the host (the example or a test) drives.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> pending = new List<Object>();
        static readonly List<(MonoBehaviour owner, IEnumerator routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame of the given step: Start for new behaviours, Update, coroutines, LateUpdate, then the deferred destroys.</summary>
        public static void RunFrame(float step)
        {
            Time.Advance(step);
            var live = behaviours.ToList();
            foreach (var b in live)
                if (Ready(b) && !b.started)
                {
                    b.started = true;
                    if (Send(b, "Start") is IEnumerator routine && Step(b, routine)) coroutines.Add((b, routine));
                }
            foreach (var b in live) if (Ready(b) && b.started) Send(b, "Update");
            // Whatever a coroutine yields, WaitForSeconds included, it resumes on the next frame,
            // whereas Unity honours the yielded instruction. FixedUpdate is never sent in this
            // loop.
            foreach (var (owner, routine) in coroutines.ToList())
                if (!owner || !Step(owner, routine)) coroutines.Remove((owner, routine));
            foreach (var b in live) if (Ready(b) && b.started) Send(b, "LateUpdate");
            foreach (var obj in pending.ToList()) Object.DestroyImmediate(obj);
            pending.Clear();
        }

        static bool Ready(MonoBehaviour b) => b && b.awoken && b.enabled && b.gameObject.activeInHierarchy;

        static bool Step(MonoBehaviour owner, IEnumerator routine)
        {
            try { return routine.MoveNext(); }
            catch (Exception e) { Report(owner, e); return false; }
        }

        internal static void Awake(MonoBehaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Send(b, "Awake");
        }

        /// <summary>Runs Awake on every component that has become active in the hierarchy.</summary>
        internal static void Awaken(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var mb in go.components.OfType<MonoBehaviour>().ToList()) Awake(mb);
            foreach (var child in go.transform.children.ToList()) Awaken(child.gameObject);
        }

        internal static object Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = b.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null) return null;
            try { return method.Invoke(b, null); }
            catch (TargetInvocationException e) { Report(b, e.InnerException); return null; }
        }

        static void Report(MonoBehaviour b, Exception e) => Console.WriteLine($"[Error  :Unity] {b.GetType().Name} on '{b.name}': {e}");

        internal static void DestroyTree(GameObject go)
        {
            foreach (var child in go.transform.children.ToList()) DestroyTree(child.gameObject);
            foreach (var c in go.components.ToList()) DestroyComponent(c);
            go.transform.parent?.children.Remove(go.transform);
            go.destroyed = true;
            objects.Remove(go);
        }

        internal static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.awoken) Send(mb, "OnDestroy");
                behaviours.Remove(mb);
            }
            if (!(c is Transform)) c.gameObject.components.Remove(c);
            c.destroyed = true;
        }

        /// <summary>Unloads the scene: every root object not kept with DontDestroyOnLoad is destroyed.</summary>
        internal static void UnloadScene()
        {
            foreach (var go in objects.Where(g => g.transform.parent == null && !g.keepOnLoad).ToList()) DestroyTree(go);
        }

        /// <summary>Copies the serialized fields from one object to its copy, remapping references into the copied hierarchy.</summary>
        internal static void CopyFields(Type type, object from, object to, Dictionary<Object, Object> map, Type stopAt)
        {
            for (var t = type; t != null && t != stopAt && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case Array array:
                    var items = (Array)array.Clone();
                    for (var i = 0; i < items.Length; i++) items.SetValue(Remap(array.GetValue(i), map), i);
                    return items;
                case IList list when value.GetType().IsGenericType:
                    var copied = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copied.Add(Remap(item, map));
                    return copied;
            }
            var type = value.GetType();
            // Plain serializable classes (item UI data and the like) are copied, not shared.
            if (!type.IsClass || !type.IsSerializable || value is string || value is Delegate || value is IEnumerable) return value;
            var clone = memberwiseClone.Invoke(value, null);
            CopyFields(type, value, clone, map, typeof(object));
            return clone;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle;
        public string name;
    }

    public static class SceneManager
    {
        static Scene active = new Scene { handle = 1, name = "Boot" };

        public static Scene GetActiveScene() => active;

        /// <summary>Destroys the old scene's objects (but those kept with DontDestroyOnLoad) and makes a new active scene.</summary>
        public static void LoadScene(string sceneName)
        {
            // The scene changes at once here, while Unity's LoadScene completes in the next frame,
            // so in the engine the old scene's objects still exist for the rest of the current
            // one.
            Engine.UnloadScene();
            active = new Scene { handle = active.handle + 1, name = sceneName };
        }
    }
}
