// Plain stand-in for Unity's UnityEngine.Object: names, instance ids, the rule that a destroyed
// object equals null, Instantiate and Destroy. Only what the plugin and the stand-ins call.
using System;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    // Marks a private field that Instantiate copies, as Unity's serializer does.
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_instanceId = ++s_nextId;
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name
        {
            get => m_name;
            set => m_name = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_instanceId;

        // A destroyed object (or a missing one) compares equal to null.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.m_destroyed;
            bool yNull = (object)y == null || y.m_destroyed;
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => exists != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;

        public override int GetHashCode() => m_instanceId;

        // Deep-copies the original's GameObject hierarchy (see Cloning.cs) under parent.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Cloning.Instantiate(original, parent, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return Cloning.Instantiate(original, parent, worldPositionStays);
        }

        // Destroyed at the end of the current frame (FrameLoop.Step).
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                FrameLoop.QueueDestroy(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null)
            {
                obj.DestroyNow();
            }
        }

        // Nothing to keep across scene loads here: there is one world until FrameLoop.Reset.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
        }
    }
}
