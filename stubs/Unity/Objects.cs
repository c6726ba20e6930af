// Stand-in for Unity's object model (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject and the attributes scripts carry. A plain replacement so the plugin runs here: objects
// live in one registry until destroyed, a destroyed object compares equal to null, and components get
// their lifecycle calls from the frame loop in StandIn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public class Object
    {
        static int lastId;

        // Every object not yet destroyed, in creation order.
        internal static readonly List<Object> Live = new();

        internal int id;
        internal bool destroyed;
        string objectName = "";

        public Object()
        {
            id = ++lastId;
            Live.Add(this);
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value;

        public int GetInstanceID() => id;

        internal static bool Alive(Object o) => o is not null && !o.destroyed;

        public static implicit operator bool(Object o) => Alive(o);

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = Alive(a), aliveB = Alive(b);
            if (!aliveA || !aliveB) return aliveA == aliveB;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => id;
        public override string ToString() => $"{name} ({GetType().Name})";

        // Takes effect at the end of the current frame (after OnGUI), as in Unity.
        public static void Destroy(Object obj) => Lifecycle.QueueDestroy(obj);

        // The root of the target's hierarchy outlives StandIn.Reset, the stand-in's scene load.
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target switch { GameObject g => g, Component c => c.gameObject, _ => null };
            if (go is not null) go.transform.root.gameObject.kept = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloning.Clone(original, null, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloning.Clone(original, position, rotation, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloning.Clone(original, null, null, parent);

        // Objects of type T that are active: components and GameObjects count when their GameObject is
        // active in the hierarchy; other objects always count.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            IEnumerable<T> found = Live.OfType<T>().Where(o => !o.destroyed && o switch
            {
                Component c => c.gameObject && c.gameObject.activeInHierarchy,
                GameObject g => g.activeInHierarchy,
                _ => true
            });
            return sortMode == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.id).ToArray() : found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelfField = true;
        internal bool kept;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.gameObject = this;
            components.Add(t);
            transform = t;
        }

        public Transform transform { get; }
        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31 and reports an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is kept here; Unity throws when the tag being set is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfField;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t is not null; t = t.parentTransform)
                    if (!t.gameObject.activeSelfField) return false;
                return !destroyed;
            }
        }

        /// <summary>
        /// This stub only compares the strings; Unity also reports an error when the tag is not
        /// defined.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            bool before = activeInHierarchy;
            if (value)
            {
                activeSelfField = true;
                if (!before && activeInHierarchy) Lifecycle.ActivateTree(this);
            }
            else
            {
                if (before) Lifecycle.DeactivateTree(this);
                activeSelfField = false;
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // The components named by [RequireComponent] are added first when missing.
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent require in componentType.GetCustomAttributes<RequireComponent>(true))
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (needed is not null && !GetComponent(needed)) AddComponent(needed);
            Component c = Attach(componentType);
            if (activeInHierarchy) Lifecycle.Activate(c);
            return c;
        }

        // Creates and attaches a component without any lifecycle call.
        internal Component Attach(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            Lifecycle.Register(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => Alive(c as Object));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => Alive(c) && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => Alive(c)).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // Depth first: this object, then each child's subtree in order.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.children.ToArray()) Collect(child, includeInactive, found);
        }

        // This object, then its parents up to the root.
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t is not null; t = t.parentTransform)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c is not null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        // Lifecycle state the frame loop keeps (see Lifecycle).
        internal long sequence;
        internal bool awoken, enabledCalled, started;
        GameObject owner;

        public GameObject gameObject
        {
            get => owner;
            internal set => owner = value;
        }

        public Transform transform => owner.transform;

        public string tag
        {
            get => owner.tag;
            set => owner.tag = value;
        }

        internal override string GetName() => owner is not null ? owner.name : base.GetName();

        internal override void SetName(string value)
        {
            if (owner is not null) owner.name = value;
            else base.SetName(value);
        }

        // Whether OnEnable is due while the object is active; Behaviour answers with its enabled flag.
        internal virtual bool LifecycleEnabled => true;

        public bool CompareTag(string tag) => owner.tag == tag;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool enabledField = true;

        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (!gameObject || !gameObject.activeInHierarchy) return;
                if (value) Lifecycle.Activate(this);
                else Lifecycle.Disable(this);
            }
        }

        public bool isActiveAndEnabled => enabledField && awoken && gameObject && gameObject.activeInHierarchy;

        internal override bool LifecycleEnabled => enabledField;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new();

        // The routine runs at once up to its first yield; Unity refuses to start one on an inactive object.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(this, routine);
            coroutines.Add(c);
            Lifecycle.Coroutines.Add(c);
            c.Step();
            return c;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// No lifecycle call follows creation here, unlike Unity, which calls Awake and OnEnable on
        /// a new ScriptableObject.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;

        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;

        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) => m_Type1 = requiredComponent2;
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) => m_Type2 = requiredComponent3;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
