// Plain stand-in for the copying behind Unity's Object.Instantiate: copies a GameObject hierarchy,
// its components' serialized fields (public or [SerializeField], not [NonSerialized]), and points
// references into the original hierarchy at the copies. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloning
    {
        internal static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // Only a GameObject or a Component is accepted here, and anything else throws. Unity's
            // Instantiate also clones assets such as a ScriptableObject.
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null or not a scene object.");
            }
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component from && !(from is Transform))
                {
                    CopyFields(from, pair.Value, map, 0);
                }
            }
            Transform t = copy.m_transform;
            Vector3 worldPosition = source.m_transform.position;
            Quaternion worldRotation = source.m_transform.rotation;
            Vector3 worldScale = source.m_transform.lossyScale;
            t.Attach(parent);
            if (worldPositionStays)
            {
                t.rotation = worldRotation;
                t.localScale = parent != null ? Vector3.Div(worldScale, parent.lossyScale) : worldScale;
                t.position = worldPosition;
            }
            if (copy.activeInHierarchy)
            {
                GameObject.Propagate(copy, true);
            }
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            Transform from = source.m_transform;
            var copy = new GameObject(source.name, from is RectTransform);
            copy.m_activeSelf = source.m_activeSelf;
            copy.hideFlags = source.hideFlags;
            Transform to = copy.m_transform;
            to.m_localPosition = from.m_localPosition;
            to.m_localRotation = from.m_localRotation;
            to.m_localScale = from.m_localScale;
            if (from is RectTransform a && to is RectTransform b)
            {
                b.m_anchorMin = a.m_anchorMin;
                b.m_anchorMax = a.m_anchorMax;
                b.m_pivot = a.m_pivot;
                b.m_anchoredPosition = a.m_anchoredPosition;
                b.m_sizeDelta = a.m_sizeDelta;
            }
            map[source] = copy;
            map[from] = to;
            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.m_destroyed)
                {
                    continue;
                }
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.m_gameObject = copy;
                copy.m_components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in from.m_children)
            {
                GameObject childCopy = CopyTree(child.m_gameObject, map);
                childCopy.m_transform.Attach(to);
            }
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.DeclaredOnly;
            for (Type type = from.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(flags))
                {
                    if (Serialized(field) && Copy(field.GetValue(from), field.FieldType, map, depth, out object value))
                    {
                        field.SetValue(to, value);
                    }
                }
            }
        }

        private static bool Serialized(FieldInfo field) =>
            (field.IsPublic || field.IsDefined(typeof(SerializeField))) && !field.IsDefined(typeof(NonSerializedAttribute)) &&
            !field.IsInitOnly && !typeof(Delegate).IsAssignableFrom(field.FieldType);

        // The copied value, or false for a type the serializer leaves alone (the copy keeps its own).
        private static bool Copy(object value, Type type, Dictionary<Object, Object> map, int depth, out object copy)
        {
            copy = value;
            // A null field of a [Serializable] class stays null in the copy here, whereas Unity's
            // serializer gives such a field a new default instance.
            if (value == null || value is string || type.IsPrimitive || type.IsEnum)
            {
                return true;
            }
            if (value is Object obj)
            {
                copy = map.TryGetValue(obj, out Object mapped) ? mapped : obj;
                return true;
            }
            if (type.IsValueType)
            {
                return true;
            }
            if (depth > 10)
            {
                return false;
            }
            if (value is Array array)
            {
                Type element = type.GetElementType();
                Array items = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    if (Copy(array.GetValue(i), element, map, depth + 1, out object item))
                    {
                        items.SetValue(item, i);
                    }
                }
                copy = items;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                foreach (object entry in (IList)value)
                {
                    list.Add(Copy(entry, element, map, depth + 1, out object item) ? item : null);
                }
                copy = list;
                return true;
            }
            // A field that holds an instance of a subclass of its declared type fails this check,
            // so the copy keeps its own value; Unity would copy that value as the declared type.
            if (type.IsDefined(typeof(SerializableAttribute), false) && value.GetType() == type)
            {
                copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    Type.EmptyTypes) != null ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, copy, map, depth + 1);
                return true;
            }
            return false;
        }
    }
}
