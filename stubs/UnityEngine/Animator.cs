// Plain stand-in for Unity's Animator and its controller types: one layer of states with clip
// lengths, a loop flag and an exit transition out of a non-looping state when it ends; parameters
// are stored values. A host builds a controller in code (AddState/AddParameter below). Not Unity's
// code; only what the plugin and the other stand-ins call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4
    }

    public enum DurationUnit
    {
        Fixed
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; internal set; }
    }

    public sealed class AnimatorControllerParameter
    {
        public int nameHash { get; internal set; }
        public AnimatorControllerParameterType type { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int tagHash { get; internal set; }
        public float length { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public struct AnimatorTransitionInfo
    {
        public float duration { get; internal set; }
        public DurationUnit durationUnit { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public class RuntimeAnimatorController : Object
    {
        internal sealed class State
        {
            internal int Hash;
            internal int TagHash;
            internal AnimationClip Clip;
            internal bool Loop;
            internal int ExitHash;
            internal float ExitDuration;
        }

        internal readonly List<State> m_states = new List<State>();
        internal readonly List<AnimatorControllerParameter> m_parameters = new List<AnimatorControllerParameter>();

        public AnimationClip[] animationClips => m_states.ConvertAll(s => s.Clip).ToArray();

        // Stand-in host API. Adds a state whose clip has the state's name and that length (seconds).
        // A non-looping state with exitTo moves there when it ends, over exitDuration seconds.
        // The first state added is the default state.
        public void AddState(string name, float length, bool loop, string tag = null, string exitTo = null,
            float exitDuration = 0f)
        {
            m_states.Add(new State
            {
                Hash = Animator.StringToHash(name),
                TagHash = tag != null ? Animator.StringToHash(tag) : 0,
                Clip = new AnimationClip { name = name, length = length },
                Loop = loop,
                ExitHash = exitTo != null ? Animator.StringToHash(exitTo) : 0,
                ExitDuration = exitDuration
            });
        }

        // Stand-in host API: declares a parameter that Animator.parameters lists.
        public void AddParameter(string name, AnimatorControllerParameterType type)
        {
            m_parameters.Add(new AnimatorControllerParameter { nameHash = Animator.StringToHash(name), type = type });
        }

        internal State FindState(int hash) => m_states.Find(s => s.Hash == hash);
    }

    public sealed class Animator : Behaviour
    {
        [SerializeField]
        private RuntimeAnimatorController m_controller;
        private readonly Dictionary<int, float> m_values = new Dictionary<int, float>();
        private RuntimeAnimatorController.State m_current;
        private float m_time;
        private RuntimeAnimatorController.State m_next;
        private float m_nextTime;
        private float m_transitionTime;
        private float m_transitionDuration;
        private RuntimeAnimatorController.State m_pending;
        private float m_pendingTime;

        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_controller;
            set
            {
                m_controller = value;
                m_values.Clear();
                m_current = value != null && value.m_states.Count > 0 ? value.m_states[0] : null;
                m_time = 0f;
                m_next = m_pending = null;
            }
        }

        public AnimatorControllerParameter[] parameters =>
            m_controller != null ? m_controller.m_parameters.ToArray() : new AnimatorControllerParameter[0];

        // A stable hash of the name (32-bit FNV-1a over the UTF-16 code units).
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }

        // Takes effect at the next Update; normalizedTime left out restarts only another state.
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            RuntimeAnimatorController.State state = m_controller?.FindState(stateNameHash);
            if (state == null)
            {
                Debug.LogWarning("Animator.Play: state could not be found");
                return;
            }
            m_pending = state;
            m_pendingTime = !float.IsNegativeInfinity(normalizedTime) ? normalizedTime : state == m_current ? m_time : 0f;
        }

        // Advances the states by deltaTime * speed; the frame loop calls it for active animators.
        public void Update(float deltaTime)
        {
            if (m_controller == null)
            {
                return;
            }
            if (m_pending != null)
            {
                m_current = m_pending;
                m_time = m_pendingTime;
                m_next = m_pending = null;
            }
            if (m_current == null && m_controller.m_states.Count > 0)
            {
                m_current = m_controller.m_states[0];
            }
            if (m_current == null)
            {
                return;
            }
            float step = deltaTime * speed;
            if (m_next != null)
            {
                m_transitionTime += step;
                m_time += step / Length(m_current);
                m_nextTime += step / Length(m_next);
            }
            else
            {
                m_time += step / Length(m_current);
            }
            for (int guard = 0; guard < 8; guard++)
            {
                if (m_next != null && m_transitionTime >= m_transitionDuration)
                {
                    m_current = m_next;
                    m_time = m_nextTime;
                    m_next = null;
                }
                if (m_next != null || m_current.Loop || m_current.ExitHash == 0 || m_time < 1f)
                {
                    break;
                }
                // The state ended: the time past its end already counts toward the transition.
                m_next = m_controller.FindState(m_current.ExitHash);
                if (m_next == null)
                {
                    break;
                }
                m_transitionDuration = m_current.ExitDuration;
                m_transitionTime = (m_time - 1f) * Length(m_current);
                m_nextTime = m_transitionTime / Length(m_next);
            }
        }

        public bool IsInTransition(int layerIndex) => m_next != null;

        /// <summary>
        /// Every layerIndex reads the single layer here, whereas Unity keeps separate state for
        /// each layer.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => Info(m_current, m_time);

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => Info(m_next, m_nextTime);

        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            if (m_next == null)
            {
                return default;
            }
            return new AnimatorTransitionInfo
            {
                duration = m_transitionDuration,
                durationUnit = DurationUnit.Fixed,
                normalizedTime = m_transitionDuration > 0f ? m_transitionTime / m_transitionDuration : 1f
            };
        }

        /// <summary>
        /// Any id is stored without a warning, unlike Unity, which warns about a parameter the
        /// controller lacks. All types share one float store, so SetBool(id, true) followed by
        /// GetInteger(id) gives 1. An int above 16777216 comes back rounded, where Unity keeps ints
        /// exact.
        /// </summary>
        public void SetFloat(int id, float value) => m_values[id] = value;
        public float GetFloat(int id) => m_values.TryGetValue(id, out float v) ? v : 0f;
        public void SetInteger(int id, int value) => m_values[id] = value;
        public int GetInteger(int id) => (int)GetFloat(id);
        public void SetBool(int id, bool value) => m_values[id] = value ? 1f : 0f;
        public bool GetBool(int id) => GetFloat(id) != 0f;
        public void ResetTrigger(int id) => m_values[id] = 0f;

        private static float Length(RuntimeAnimatorController.State state) => Math.Max(1e-4f, state.Clip.length);

        private static AnimatorStateInfo Info(RuntimeAnimatorController.State state, float time)
        {
            if (state == null)
            {
                return default;
            }
            return new AnimatorStateInfo
            {
                fullPathHash = state.Hash,
                tagHash = state.TagHash,
                length = state.Clip.length,
                normalizedTime = time
            };
        }
    }
}
