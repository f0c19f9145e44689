// The stand-in's copy of Unity's serialisation, behind Object.Instantiate: a whole hierarchy is copied,
// serialisable plain classes, arrays and lists by value, and references into the copied hierarchy are
// pointed at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private const int MaxDepth = 10;

        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        private static readonly object Skip = new object();

        internal static T Copy<T>(T original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
            where T : Object
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var plain = (Object)New(original.GetType());
                CopyFields(original, plain, new Dictionary<Object, Object>(), 0);
                plain.name = original.name + "(Clone)";
                return (T)plain;
            }

            var map = new Dictionary<Object, Object>();
            var copies = new List<GameObject>();
            GameObject root = Shell(source, map, copies);
            foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
            {
                CopyFields(pair.Key, pair.Value, map, 0);
            }

            root.name = source.name + "(Clone)";
            Transform rootTransform = root.transform;
            if (parent != null)
            {
                Vector3 worldPosition = source.transform.position;
                Quaternion worldRotation = source.transform.rotation;
                parent.Adopt(rootTransform);
                if (worldPositionStays)
                {
                    rootTransform.position = worldPosition;
                    rootTransform.rotation = worldRotation;
                }
            }

            if (position.HasValue)
            {
                rootTransform.position = position.Value;
            }

            if (rotation.HasValue)
            {
                rootTransform.rotation = rotation.Value;
            }

            foreach (GameObject copy in copies)
            {
                Engine.Register(copy);
            }

            if (root.activeInHierarchy)
            {
                Engine.Activated(root);
            }

            return (T)map[original];
        }

        /// <summary>Empty copies of the objects and components, in the same hierarchy, recorded in the map.</summary>
        private static GameObject Shell(GameObject source, Dictionary<Object, Object> map, List<GameObject> copies)
        {
            var copy = new GameObject(true);
            map[source] = copy;
            copies.Add(copy);
            foreach (Component component in source.m_components)
            {
                var twin = (Component)New(component.GetType());
                map[component] = twin;
                if (component is Transform transform)
                {
                    copy.SetTransform((Transform)twin);
                }
                else
                {
                    copy.Attach(twin);
                }
            }

            foreach (Transform child in source.transform.m_children)
            {
                GameObject childCopy = Shell(child.gameObject, map, copies);
                copy.transform.Adopt(childCopy.transform);
            }

            return copy;
        }

        private static object New(Type type)
        {
            return type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo field in Fields(from.GetType()))
            {
                object value = Value(field.GetValue(from), map, depth);
                if (!ReferenceEquals(value, Skip))
                {
                    field.SetValue(to, value);
                }
            }
        }

        private static object Value(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null)
            {
                // A null field of a plain serialisable class stays null in the copy here, whereas
                // Unity's serialiser keeps no null for such fields and gives the clone a fresh
                // default instance.
                return null;
            }

            if (value is Object unityObject)
            {
                return map.TryGetValue(unityObject, out Object copy) ? copy : unityObject;
            }

            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal)
            {
                return value;
            }

            if (depth >= MaxDepth)
            {
                return Skip;
            }

            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object element = Value(array.GetValue(i), map, depth + 1);
                    copy.SetValue(ReferenceEquals(element, Skip) ? null : element, i);
                }

                return copy;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object element in (IList)value)
                {
                    object item = Value(element, map, depth + 1);
                    copy.Add(ReferenceEquals(item, Skip) ? null : item);
                }

                return copy;
            }

            if (type.IsValueType)
            {
                // The boxed value is already a copy; only its references still need following.
                CopyFields(value, value, map, depth + 1);
                return value;
            }

            if (!type.IsDefined(typeof(SerializableAttribute), false) || typeof(Delegate).IsAssignableFrom(type) || type.Namespace?.StartsWith("System") == true)
            {
                return Skip;
            }

            // The copy takes the value's runtime type, so a subclass instance stays a subclass
            // with all its fields, whereas Unity, without SerializeReference, serialises such a
            // field by its declared type and the clone keeps only that type's fields.
            object twin = New(type);
            CopyFields(value, twin, map, depth + 1);
            return twin;
        }

        /// <summary>
        /// The fields Unity would serialise: public or [SerializeField] ones, and every field of the engine's own
        /// types, whose state Unity keeps natively; never readonly, [NonSerialized] or delegate fields.
        /// </summary>
        private static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] cached))
            {
                return cached;
            }

            var fields = new List<FieldInfo>();
            for (Type at = type; at != null && at != typeof(object); at = at.BaseType)
            {
                bool engine = at.Namespace != null && at.Namespace.StartsWith("UnityEngine");
                foreach (FieldInfo field in at.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute)) || typeof(Delegate).IsAssignableFrom(field.FieldType))
                    {
                        continue;
                    }

                    if (engine || field.IsPublic || field.IsDefined(typeof(SerializeField)))
                    {
                        fields.Add(field);
                    }
                }
            }

            cached = fields.ToArray();
            s_fields[type] = cached;
            return cached;
        }
    }
}
