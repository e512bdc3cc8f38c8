// Plain stand-in for Unity's UnityEngine.Component and Behaviour: the owner GameObject, component
// lookups and the enabled flag. Only what the plugin and the other stand-ins call.
namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;

        /// <summary>
        /// On a destroyed component this still returns the old GameObject, where Unity throws
        /// MissingReferenceException.
        /// </summary>
        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject.m_transform;

        public override string name
        {
            get => m_gameObject.name;
            set => m_gameObject.name = value;
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = m_gameObject.GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        // Searches this GameObject, then its parents; inactive objects are skipped.
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.m_parent)
            {
                if (t.m_gameObject.activeInHierarchy)
                {
                    T found = t.m_gameObject.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        [SerializeField]
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value)
                {
                    return;
                }
                m_enabled = value;
                if (this is MonoBehaviour behaviour && behaviour.m_awoken && m_gameObject.activeInHierarchy)
                {
                    behaviour.Call(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject.activeInHierarchy;
    }
}
