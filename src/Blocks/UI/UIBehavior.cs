using UnityEngine;

namespace Blocks.UI
{
    /// <summary>
    /// The MonoBehaviour base of views and widgets. The hooks are empty; subclasses override the
    /// ones they need.
    /// </summary>
    public class UIBehavior : MonoBehaviour, IUIBehaviour
    {
        public virtual void OnCreate()
        {
        }

        public virtual void OnOpen()
        {
        }

        public virtual void OnClose()
        {
        }

        public virtual void OnDestroy()
        {
        }
    }
}
