// Plain stand-in for Unity's UnityEngine.Transform: parent and ordered children, Find by path,
// local and world position/rotation/scale. Only what the plugin and the other stand-ins call.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        internal Transform()
        {
        }

        public Vector3 localPosition
        {
            get => GetLocalPosition();
            set => SetLocalPosition(value);
        }

        internal virtual Vector3 GetLocalPosition() => m_localPosition;

        internal virtual void SetLocalPosition(Vector3 value) => m_localPosition = value;

        public Vector3 position
        {
            get => m_parent != null ? m_parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value;
        }

        public Quaternion localRotation
        {
            get => m_localRotation;
            set => m_localRotation = value;
        }

        internal Quaternion rotation
        {
            get => m_parent != null ? Quaternion.Mul(m_parent.rotation, m_localRotation) : m_localRotation;
            set => m_localRotation = m_parent != null ? Quaternion.Mul(Quaternion.Inverse(m_parent.rotation), value) : value;
        }

        public Vector3 localScale
        {
            get => m_localScale;
            set => m_localScale = value;
        }

        // The product of the scales up the hierarchy (rotations are not folded in).
        public Vector3 lossyScale => m_parent != null ? Vector3.Mul(m_parent.lossyScale, m_localScale) : m_localScale;

        public Transform parent => m_parent;

        public int childCount => m_children.Count;

        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == this || (parent != null && parent.IsChildOf(this)))
            {
                return;
            }
            bool was = m_gameObject.activeInHierarchy;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            Attach(parent);
            if (worldPositionStays)
            {
                rotation = worldRotation;
                localScale = m_parent != null ? Vector3.Div(worldScale, m_parent.lossyScale) : worldScale;
                position = worldPosition;
            }
            if (m_gameObject.activeInHierarchy != was)
            {
                GameObject.Propagate(m_gameObject, !was);
            }
        }

        internal void Attach(Transform parent)
        {
            if (m_parent != null)
            {
                m_parent.m_children.Remove(this);
            }
            m_parent = parent;
            if (parent != null)
            {
                parent.m_children.Add(this);
            }
        }

        // Path of child names separated by '/', searched among children only.
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        /// <summary>
        /// A root always gives 0 here, whereas Unity gives its index among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => m_parent != null ? m_parent.m_children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            // Roots are left in place here, whereas Unity reorders them among the scene's root
            // objects.
            if (m_parent == null)
            {
                return;
            }
            List<Transform> siblings = m_parent.m_children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // True for the parent itself too, as in Unity.
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (t == parent)
                {
                    return true;
                }
            }
            return false;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 local = localPosition + m_localRotation * Vector3.Mul(m_localScale, position);
            return m_parent != null ? m_parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 inParent = m_parent != null ? m_parent.InverseTransformPoint(position) : position;
            return Vector3.Div(Quaternion.Inverse(m_localRotation) * (inParent - localPosition), m_localScale);
        }

        /// <summary>
        /// This walks a copy of the children, so reparenting a child inside a foreach skips none,
        /// unlike Unity's enumerator, which reads the live child list.
        /// </summary>
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }
}
