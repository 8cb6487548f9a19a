using UnityEngine;

namespace Blocks.Core
{
    /// <summary>
    /// Runs coroutines for code that has no MonoBehaviour of its own. Created on first use and
    /// kept across scene loads.
    /// </summary>
    public class CoroutineManager : MonoBehaviour
    {
        private static CoroutineManager m_Instance;
        public static CoroutineManager I
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = new GameObject("CoroutineManager").AddComponent<CoroutineManager>();
                    DontDestroyOnLoad(m_Instance.gameObject);
                }
                return m_Instance;
            }
        }
    }
}
