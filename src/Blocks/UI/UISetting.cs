using UnityEngine;

namespace Blocks.UI
{
    /// <summary>
    /// The fade clips views may name (UIFader.clipName). The one in the scene is I, set in Awake;
    /// I is null while there is none.
    /// </summary>
    public class UISetting : MonoBehaviour
    {
        public static UISetting I;
        public UIFadeClip[] fadeClips;

        void Awake()
        {
            I = this;
        }

        void OnDestroy()
        {
            if (I == this)
                I = null;
        }

        /// <summary>
        /// The first clip whose clipName is the name; null when none is.
        /// </summary>
        public UIFadeClip GetFadeClip(string clipName)
        {
            if (fadeClips == null)
                return null;
            foreach (var clip in fadeClips)
            {
                if (clip != null && clip.clipName == clipName)
                    return clip;
            }
            return null;
        }
    }
}
