// Part of the plain Unity stand-in, not a Unity API: the frame driver. The host steps frames, and
// each step runs what Unity's player loop would: Start, Update, animators, LateUpdate, Invoke
// calls, coroutines and the destroys queued by Object.Destroy. Reset empties the world.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class FrameLoop
    {
        private sealed class InvokeCall
        {
            internal MonoBehaviour Owner;
            internal string Method;
            internal float Due;
            internal float Repeat;
            internal bool Cancelled;
        }

        private static readonly List<Object> s_destroyQueue = new List<Object>();
        private static readonly List<InvokeCall> s_invokes = new List<InvokeCall>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        // Raised by Reset after every object is destroyed, for statics kept outside Unity's types.
        public static event Action Resetting;

        /// <summary>
        /// This loop never calls FixedUpdate, unlike Unity's player loop.
        /// </summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            var behaviours = new List<MonoBehaviour>();
            var animators = new List<Animator>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.m_components)
                {
                    if (c is MonoBehaviour behaviour && behaviour.m_awoken)
                    {
                        behaviours.Add(behaviour);
                    }
                    else if (c is Animator animator)
                    {
                        animators.Add(animator);
                    }
                }
            }
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.isActiveAndEnabled && !behaviour.m_started)
                {
                    behaviour.m_started = true;
                    behaviour.Call("Start");
                }
            }
            Run(behaviours, "Update");
            foreach (Animator animator in animators)
            {
                if (animator.isActiveAndEnabled)
                {
                    animator.Update(Time.deltaTime);
                }
            }
            Run(behaviours, "LateUpdate");
            RunInvokes();
            // Coroutines resume here after LateUpdate and the Invoke calls; in Unity, a coroutine
            // waiting on yield return null resumes after Update and before LateUpdate.
            RunCoroutines();
            FlushDestroyQueue();
        }

        // Steps frames of deltaTime until that many seconds have passed.
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            int steps = (int)Math.Ceiling(seconds / deltaTime - 1e-3);
            for (int i = 0; i < steps; i++)
            {
                Step(deltaTime);
            }
        }

        // Destroys every GameObject (OnDisable/OnDestroy run), raises Resetting, then clears the
        // queued calls, time and screen size. Assets (sprites, textures, controllers) live on.
        public static void Reset()
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.m_transform.m_parent == null)
                {
                    go.DestroyNow();
                }
            }
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                go.DestroyNow();
            }
            Resetting?.Invoke();
            s_destroyQueue.Clear();
            s_invokes.Clear();
            s_coroutines.Clear();
            Time.Reset();
            Screen.Reset();
        }

        private static void Run(List<MonoBehaviour> behaviours, string method)
        {
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.m_started && behaviour.isActiveAndEnabled)
                {
                    behaviour.Call(method);
                }
            }
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!s_destroyQueue.Contains(obj))
            {
                s_destroyQueue.Add(obj);
            }
        }

        private static void FlushDestroyQueue()
        {
            while (s_destroyQueue.Count > 0)
            {
                Object[] queued = s_destroyQueue.ToArray();
                s_destroyQueue.Clear();
                foreach (Object obj in queued)
                {
                    if (obj is Component c && !(c is Transform))
                    {
                        c.m_gameObject.RemoveComponent(c);
                    }
                    else if (!(obj is Component))
                    {
                        obj.DestroyNow();
                    }
                }
            }
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
        {
            s_invokes.Add(new InvokeCall { Owner = owner, Method = method, Due = Time.time + time, Repeat = repeat });
        }

        internal static void CancelInvokes(MonoBehaviour owner, string method)
        {
            foreach (InvokeCall call in s_invokes)
            {
                if (call.Owner == owner && call.Method == method)
                {
                    call.Cancelled = true;
                }
            }
        }

        private static void RunInvokes()
        {
            foreach (InvokeCall call in s_invokes.ToArray())
            {
                if (call.Cancelled || call.Due > Time.time)
                {
                    continue;
                }
                if (call.Owner == null)
                {
                    call.Cancelled = true;
                    continue;
                }
                if (call.Repeat > 0f)
                {
                    call.Due += call.Repeat;
                }
                else
                {
                    call.Cancelled = true;
                }
                if (!call.Owner.Call(call.Method))
                {
                    Debug.Report("Trying to Invoke method: " + call.Owner.GetType().Name + "." + call.Method +
                        " couldn't be called.");
                }
            }
            s_invokes.RemoveAll(call => call.Cancelled);
        }

        internal static void AddCoroutine(Coroutine coroutine) => s_coroutines.Add(coroutine);

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in s_coroutines)
            {
                if (coroutine.m_owner == owner)
                {
                    coroutine.m_done = true;
                }
            }
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine coroutine in s_coroutines.ToArray())
            {
                if (coroutine.m_owner == null)
                {
                    coroutine.m_done = true;
                }
                if (!coroutine.m_done && coroutine.m_frame != Time.frameCount)
                {
                    coroutine.Advance();
                }
            }
            s_coroutines.RemoveAll(coroutine => coroutine.m_done);
        }
    }
}
