/*
 * Asset holding a transition's durations and sound names; subclasses override GetFader to create
 * the matching fader, while the base returns null.
 */
using UnityEngine;

namespace Blocks.UI
{
    [System.Serializable]
	public class UIFadeClip : ScriptableObject
	{
        [HideInInspector]
        public string clipName;
        [HideInInspector]
        public string typeStr;
        public float inDuration;
        public float outDuration;
        public string inAudio;
        public string outAudio;
        public virtual UIFaderBase GetFader()
		{
			return null;
		}
	}
}
