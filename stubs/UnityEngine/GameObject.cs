// Plain stand-in for Unity's UnityEngine.GameObject: components, active state with
// OnEnable/OnDisable, and destruction of a whole hierarchy. Only what the plugin and stand-ins call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // Every live GameObject, in creation order; FrameLoop walks it each frame.
        internal static readonly List<GameObject> s_all = new List<GameObject>();

        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        private bool m_destroying;

        // A RectTransform among the types becomes the transform; the rest are added in order.
        public GameObject(string name, params Type[] components)
            : this(name, components != null && Array.Exists(components, t => t == typeof(RectTransform)))
        {
            if (components == null)
            {
                return;
            }
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            s_all.Add(this);
        }

        public Transform transform => m_transform;

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                {
                    if (!t.m_gameObject.m_activeSelf)
                    {
                        return false;
                    }
                }
                // A destroyed GameObject reports false here, where Unity throws
                // MissingReferenceException when the property is read.
                return !m_destroyed && !m_destroying;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed)
            {
                return;
            }
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (activeInHierarchy != was)
            {
                Propagate(this, !was);
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T found && !c.m_destroyed)
                {
                    return found;
                }
            }
            return default;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// RequireComponent attributes are not read here, so the components a type requires are not
        /// added with it as Unity adds them; only Graphic types get their RectTransform.
        /// </summary>
        internal Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform))
            {
                return EnsureRectTransform();
            }
            if (typeof(UI.Graphic).IsAssignableFrom(componentType))
            {
                EnsureRectTransform();
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy)
            {
                behaviour.Activate();
            }
            return component;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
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
            foreach (Component c in go.m_components)
            {
                if (c is T item && !c.m_destroyed)
                {
                    found.Add(item);
                }
            }
            foreach (Transform child in go.m_transform.m_children)
            {
                Collect(child.m_gameObject, includeInactive, found);
            }
        }

        // Swaps a plain Transform for a RectTransform, as Unity does for UI components.
        private RectTransform EnsureRectTransform()
        {
            if (m_transform is RectTransform rect)
            {
                return rect;
            }
            Transform old = m_transform;
            rect = new RectTransform { m_gameObject = this };
            rect.m_localPosition = old.m_localPosition;
            rect.m_localRotation = old.m_localRotation;
            rect.m_localScale = old.m_localScale;
            rect.m_children.AddRange(old.m_children);
            foreach (Transform child in rect.m_children)
            {
                child.m_parent = rect;
            }
            rect.m_parent = old.m_parent;
            if (old.m_parent != null)
            {
                old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rect;
            }
            m_components[m_components.IndexOf(old)] = rect;
            m_transform = rect;
            old.m_destroyed = true;
            return rect;
        }

        // Runs Awake/OnEnable (or OnDisable) down the part of the hierarchy whose state changed.
        internal static void Propagate(GameObject go, bool active)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (go.m_destroyed || go.activeInHierarchy != active)
                {
                    return;
                }
                if (c is MonoBehaviour behaviour && !c.m_destroyed)
                {
                    if (active)
                    {
                        behaviour.Activate();
                    }
                    else
                    {
                        behaviour.Deactivate();
                    }
                }
            }
            foreach (Transform child in go.m_transform.m_children.ToArray())
            {
                if (child.m_gameObject.m_activeSelf)
                {
                    Propagate(child.m_gameObject, active);
                }
            }
        }

        internal void RemoveComponent(Component component)
        {
            if (component.m_destroyed || component is Transform)
            {
                return;
            }
            if (component is MonoBehaviour behaviour)
            {
                if (activeInHierarchy)
                {
                    behaviour.Deactivate();
                }
                behaviour.RunDestroy();
            }
            component.m_destroyed = true;
            m_components.Remove(component);
        }

        internal override void DestroyNow()
        {
            if (m_destroyed || m_destroying)
            {
                return;
            }
            bool was = activeInHierarchy;
            MarkDestroying(this);
            if (was)
            {
                Propagate(this, false);
            }
            var tree = new List<GameObject>();
            Flatten(this, tree);
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c is MonoBehaviour behaviour)
                    {
                        behaviour.RunDestroy();
                    }
                }
            }
            foreach (GameObject go in tree)
            {
                go.m_destroyed = true;
                s_all.Remove(go);
                foreach (Component c in go.m_components)
                {
                    c.m_destroyed = true;
                }
            }
            Transform parent = m_transform.m_parent;
            if (parent != null)
            {
                parent.m_children.Remove(m_transform);
                m_transform.m_parent = null;
            }
        }

        private static void MarkDestroying(GameObject go)
        {
            go.m_destroying = true;
            foreach (Transform child in go.m_transform.m_children)
            {
                MarkDestroying(child.m_gameObject);
            }
        }

        private static void Flatten(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go.m_transform.m_children.ToArray())
            {
                Flatten(child.m_gameObject, tree);
            }
        }
    }
}
