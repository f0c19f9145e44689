// A plain stand-in for Unity's GameObject: its components, its transform, and being active, which
// decides whether Awake, OnEnable and the frame loop reach its behaviours.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's GameObject over Engine's list of objects. Being active in the hierarchy
    /// comes from each object's own flag and its parents' flags, and changes to it go through
    /// Engine to wake or disable behaviours.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();

        [SerializeField]
        private bool m_IsActive = true;

        [NonSerialized]
        private Transform _transform;

        [NonSerialized]
        internal bool m_dontDestroyOnLoad;

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            Attach(_transform);
            Engine.Register(this);
        }

        /// <summary>For Cloner: an object with no transform yet and not yet known to the frame loop.</summary>
        internal GameObject(bool bare)
        {
        }

        internal void SetTransform(Transform transform)
        {
            _transform = transform;
            Attach(transform);
        }

        public Transform transform => _transform;

        public int layer { get; set; }

        /// <summary>
        /// Takes any string, where Unity throws for a tag that is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => m_IsActive;

        public bool activeInHierarchy => m_IsActive && !m_destroyed && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);

        public GameObject gameObject => this;

        public void SetActive(bool value)
        {
            if (m_IsActive == value)
            {
                return;
            }

            bool wasActive = activeInHierarchy;
            m_IsActive = value;
            Engine.ActiveChanged(this, wasActive);
        }

        internal void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Constructs the component and, on an active object, runs its Awake and OnEnable at once.</summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour)
            {
                Engine.Wake(behaviour);
            }

            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T found)
                {
                    return found;
                }
            }

            return default;
        }

        public Component GetComponent(Type type)
        {
            return m_components.Find(type.IsInstanceOfType);
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component component in m_components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }

            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        /// <summary>Depth first, this object included; inactive objects only when asked for.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }

            foreach (Component component in go.m_components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }

            foreach (Transform child in go.transform.m_children.ToArray())
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                if (!includeInactive && !at.gameObject.activeInHierarchy)
                {
                    continue;
                }

                T found = at.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }

        /// <summary>
        /// Matches the whole name only and returns the first active match in the order objects were
        /// registered; Unity also takes a path with slashes.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in Engine.Objects())
            {
                if (go.name == name && go.activeInHierarchy)
                {
                    return go;
                }
            }

            return null;
        }
    }
}
