// The stand-in's own frame loop, in place of Unity's player loop: the example and the tests drive it with
// Frame or Run. Also Time, Debug and SystemInfo, which read from it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Steps the game only when Frame or Run is called. Each frame calls Start for behaviours not
    /// yet started, then Update, then runs due invokes and coroutines, calls LateUpdate, and ends
    /// with delayed destroys. Unlike Unity's player loop, it has no FixedUpdate or physics step.
    /// </summary>
    public static class Engine
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> s_doomed = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();

        /// <summary>Advances the game by one frame of <paramref name="deltaTime"/> seconds.</summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            List<MonoBehaviour> behaviours = Running();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (!behaviour.m_started && IsRunning(behaviour))
                {
                    behaviour.m_started = true;
                    Call(behaviour, "Start");
                }
            }

            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.m_started && IsRunning(behaviour))
                {
                    Call(behaviour, "Update");
                }
            }

            RunInvokes();
            RunCoroutines();
            foreach (MonoBehaviour behaviour in Running())
            {
                if (behaviour.m_started && IsRunning(behaviour))
                {
                    Call(behaviour, "LateUpdate");
                }
            }

            EndOfFrame();
        }

        /// <summary>Runs frames of <paramref name="step"/> seconds until <paramref name="seconds"/> have passed.</summary>
        public static void Run(float seconds, float step = 0.02f)
        {
            for (float passed = 0f; passed < seconds - 1e-4f; passed += step)
            {
                Frame(step);
            }
        }

        /// <summary>Destroys every root object not kept by DontDestroyOnLoad, as leaving a scene does.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in s_objects.ToArray())
            {
                if (!go.m_destroyed && go.transform.parent == null && !go.m_dontDestroyOnLoad)
                {
                    DestroyNow(go);
                }
            }
        }

        internal static IEnumerable<GameObject> Objects() => s_objects.ToArray();

        internal static void Register(GameObject go) => s_objects.Add(go);

        private static List<MonoBehaviour> Running()
        {
            var behaviours = new List<MonoBehaviour>();
            foreach (GameObject go in s_objects.ToArray())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }

                foreach (Component component in go.m_components.ToArray())
                {
                    if (component is MonoBehaviour behaviour)
                    {
                        behaviours.Add(behaviour);
                    }
                }
            }

            return behaviours;
        }

        private static bool IsRunning(MonoBehaviour behaviour) => !behaviour.m_destroyed && behaviour.isActiveAndEnabled;

        /// <summary>Awake, then OnEnable, for a behaviour on an active object.</summary>
        internal static void Wake(MonoBehaviour behaviour)
        {
            if (!behaviour.m_awoken)
            {
                behaviour.m_awoken = true;
                Call(behaviour, "Awake");
            }

            if (behaviour.enabled && !behaviour.m_destroyed)
            {
                Call(behaviour, "OnEnable");
            }
        }

        /// <summary>An object that has just become active in the hierarchy wakes its behaviours, parents first.</summary>
        internal static void Activated(GameObject go)
        {
            foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>(false))
            {
                Wake(behaviour);
            }
        }

        /// <summary>Wakes or disables an object's behaviours when it has come to be active in the hierarchy, or stopped being.</summary>
        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            if (go.activeInHierarchy && !wasActive)
            {
                Activated(go);
            }
            else if (wasActive && !go.activeInHierarchy)
            {
                Deactivated(go);
            }
        }

        /// <summary>
        /// This goes through inactive children too. A behaviour whose own object was switched off
        /// earlier, and so already got OnDisable, gets it again here if it is awoken and enabled,
        /// which Unity does not do.
        /// </summary>
        private static void Deactivated(GameObject go)
        {
            foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour.m_awoken && behaviour.enabled)
                {
                    Call(behaviour, "OnDisable");
                }
            }
        }

        internal static void DestroyLater(Object obj, float delay)
        {
            s_doomed.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, delay)));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed)
            {
                return;
            }

            switch (obj)
            {
                case GameObject go:
                    bool active = go.activeInHierarchy;
                    foreach (Transform child in go.transform.m_children.ToArray())
                    {
                        DestroyNow(child.gameObject);
                    }

                    foreach (Component component in go.m_components.ToArray())
                    {
                        Retire(component, active);
                    }

                    go.transform.Detach();
                    go.m_destroyed = true;
                    s_objects.Remove(go);
                    break;
                case Transform transform:
                    DestroyNow(transform.gameObject);
                    break;
                case Component component:
                    Retire(component, component.gameObject != null && component.gameObject.activeInHierarchy);
                    component.gameObject?.m_components.Remove(component);
                    break;
                default:
                    obj.m_destroyed = true;
                    break;
            }
        }

        private static void Retire(Component component, bool active)
        {
            if (component is MonoBehaviour behaviour && behaviour.m_awoken)
            {
                if (active && behaviour.enabled)
                {
                    Call(behaviour, "OnDisable");
                }

                Call(behaviour, "OnDestroy");
                behaviour.m_invokes.Clear();
                StopCoroutines(behaviour);
            }

            component.m_destroyed = true;
        }

        private static void EndOfFrame()
        {
            List<KeyValuePair<Object, float>> due = s_doomed.FindAll(entry => entry.Value <= Time.time + 1e-5f);
            s_doomed.RemoveAll(entry => entry.Value <= Time.time + 1e-5f);
            foreach (KeyValuePair<Object, float> entry in due)
            {
                DestroyNow(entry.Key);
            }
        }

        private static void RunInvokes()
        {
            foreach (MonoBehaviour behaviour in Running())
            {
                foreach (MonoBehaviour.Invocation invoke in behaviour.m_invokes.ToArray())
                {
                    if (invoke.Due > Time.time + 1e-5f || behaviour.m_destroyed || !behaviour.gameObject.activeInHierarchy
                        || !behaviour.m_invokes.Contains(invoke))
                    {
                        continue;
                    }

                    if (invoke.Rate > 0f)
                    {
                        invoke.Due += invoke.Rate;
                    }
                    else
                    {
                        behaviour.m_invokes.Remove(invoke);
                    }

                    Call(behaviour, invoke.Method);
                }
            }
        }

        internal static void AddCoroutine(Coroutine coroutine) => s_coroutines.Add(coroutine);

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in s_coroutines)
            {
                if (coroutine.Owner == owner)
                {
                    coroutine.Done = true;
                }
            }
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine coroutine in s_coroutines.ToArray())
            {
                if (coroutine.Done || coroutine.Owner.m_destroyed || !coroutine.Owner.gameObject.activeInHierarchy)
                {
                    coroutine.Done = true;
                }
                else if (Time.time + 1e-5f >= coroutine.ResumeAt)
                {
                    // A coroutine started during Update that yields null takes its next step here
                    // in the same frame, because its ResumeAt is the current time; Unity waits for
                    // the next frame.
                    Step(coroutine);
                }
            }

            s_coroutines.RemoveAll(coroutine => coroutine.Done);
        }

        /// <summary>Runs a routine to its next yield and works out when it goes on.</summary>
        internal static void Step(Coroutine coroutine)
        {
            try
            {
                if (!coroutine.Routine.MoveNext())
                {
                    coroutine.Done = true;
                    return;
                }
            }
            catch (Exception exception)
            {
                coroutine.Done = true;
                Debug.LogException(exception);
                return;
            }

            // Only WaitForSeconds delays a routine. Any other yielded value, such as a nested
            // Coroutine or IEnumerator, resumes it on the next step without running or waiting for
            // that value, unlike Unity.
            coroutine.ResumeAt = coroutine.Routine.Current is WaitForSeconds wait ? Time.time + wait.Seconds : Time.time;
        }

        /// <summary>Calls a message method of the behaviour by name, as Unity does; an exception is logged, not thrown.</summary>
        internal static void Call(MonoBehaviour behaviour, string method)
        {
            MethodInfo info = Method(behaviour.GetType(), method);
            if (info == null)
            {
                return;
            }

            try
            {
                info.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
            }
        }

        private static MethodInfo Method(Type type, string name)
        {
            string key = type.FullName + ":" + name;
            if (s_methods.TryGetValue(key, out MethodInfo cached))
            {
                return cached;
            }

            MethodInfo found = null;
            for (Type at = type; at != null && found == null; at = at.BaseType)
            {
                found = at.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            }

            s_methods[key] = found;
            return found;
        }
    }

    /// <summary>
    /// Moves only when Engine.Frame runs, starting at zero, and has no timeScale, unlike Unity's
    /// Time.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        public static int frameCount { get; internal set; }
    }

    /// <summary>Unity's log: each line to standard output.</summary>
    public static class Debug
    {
        public static void Log(object message) => System.Console.Out.WriteLine("[Info:Unity] " + message);

        public static void LogWarning(object message) => System.Console.Out.WriteLine("[Warning:Unity] " + message);

        public static void LogError(object message) => System.Console.Out.WriteLine("[Error:Unity] " + message);

        public static void LogException(Exception exception) => System.Console.Out.WriteLine("[Error:Unity] " + exception);
    }

    /// <summary>
    /// Reports Vulkan whenever -nographics is not on the command line, where Unity reports the
    /// device actually in use.
    /// </summary>
    public static class SystemInfo
    {
        /// <summary>Null when the game was started with -nographics, as a dedicated server is.</summary>
        public static GraphicsDeviceType graphicsDeviceType =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-nographics") >= 0 ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }
}
