// Stand-in for the host: Unity's objects, game objects, components and behaviours, and the
// frame loop that drives them. Not Unity itself; it does the plain part of what Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object lifetime: destroyed objects compare equal to null, game objects keep
    /// their transform as the first component, and Instantiate deep-copies a hierarchy through a
    /// map of originals to copies before remapping fields by reflection. Frames then walks the root
    /// objects each frame, calling Update and stepping coroutines.
    /// </summary>
    public class Object
    {
        internal bool m_destroyed;

        public string name { get; set; } = "";

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => obj != null;

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once in this stub, unlike Unity, which defers Destroy to the end
        /// of the frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.Destroy();
            else if (obj is Component component) component.Destroy();
            else obj.m_destroyed = true;
        }

        /// <summary>
        /// Copies the whole hierarchy with every component under <paramref name="parent" />.
        /// Fields that point inside the copied hierarchy point at the copies, list fields become
        /// new lists and events are copied.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(map);
            foreach (Object made in map.Values) Remap(made, map);
            copy.transform.SetParent(parent, false);
            copy.WakeUp();
            return (T)map[original];
        }

        /// <summary>
        /// MemberwiseClone copies every field, including private ones that Unity does not serialise
        /// and would leave at their defaults in a copy.
        /// </summary>
        internal Object CloneRaw() => (Object)MemberwiseClone();

        private static void Remap(Object obj, Dictionary<Object, Object> map)
        {
            for (Type type = obj.GetType(); type != typeof(Component) && type != typeof(GameObject); type = type.BaseType)
            {
                if (type == typeof(Transform) || type == typeof(MonoBehaviour)) continue;
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(obj);
                    if (value is Object o && o is not null && map.TryGetValue(o, out Object twin)) field.SetValue(obj, twin);
                    else if (value is Events.UnityEventBase e) field.SetValue(obj, e.Copy());
                    else if (value is Delegate d && d.Target is Object t && map.TryGetValue(t, out Object target))
                        field.SetValue(obj, Delegate.CreateDelegate(d.GetType(), target, d.Method));
                    else if (value is IList list && value.GetType().IsGenericType)
                    {
                        var fresh = (IList)Activator.CreateInstance(value.GetType());
                        // As Unity copies only what it serialises: objects (the copies where there are), values and strings.
                        foreach (object item in list)
                            if (item is Object i) fresh.Add(map.TryGetValue(i, out Object m) ? m : item);
                            else if (item == null || item is string || item.GetType().IsValueType) fresh.Add(item);
                        field.SetValue(obj, fresh);
                    }
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every game object without a parent: the scene the frame loop walks.</summary>
        internal static readonly List<GameObject> Roots = new List<GameObject>();

        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            Roots.Add(this);
            foreach (Type type in components.Where(t => t != typeof(RectTransform) && t != typeof(Transform))) AddComponent(type);
        }

        private GameObject()
        {
        }

        public Transform transform => (Transform)m_components[0];

        public bool activeSelf => m_active;

        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_active = value;
            WakeUp();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Wake();
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Walk(includeInactive).SelectMany(g => g.m_components.OfType<T>()).ToArray();

        /// <summary>This object and everything below it, depth first.</summary>
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !m_active) yield break;
            yield return this;
            foreach (Transform child in transform.m_children.ToList())
            foreach (GameObject go in child.gameObject.Walk(includeInactive))
                yield return go;
        }

        // Awake runs once, when a behaviour first finds itself active in the hierarchy.
        internal void WakeUp()
        {
            if (!activeInHierarchy) return;
            foreach (GameObject go in Walk(false).ToList())
            foreach (MonoBehaviour behaviour in go.m_components.OfType<MonoBehaviour>().ToList())
                behaviour.Wake();
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject { name = name, m_active = m_active };
            map[this] = copy;
            foreach (Component component in m_components)
            {
                var twin = (Component)component.CloneRaw();
                twin.m_gameObject = copy;
                if (twin is MonoBehaviour behaviour) behaviour.Reset();
                copy.m_components.Add(twin);
                map[component] = twin;
            }
            var transformCopy = copy.transform;
            transformCopy.m_parent = null;
            transformCopy.m_children = new List<Transform>();
            foreach (Transform child in transform.m_children)
            {
                var childCopy = child.gameObject.CloneTree(map);
                childCopy.transform.m_parent = transformCopy;
                transformCopy.m_children.Add(childCopy.transform);
            }
            return copy;
        }

        internal void Destroy()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.Destroy();
            transform.SetParent(null, false);
            Roots.Remove(this);
            foreach (Component component in m_components.ToList()) component.Kill();
            m_destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject.transform;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform step = transform; step != null; step = step.parent)
                if (step.GetComponent<T>() is T found && found != null) return found;
            return default;
        }

        // A transform goes only with its game object.
        internal void Destroy()
        {
            if (this is Transform) return;
            Kill();
            m_gameObject.m_components.Remove(this);
        }

        internal void Kill()
        {
            if (m_destroyed) return;
            if (this is MonoBehaviour behaviour && behaviour.m_awake) behaviour.Send("OnDestroy");
            m_destroyed = true;
        }
    }

    public class Coroutine
    {
        internal readonly IEnumerator m_routine;

        internal Coroutine(IEnumerator routine) => m_routine = routine;
    }

    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool m_awake;
        private List<Coroutine> m_coroutines = new List<Coroutine>();

        /// <summary>Runs the routine up to its first yield now, then one step a frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (routine.MoveNext()) m_coroutines.Add(coroutine);
            return coroutine;
        }

        internal void Reset()
        {
            m_awake = false;
            m_coroutines = new List<Coroutine>();
        }

        internal void Wake()
        {
            if (m_awake || m_destroyed) return;
            m_awake = true;
            Send("Awake");
        }

        internal void StepCoroutines()
        {
            foreach (Coroutine coroutine in m_coroutines.ToList())
                if (!m_destroyed && !coroutine.m_routine.MoveNext()) m_coroutines.Remove(coroutine);
        }

        /// <summary>Calls the message method (Awake, Update, OnDestroy) the behaviour declares, if any.</summary>
        internal void Send(string message)
        {
            // Only Awake, Update and OnDestroy are ever sent in this stub, unlike Unity, which
            // also sends Start, OnEnable, OnDisable and LateUpdate.
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { System.Console.WriteLine($"[Error  :Unity] {message} of {GetType().Name}: {e.InnerException}"); }
        }
    }

    /// <summary>The frame loop that the host example and the tests run.</summary>
    public static class Frames
    {
        /// <summary>
        /// One frame: advances the clock, takes the player's input (clicks and keys, as Unity's
        /// event system does first), calls Update on every active behaviour, then steps each
        /// coroutine once.
        /// </summary>
        public static void Run(Action input = null)
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            input?.Invoke();
            List<MonoBehaviour> behaviours = Behaviours();
            foreach (MonoBehaviour behaviour in behaviours)
                if (!behaviour.m_destroyed && behaviour.gameObject.activeInHierarchy) behaviour.Send("Update");
            // Behaviours on inactive objects are left out here, so their coroutines pause, unlike
            // Unity, which stops them when the object is deactivated.
            foreach (MonoBehaviour behaviour in behaviours) behaviour.StepCoroutines();
        }

        /// <summary>Runs frames for that many seconds of game time.</summary>
        public static void Wait(float seconds)
        {
            for (float end = Time.time + seconds; Time.time < end;) Run();
        }

        /// <summary>Every game object without a parent.</summary>
        public static IEnumerable<GameObject> Roots => GameObject.Roots.ToList();

        /// <summary>Destroys the whole scene, for a fresh start.</summary>
        public static void Clear()
        {
            foreach (GameObject root in GameObject.Roots.ToList()) root.Destroy();
        }

        private static List<MonoBehaviour> Behaviours() =>
            GameObject.Roots.ToList().SelectMany(r => r.Walk(false)).SelectMany(g => g.m_components.OfType<MonoBehaviour>()).ToList();
    }
}
