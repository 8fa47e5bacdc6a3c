// Stand-in for the engine's object model: objects, game objects, components and transforms in one
// static world (see Engine). Message methods are found by name, private ones included, as the engine
// does; Instantiate clones a prefab by the engine's serialization rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Each game object's component list starts with its transform, and activation, destruction,
    /// cloning and coroutines are all handed to Engine, which the members here call into.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
        HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        private string objectName = string.Empty;
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value ?? string.Empty; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        // A destroyed object compares equal to null and is false as a bool, as in the engine.
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed;
            bool bGone = b is null || b.destroyed;
            if (aGone || bGone) return aGone && bGone;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => name;

        public static void Destroy(Object target) => Engine.QueueDestroy(target);

        // The active objects of the world with a component of that type; the world is what the loop
        // knows, as for Engine.Reset.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Roots().SelectMany(root => root.GetComponentsInChildren<T>()).Distinct().ToArray();

        /// <summary>
        /// The body is empty, so the call changes nothing, unlike Unity, which moves the object
        /// into a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = (GameObject)Engine.Clone(original, position, rotation);
            return clone;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance is made by reflection alone and gets no Awake or OnEnable, unlike Unity,
        /// which calls both on the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject =>
            (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            if (was && !activeInHierarchy) Engine.Deactivate(this);
            else if (!was && activeInHierarchy) Engine.Activate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Engine.Added(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        /// <summary>
        /// Components on inactive game objects are found too, unlike Unity, whose overload without
        /// includeInactive skips inactive game objects.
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

        private static void Collect<T>(GameObject node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.activeInHierarchy) return;
            found.AddRange(node.GetComponents<T>());
            foreach (Transform child in node.transform.children)
                Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                bool was = isActiveAndEnabled;
                on = value;
                if (this is MonoBehaviour mono && gameObject.activeInHierarchy && Engine.Awoken(mono))
                {
                    if (was && !isActiveAndEnabled) Engine.Send(mono, "OnDisable");
                    else if (!was && isActiveAndEnabled) Engine.Send(mono, "OnEnable");
                }
            }
        }

        public bool isActiveAndEnabled => on && !destroyed && gameObject && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartRoutine(this, routine);
        public void StopAllCoroutines() => Engine.StopRoutines(this);
    }

    public class Transform : Component
    {
        private Transform parentNode;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => parentNode;
            set => SetParent(value, true);
        }

        public Transform root => parentNode ? parentNode.root : this;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (parentNode is object) parentNode.children.Remove(this);
            parentNode = newParent;
            if (newParent is object) newParent.children.Add(this);
            // Only world position and rotation are kept and localScale stays as it was, so the
            // world scale can change, unlike Unity, which also keeps the world scale.
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 lossyScale => parentNode ? Vector3.Scale(parentNode.lossyScale, localScale) : localScale;

        public Vector3 position
        {
            get => parentNode ? parentNode.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentNode ? parentNode.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentNode ? parentNode.rotation * localRotation : localRotation;
            set => localRotation = parentNode ? Quaternion.Inverse(parentNode.rotation) * value : value;
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(Divide(local.x, scale.x), Divide(local.y, scale.y), Divide(local.z, scale.z));
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            localRotation = localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);
        }

        /// <summary>
        /// Only a direct child whose name matches exactly is found, so a path with slashes finds
        /// nothing, unlike Unity, which follows the path down the hierarchy.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);

        private static float Divide(float a, float b) => Math.Abs(b) < 1e-12f ? 0f : a / b;
    }
}
