// Plain stand-in for Unity's UnityEngine.MonoBehaviour: lifecycle methods found by name,
// Invoke/InvokeRepeating/CancelInvoke and coroutines, all run by FrameLoop. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods =
            new Dictionary<(Type, string), MethodInfo>();

        internal bool m_awoken;
        internal bool m_started;

        public void Invoke(string methodName, float time) => FrameLoop.AddInvoke(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            FrameLoop.AddInvoke(this, methodName, time, repeatRate);

        public void CancelInvoke(string methodName) => FrameLoop.CancelInvokes(this, methodName);

        // Runs the routine at once up to its first yield; FrameLoop resumes it each frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!m_gameObject.activeInHierarchy)
            {
                Debug.Report("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            FrameLoop.AddCoroutine(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.m_done = true;
            }
        }

        internal void Activate()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                Call("Awake");
            }
            if (m_enabled && !m_destroyed && m_gameObject.activeInHierarchy)
            {
                Call("OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (m_awoken && m_enabled)
            {
                Call("OnDisable");
            }
            FrameLoop.StopCoroutines(this);
        }

        internal void RunDestroy()
        {
            if (m_awoken && !m_destroyed)
            {
                Call("OnDestroy");
            }
        }

        // Calls a parameterless method of that name, public or not, as Unity's messages do.
        internal bool Call(string method)
        {
            MethodInfo info = Find(GetType(), method);
            if (info == null)
            {
                return false;
            }
            try
            {
                info.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.Report(e.InnerException ?? e);
            }
            return true;
        }

        internal static MethodInfo Find(Type type, string method)
        {
            if (s_methods.TryGetValue((type, method), out MethodInfo info))
            {
                return info;
            }
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && info == null; t = t.BaseType)
            {
                info = t.GetMethod(method, flags, null, Type.EmptyTypes, null);
            }
            s_methods[(type, method)] = info;
            return info;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        private readonly IEnumerator m_routine;
        internal int m_frame;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
        }

        // One step of the routine; yield return null waits for the next frame.
        internal void Advance()
        {
            m_frame = Time.frameCount;
            try
            {
                if (!m_routine.MoveNext())
                {
                    m_done = true;
                }
            }
            catch (Exception e)
            {
                m_done = true;
                Debug.Report(e);
            }
        }
    }
}
