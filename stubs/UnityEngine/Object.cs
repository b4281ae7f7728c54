// Stand-in for the engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour and the
// copy that Instantiate makes. Nothing is drawn; objects live in one scene that Engine steps frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private readonly int m_id = ++s_nextId;
        internal bool m_destroyed;
        private string m_name = string.Empty;

        public virtual string name { get => m_name; set => m_name = value ?? string.Empty; }

        public int GetInstanceID() => m_id;

        public override string ToString() => name;

        // A destroyed object compares equal to null, as the mod relies on everywhere.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;

        public override int GetHashCode() => m_id;

        public static void Destroy(Object obj)
        {
            if (obj != null) Engine.s_pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Clone(original, position, rotation, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, null, null, parent);

        /// <summary>
        /// Only components are searched, so a T of GameObject always gives an empty array here. The
        /// engine returns the active GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.s_objects.Where(go => go.activeInHierarchy).SelectMany(go => go.GetComponents<Component>()).OfType<T>().ToArray();

        private static T Clone<T>(T original, Vector3? position, Quaternion? rotation, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Anything that is neither a GameObject nor a Component, a Texture2D for instance,
            // throws here. The engine's Instantiate copies any Object.
            if (source == null) throw new ArgumentException("Instantiate needs a live GameObject or Component");

            var copier = new Copier();
            GameObject root = copier.CopyHierarchy(source, null);
            root.name = source.name + "(Clone)";
            copier.CopyFields();
            root.transform.Reparent(parent);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            Engine.Wake(root);
            return original is GameObject ? root as T : copier.Map(original) as T;
        }

        // Copies a hierarchy the way the engine serialises it: public and [SerializeField] fields, references inside
        // the hierarchy re-pointed at the copies, [Serializable] plain data deep-copied, everything else left as the
        // new component's constructor made it.
        private sealed class Copier
        {
            private readonly Dictionary<object, object> m_map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            private readonly List<KeyValuePair<Component, Component>> m_components = new List<KeyValuePair<Component, Component>>();
            private static readonly object Skip = new object();

            public object Map(object source) => m_map.TryGetValue(source, out object copy) ? copy : source;

            public GameObject CopyHierarchy(GameObject source, Transform parent)
            {
                var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
                go.m_active = source.m_active;
                go.layer = source.layer;
                m_map[source] = go;
                Transform from = source.transform, to = go.transform;
                m_map[from] = to;
                m_components.Add(new KeyValuePair<Component, Component>(from, to));
                to.Reparent(parent);
                to.localPosition = from.localPosition;
                to.localRotation = from.localRotation;
                to.localScale = from.localScale;
                foreach (Component c in source.m_components)
                {
                    if (c is Transform) continue;
                    var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                    go.Attach(copy);
                    m_map[c] = copy;
                    m_components.Add(new KeyValuePair<Component, Component>(c, copy));
                }
                foreach (Transform child in from.m_children.ToArray()) CopyHierarchy(child.gameObject, to);
                return go;
            }

            public void CopyFields()
            {
                foreach (var pair in m_components) CopyInto(pair.Key, pair.Value, typeof(Component));
            }

            private void CopyInto(object from, object to, Type stopAt)
            {
                for (Type t = from.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!Serialized(f)) continue;
                        object value = Copy(f.GetValue(from));
                        if (value != Skip) f.SetValue(to, value);
                    }
                }
            }

            private static bool Serialized(FieldInfo f) =>
                (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly;

            private object Copy(object value)
            {
                // A null field of a [Serializable] class type stays null in the copy. The engine's
                // serialiser puts a fresh instance there instead.
                if (value == null) return null;
                if (value is Object obj) return Map(obj);
                Type type = value.GetType();
                if (type.IsPrimitive || type.IsEnum || value is string || type.IsValueType) return value;
                // Two fields that point at one plain object share one copy here, through m_map.
                // The engine's serialiser keeps no references between plain classes and gives each
                // field a copy of its own.
                if (m_map.TryGetValue(value, out object done)) return done;
                if (value is Array array)
                {
                    var result = Array.CreateInstance(type.GetElementType(), array.Length);
                    m_map[value] = result;
                    for (int i = 0; i < array.Length; i++) result.SetValue(CopyOrNull(array.GetValue(i)), i);
                    return result;
                }
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var list = (IList)Activator.CreateInstance(type);
                    m_map[value] = list;
                    foreach (object item in (IList)value) list.Add(CopyOrNull(item));
                    return list;
                }
                if (!type.IsDefined(typeof(SerializableAttribute), false) || typeof(Delegate).IsAssignableFrom(type)) return Skip;
                object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true)
                    : RuntimeHelpers.GetUninitializedObject(type);
                m_map[value] = copy;
                CopyInto(value, copy, typeof(object));
                return copy;
            }

            private object CopyOrNull(object value)
            {
                object copy = Copy(value);
                return copy == Skip ? null : copy;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public int layer;

        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            Engine.s_objects.Add(this);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        public GameObject gameObject => this;

        public bool activeSelf => m_active;

        public bool activeInHierarchy => !m_destroyed && m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            m_active = value;
            Engine.Wake(this);
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is Collider collider) Engine.s_colliders.Add(collider);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && !(transform is RectTransform)) return ReplaceTransform();
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy && c is MonoBehaviour mb) Engine.Awake(mb);
            return c;
        }

        private RectTransform ReplaceTransform()
        {
            Transform old = transform;
            var rect = new RectTransform { m_gameObject = this };
            rect.m_parent = old.m_parent;
            rect.m_children.AddRange(old.m_children);
            foreach (Transform child in rect.m_children) child.m_parent = rect;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rect;
            rect.localPosition = old.localPosition;
            rect.localRotation = old.localRotation;
            m_components[m_components.IndexOf(old)] = rect;
            old.m_destroyed = true;
            transform = rect;
            return rect;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c));

        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go.transform.m_children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>
        /// Inactive parents are searched too here. The engine's GetComponentInParent without
        /// arguments returns components on active GameObjects only.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.transform;

        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; } }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);

        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_enabled = true;

        public bool enabled { get => m_enabled; set => m_enabled = value; }

        public bool isActiveAndEnabled => m_enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
    }

    // The host's side of the engine: the scene, the frame loop and the end-of-frame destroys.
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        // Advances the clock by dt and runs one frame: Start, Update, LateUpdate, then the frame's destroys.
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Input.BeginFrame();
            // Only Awake, Start, Update, LateUpdate and OnDestroy are ever sent. There is no
            // OnEnable or OnDisable, on SetActive, AddComponent or a change of enabled, nor any
            // FixedUpdate, all of which the engine sends.
            MonoBehaviour[] live = s_behaviours.ToArray();
            foreach (MonoBehaviour b in live)
            {
                if (b.m_started || !b.isActiveAndEnabled || b.m_destroyed) continue;
                b.m_started = true;
                Send(b, "Start");
            }
            foreach (MonoBehaviour b in live)
            {
                if (b.m_started && b.isActiveAndEnabled && !b.m_destroyed) Send(b, "Update");
            }
            foreach (MonoBehaviour b in live)
            {
                if (b.m_started && b.isActiveAndEnabled && !b.m_destroyed) Send(b, "LateUpdate");
            }
            Object[] doomed = s_pendingDestroy.ToArray();
            s_pendingDestroy.Clear();
            foreach (Object o in doomed) DestroyNow(o);
            Input.EndFrame();
        }

        // Destroys every object and sets the clock back to zero.
        public static void Reset()
        {
            foreach (GameObject go in s_objects.ToArray())
            {
                if (go.transform.parent == null) DestroyNow(go);
            }
            s_objects.Clear();
            s_behaviours.Clear();
            s_colliders.Clear();
            s_pendingDestroy.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Random.InitState(12345);
            Input.EndFrame();
        }

        // Runs Awake on every component of go and its children that is now active in the hierarchy and has not woken.
        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.m_components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_destroyed) Awake(mb);
            }
            foreach (Transform child in go.transform.m_children.ToArray()) Wake(child.gameObject);
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.m_awoken) return;
            mb.m_awoken = true;
            s_behaviours.Add(mb);
            Send(mb, "Awake");
        }

        /// <summary>
        /// Destroying a Transform does nothing here, silently. The engine refuses it and logs an
        /// error.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.m_awoken) Send(mb, "OnDestroy");
                }
                foreach (Component c in go.m_components) Forget(c);
                go.transform.parent?.m_children.Remove(go.transform);
                go.m_destroyed = true;
                s_objects.Remove(go);
            }
            else if (obj is Component c && !(c is Transform))
            {
                if (c is MonoBehaviour mb && mb.m_awoken) Send(mb, "OnDestroy");
                Forget(c);
                c.gameObject.m_components.Remove(c);
            }
            else if (!(obj is Component))
            {
                obj.m_destroyed = true;
            }
        }

        private static void Forget(Component c)
        {
            c.m_destroyed = true;
            if (c is MonoBehaviour mb) s_behaviours.Remove(mb);
            if (c is Collider collider) s_colliders.Remove(collider);
        }

        private static void Send(MonoBehaviour target, string message)
        {
            Type type = target.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                // A Start or other message declared to return IEnumerator is invoked, but its
                // result is never iterated, so its body does not run. The engine runs such a Start
                // as a coroutine.
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // The engine logs a script's exception and goes on with the frame.
                Debug.LogException(e.InnerException);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }
}
