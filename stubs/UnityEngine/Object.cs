// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, Transform):
// plain objects in one process, no engine. A destroyed object compares equal to null, as in Unity.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None,
        HideAndDontSave
    }

    public class Object
    {
        private static int s_nextInstanceId;
        private readonly int m_instanceId = ++s_nextInstanceId;
        private bool m_destroyed;

        public virtual string name { get; set; }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        /// <summary>
        /// The object is marked destroyed and detached at once, whereas Unity defers the actual
        /// destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                obj.m_destroyed = true;
                obj.OnDestroyed();
            }
        }

        // One scene here: nothing is unloaded.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in GameObject.s_live.ToArray())
            {
                if (!gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (gameObject is T self)
                {
                    found.Add(self);
                }
                foreach (Component component in gameObject.m_components)
                {
                    if (component is T match)
                    {
                        found.Add(match);
                    }
                }
            }
            return found.ToArray();
        }

        internal virtual void OnDestroyed()
        {
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Only reference identity counts here, so a destroyed object's Equals(null) is false;
        /// Unity's Equals uses the same null-aware comparison as ==, which gives true.
        /// </summary>
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.m_gameObject = this;
            m_components.Add(transform);
            s_live.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only the flag changes: no OnEnable, OnDisable or first Awake is called, unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.m_gameObject = this;
            m_components.Add(component);
            // Only Awake is called here; Unity also calls OnEnable on adding an enabled behaviour
            // to an active object and later Start before its first Update.
            if (activeInHierarchy && component is MonoBehaviour behaviour)
            {
                behaviour.Call("Awake");
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T match)
                {
                    return match;
                }
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            // Every ancestor is searched whatever its active state, while Unity's
            // GetComponentInParent by default returns components only from active objects.
            for (Transform current = transform; current != null; current = current.parent)
            {
                T match = current.gameObject.GetComponent<T>();
                if (match != null)
                {
                    return match;
                }
            }
            return default(T);
        }

        // Calls the named method on every behaviour of this object, as Unity does with Awake, Update and the rest.
        public void SendMessage(string methodName)
        {
            // A message with no receiver is ignored silently, whereas Unity's default
            // RequireReceiver option logs an error.
            foreach (Component component in m_components.ToArray())
            {
                if (component is MonoBehaviour behaviour && behaviour != null)
                {
                    behaviour.Call(methodName);
                }
            }
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (Component component in m_components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
            foreach (Transform child in transform.m_children)
            {
                child.gameObject.CollectInChildren(found, includeInactive);
            }
        }

        internal override void OnDestroyed()
        {
            s_live.Remove(this);
            transform.SetParent(null, true);
            foreach (Transform child in transform.m_children.ToArray())
            {
                Destroy(child.gameObject);
            }
            foreach (Component component in m_components.ToArray())
            {
                Destroy(component);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject.transform; }
        }

        public override string name
        {
            get { return m_gameObject.name; }
            set { m_gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return m_gameObject.GetComponentInParent<T>();
        }

        internal override void OnDestroyed()
        {
            m_gameObject.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal void Call(string methodName)
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo method = GetType().GetMethod(methodName, flags, null, System.Type.EmptyTypes, null);
            if (method != null)
            {
                method.Invoke(this, null);
            }
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            Call("OnDestroy");
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 position { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 forward { get; set; } = new Vector3(0f, 0f, 1f);

        public Transform parent { get; private set; }

        // Positions here are world positions; a parent only groups its children.
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null)
            {
                parent.m_children.Remove(this);
            }
            parent = newParent;
            if (newParent != null)
            {
                newParent.m_children.Add(this);
            }
        }

        public Transform Find(string childName)
        {
            // Only direct children with exactly this name match; Unity's Transform.Find also
            // accepts slash-separated paths to deeper descendants.
            return m_children.Find(child => child.name == childName);
        }
    }
}
