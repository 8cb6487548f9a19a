using UnityEngine;

namespace Blocks.UI
{
    /// <summary>
    /// Fader contract: target and clip are set before Awake, and Out calls its callback when done.
    /// </summary>
    public abstract class UIFaderBase
    {
        public GameObject target;
        public UIFadeClip clip;
        public abstract void Awake();
        public abstract void In();
        public abstract void Out(System.Action callback);
    }
}
