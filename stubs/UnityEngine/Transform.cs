// A plain stand-in for Unity's Transform and RectTransform: the hierarchy, paths, and position, rotation
// and scale through the parents.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1,
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new List<Transform>();

        [System.NonSerialized]
        private Transform _parent;

        [SerializeField]
        private Vector3 m_LocalPosition;

        [SerializeField]
        private Quaternion m_LocalRotation = Quaternion.identity;

        [SerializeField]
        private Vector3 m_LocalScale = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent == null ? this : _parent.root;

        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set => m_LocalPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = value;
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        public Vector3 localEulerAngles
        {
            get => m_LocalRotation.eulerAngles;
            set => m_LocalRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => _parent == null ? m_LocalPosition : _parent.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? m_LocalRotation : _parent.rotation * m_LocalRotation;
            set => m_LocalRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => _parent == null ? m_LocalScale : Vector3.Scale(_parent.lossyScale, m_LocalScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, point);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent == null ? point : _parent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(m_LocalRotation) * (inParent - m_LocalPosition);
            return new Vector3(Divide(unrotated.x, m_LocalScale.x), Divide(unrotated.y, m_LocalScale.y), Divide(unrotated.z, m_LocalScale.z));
        }

        private static float Divide(float value, float scale) => scale == 0f ? 0f : value / scale;

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>Moves under the new parent, keeping the world placement when asked to.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == _parent)
            {
                return;
            }

            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            _parent?.m_children.Remove(this);
            _parent = parent;
            _parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = _parent == null ? Vector3.one : _parent.lossyScale;
                m_LocalScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }

            Engine.ActiveChanged(gameObject, wasActive);
        }

        internal void Adopt(Transform child)
        {
            child._parent = this;
            m_children.Add(child);
        }

        internal void Detach()
        {
            _parent?.m_children.Remove(this);
            _parent = null;
        }

        /// <summary>A child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string step in path.Split('/'))
            {
                at = at.m_children.Find(child => child.name == step);
                if (at == null)
                {
                    return null;
                }
            }

            return at;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform at = this; at != null; at = at._parent)
            {
                if (at == parent)
                {
                    return true;
                }
            }

            return false;
        }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion turn = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self)
            {
                m_LocalRotation = m_LocalRotation * turn;
            }
            else
            {
                rotation = turn * rotation;
            }
        }
    }

    /// <summary>A UI element's anchors and offsets; nothing is laid out.</summary>
    public sealed class RectTransform : Component
    {
        /// <summary>
        /// Unlike Unity, where RectTransform derives from Transform, this stub's RectTransform is a
        /// separate Component, so it has no parent, children or position. Its anchors and offsets
        /// are plain stored values, and setting them moves or resizes nothing.
        /// </summary>
        public Vector2 anchorMin { get; set; }

        public Vector2 anchorMax { get; set; }

        public Vector2 offsetMin { get; set; }

        public Vector2 offsetMax { get; set; }
    }
}
