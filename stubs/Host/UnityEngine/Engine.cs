// Stand-in for the engine's player loop: one static world that the example and the tests drive with
// Engine.Step (a stand-in-only API). Each frame is one fixed step of Time.fixedDeltaTime, then
// Update, LateUpdate, Application.onBeforeRender, coroutines and the destroys queued that frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> awoken = new HashSet<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        private static readonly List<Object> doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Exceptions thrown by message methods, logged as the engine does, kept for checks.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        /// <summary>Runs whole frames until the given simulated time has passed.</summary>
        public static void Step(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < frames; i++) Frame();
        }

        public static void Frame()
        {
            Time.Advance();
            foreach (MonoBehaviour b in Live())
                if (started.Add(b)) Send(b, "Start");
            foreach (MonoBehaviour b in Live()) Send(b, "FixedUpdate");
            foreach (MonoBehaviour b in Live()) Send(b, "Update");
            foreach (MonoBehaviour b in Live()) Send(b, "LateUpdate");
            Application.BeforeRender();
            // Coroutines resume here after LateUpdate and Application.onBeforeRender. In Unity, a
            // routine that yields null resumes after Update and before LateUpdate, so code that
            // reads what a routine set may see it one step later than it would in Unity.
            foreach (Coroutine routine in routines.ToArray()) Advance(routine);
            Flush();
        }

        /// <summary>Destroys every object of the world at once, but those kept (the loaded plug-ins).</summary>
        public static void Reset(Predicate<GameObject> keep)
        {
            foreach (GameObject root in Roots())
                if (!keep(root)) QueueDestroy(root);
            Flush();
            Errors.Clear();
        }

        internal static IEnumerable<GameObject> Roots() =>
            behaviours.Select(b => b.transform.root.gameObject).Concat(Physics.Owners()).Distinct().ToArray();

        private static IEnumerable<MonoBehaviour> Live() =>
            behaviours.Where(b => b.isActiveAndEnabled && awoken.Contains(b)).ToArray();

        internal static bool Awoken(MonoBehaviour b) => awoken.Contains(b);

        internal static void Added(Component component)
        {
            if (component is Collider collider) Physics.Register(collider);
            if (!(component is MonoBehaviour b)) return;
            behaviours.Add(b);
            if (b.gameObject.activeInHierarchy) Wake(b);
        }

        private static void Wake(MonoBehaviour b)
        {
            if (!awoken.Add(b)) return;
            Send(b, "Awake");
            if (b.isActiveAndEnabled) Send(b, "OnEnable");
        }

        internal static void Activate(GameObject root)
        {
            foreach (MonoBehaviour b in root.GetComponentsInChildren<MonoBehaviour>())
            {
                if (!awoken.Contains(b)) Wake(b);
                else if (b.enabled) Send(b, "OnEnable");
            }
        }

        internal static void Deactivate(GameObject root)
        {
            foreach (MonoBehaviour b in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (awoken.Contains(b) && b.enabled) Send(b, "OnDisable");
        }

        internal static void Send(MonoBehaviour target, string message)
        {
            MethodInfo method = Message(target.GetType(), message);
            if (method == null) return;
            try
            {
                // The return value is discarded, so a message method written as an iterator, such
                // as IEnumerator Start, runs none of its body. Unity starts such a Start as a
                // coroutine.
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException);
                Debug.LogError($"{target.GetType().Name}.{message}: {e.InnerException}");
            }
        }

        private static MethodInfo Message(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            messages[(type, message)] = found;
            return found;
        }

        internal static void QueueDestroy(Object target)
        {
            if (target && !doomed.Contains(target)) doomed.Add(target);
        }

        // Destroys what was queued this frame, calling OnDisable and OnDestroy as the engine does.
        private static void Flush()
        {
            while (doomed.Count > 0)
            {
                Object target = doomed[0];
                doomed.RemoveAt(0);
                if (!target) continue;
                if (target is GameObject go) DestroyHierarchy(go);
                else if (target is Component c) DestroyComponent(c);
                else target.destroyed = true;
            }
        }

        private static void DestroyHierarchy(GameObject go)
        {
            foreach (Transform child in go.transform.children.ToArray()) DestroyHierarchy(child.gameObject);
            foreach (Component c in go.components.ToArray()) DestroyComponent(c);
            go.transform.SetParent(null, false);
            go.destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour b && awoken.Contains(b))
            {
                if (b.isActiveAndEnabled) Send(b, "OnDisable");
                Send(b, "OnDestroy");
            }
            c.destroyed = true;
            if (c is Collider collider) Physics.Unregister(collider);
            if (c is MonoBehaviour mono)
            {
                behaviours.Remove(mono);
                awoken.Remove(mono);
                started.Remove(mono);
            }
            if (!(c is Transform)) c.gameObject.components.Remove(c);
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { Owner = owner };
            coroutine.Frames.Push(routine);
            routines.Add(coroutine);
            // The engine runs a coroutine up to its first yield at once.
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopRoutines(MonoBehaviour owner) => routines.RemoveAll(r => r.Owner == owner);

        private static void Advance(Coroutine routine)
        {
            // Only a destroyed owner ends a routine. Unity also stops a behaviour's coroutines
            // when its GameObject is deactivated, which Deactivate does not do here, so such
            // routines keep running.
            if (!routine.Owner)
            {
                routines.Remove(routine);
                return;
            }
            while (routine.Frames.Count > 0)
            {
                IEnumerator top = routine.Frames.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Errors.Add(e);
                    Debug.LogError("coroutine: " + e);
                    routines.Remove(routine);
                    return;
                }
                if (!more)
                {
                    routine.Frames.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    routine.Frames.Push(nested);
                    continue;
                }
                return;
            }
            routines.Remove(routine);
        }

        // The engine's copy of a prefab: each component is new (its own initializers run) and gets the
        // serialized fields (public or [SerializeField]) of its original; a reference into the prefab's
        // own hierarchy is pointed at the clone's counterpart.
        internal static Object Clone(Object original, Vector3? position = null, Quaternion? rotation = null)
        {
            if (original is Component component)
                return ((GameObject)Clone(component.gameObject, position, rotation)).GetComponent(component.GetType());
            if (!(original is GameObject source))
            {
                // Any other object, such as a ScriptableObject, is copied field by field, with
                // private and unserialized fields included. Its arrays, lists and other references
                // stay shared with the original, and its name gains no (Clone) suffix. Unity
                // instead copies serialized data through serialization and appends (Clone).
                var copy = (Object)original.GetType().GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(original, null);
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = Shell(source, null, map);
            root.name = source.name + "(Clone)";
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
                if (pair.Key is Component from && !(from is Transform)) Added((Component)pair.Value);
            if (source.activeSelf) root.SetActive(true);
            return root;
        }

        private static GameObject Shell(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name) { layer = source.layer };
            clone.SetActive(parent is object && source.activeSelf);
            map[source] = clone;
            map[source.transform] = clone.transform;
            if (parent is object) clone.transform.SetParent(parent, false);
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObject = clone;
                clone.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.children) Shell(child.gameObject, clone.transform, map);
            return clone;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
            Type[] bases = { typeof(MonoBehaviour), typeof(Behaviour), typeof(Component), typeof(Object) };
            for (Type t = from.GetType(); Array.IndexOf(bases, t) < 0; t = t.BaseType)
            {
                // The engine's own components keep all their data; scripts keep what is serialized.
                bool engine = t.Namespace == "UnityEngine";
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!engine && (field.IsInitOnly || field.IsNotSerialized)) continue;
                    if (!engine && !field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return !(o is null) && map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            if (value != null && value.GetType().IsClass && value.GetType().IsSerializable && !value.GetType().FullName.StartsWith("System"))
            {
                object copy = Activator.CreateInstance(value.GetType(), true);
                foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (field.IsPublic || field.GetCustomAttribute<SerializeField>() != null)
                        field.SetValue(copy, Remap(field.GetValue(value), map));
                return copy;
            }
            // Anything else is returned as it is, so a field of reference type such as a public
            // Dictionary or HashSet ends up shared between original and clone. Unity does not
            // serialize those types and leaves the clone with its own initial value.
            return value;
        }
    }

    public static class Time
    {
        private static long frames;

        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Every frame lasts exactly one fixed step, so deltaTime equals fixedDeltaTime in Update
        /// as well. In Unity it is the measured frame time and varies from frame to frame.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
        public static float time => (float)(frames * (double)fixedDeltaTime);
        public static float fixedTime => time;
        /// <summary>
        /// This is simulated time, not wall-clock time: it stands still between Step calls and
        /// advances by one fixed step per frame however fast frames are computed.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount => (int)frames;

        internal static void Advance() => frames++;
    }

    public static class Application
    {
        public static event Action onBeforeRender;

        internal static void BeforeRender() => onBeforeRender?.Invoke();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }

    public enum KeyCode
    {
        None = 0,
        Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift = 304,
        LeftControl = 306,
        LeftAlt = 308
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => down.Contains(key);

        /// <summary>Stand-in only: the keyboard state that the example and the tests set.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held) down.Add(key);
            else down.Remove(key);
        }
    }
}
