// A plain stand-in for Unity's Component, Behaviour and MonoBehaviour: the lifecycle calls, Invoke by
// method name and coroutines, all driven by Engine's frame loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's component classes on top of Engine's frame loop, where Engine finds message
    /// methods such as Awake, OnEnable and Update by name and calls them. Unlike Unity's
    /// MonoBehaviour, it offers no StopCoroutine or StopAllCoroutines. A coroutine ends only when
    /// it finishes or throws, or when its behaviour is destroyed or its object stops being active
    /// in the hierarchy.
    /// </summary>
    public class Component : Object
    {
        [NonSerialized]
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.transform;

        public new string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set
            {
                if (m_gameObject != null)
                {
                    m_gameObject.name = value;
                }
            }
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);

        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);

        public override string ToString() => name + " (" + GetType().Name + ")";
    }

    public class Behaviour : Component
    {
        [SerializeField]
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }

                m_Enabled = value;
                if (this is MonoBehaviour behaviour && behaviour.m_awoken && m_gameObject != null && m_gameObject.activeInHierarchy)
                {
                    Engine.Call(behaviour, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }

        internal float Seconds { get; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }

        internal MonoBehaviour Owner { get; }

        internal IEnumerator Routine { get; }

        internal float ResumeAt;

        internal bool Done;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized]
        internal bool m_awoken;
        [NonSerialized]
        internal bool m_started;
        internal readonly List<Invocation> m_invokes = new List<Invocation>();

        internal sealed class Invocation
        {
            internal string Method;
            internal float Due;
            internal float Rate;
        }

        public void Invoke(string methodName, float time)
        {
            m_invokes.Add(new Invocation { Method = methodName, Due = Time.time + time, Rate = -1f });
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            m_invokes.Add(new Invocation { Method = methodName, Due = Time.time + time, Rate = repeatRate });
        }

        public void CancelInvoke(string methodName) => m_invokes.RemoveAll(invoke => invoke.Method == methodName);

        public void CancelInvoke() => m_invokes.Clear();

        /// <summary>Runs the routine up to its first yield now, and on from the frames after.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Engine.Step(coroutine);
            if (!coroutine.Done)
            {
                Engine.AddCoroutine(coroutine);
            }

            return coroutine;
        }
    }
}
