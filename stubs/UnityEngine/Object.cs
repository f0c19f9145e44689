// A plain stand-in for Unity's Object and ScriptableObject: identity, destruction that makes an object
// compare equal to null, and Instantiate, which copies through Cloner as Unity's serialisation does.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Marks a non-public field that Instantiate copies.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        private static int s_nextId;

        private readonly int _id = ++s_nextId;

        [SerializeField]
        private string m_Name = string.Empty;

        [NonSerialized]
        internal bool m_destroyed;

        public string name
        {
            get => m_Name;
            set => m_Name = value ?? string.Empty;
        }

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => !IsNull(obj);

        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && IsNull(this);

        public override int GetHashCode() => _id;

        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Removes the object at the end of the frame, or after the delay.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!IsNull(obj))
            {
                Engine.DestroyLater(obj, t);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
            {
                Engine.DestroyNow(obj);
            }
        }

        /// <summary>Keeps the object's root when the scene is unloaded (Engine.UnloadScene).</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                // Any object in the hierarchy gets its root kept here, unlike Unity, which applies
                // DontDestroyOnLoad only to root GameObjects and only warns for others.
                go.transform.root.gameObject.m_dontDestroyOnLoad = true;
            }
        }

        public static T Instantiate<T>(T original) where T : Object => Cloner.Copy(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Copy(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return Cloner.Copy(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Cloner.Copy(original, null, false, position, rotation);
        }

        /// <summary>The first live component of the type on an active object.</summary>
        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (GameObject go in Engine.Objects())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }

                // Only components are searched here, so a GameObject or ScriptableObject type
                // always gives null in this stub, unlike Unity, which can find those too.
                foreach (Component component in go.m_components)
                {
                    if (component is T found && !component.m_destroyed)
                    {
                        return found;
                    }
                }
            }

            return null;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = string.Empty;
            return instance;
        }
    }
}
