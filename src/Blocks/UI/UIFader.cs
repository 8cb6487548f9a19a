/*
 * Plays a UI element's open and close transition. At Awake it resolves a UIFadeClip, asks it for a
 * fader, wires the clip and target into that fader and initializes it. In and Out then forward to
 * the fader and play the clip's sounds.
 */
using UnityEngine;
using Blocks.Audio;
namespace Blocks.UI
{
    [RequireComponent(typeof(IUIBehaviour))]
    public class UIFader : MonoBehaviour
    {
        public GameObject target;
        [SerializeField]
        public string clipName;
        public UIFadeClip clip;
        public UIFaderBase fader;
        void Awake()
        {
            // A nonempty clipName, when UISetting.I exists, replaces the Inspector-assigned clip
            // with the lookup result.
            if (!string.IsNullOrEmpty(clipName) && UISetting.I != null)
                clip = UISetting.I.GetFadeClip(clipName);

            // Without a clip or a fader the component stays inert: In does nothing, and Out calls
            // its callback at once.
            if (clip == null)
            {
                Debug.LogWarning(gameObject.name+ " FaderClip is null");
                return;
            }

            fader = clip.GetFader();

            if (fader == null)
            {
                Debug.LogWarning("Fader is null");
                return;
            }

            fader.clip = clip;

            if (target == null)
            {
                target = gameObject;
            }

            if (fader.target == null)
            {
                fader.target = target;
            }

            fader.Awake();
        }

        public void In()
        {
            if (fader == null)
                return;
            fader.In();
            if (!string.IsNullOrEmpty(clip.inAudio))
                AudioManager.I.PlaySound(clip.inAudio, 0, false);
        }

        public void Out(System.Action callback)
        {
            if (fader == null)
            {
                callback();
                return;
            }
            if (!string.IsNullOrEmpty(clip.outAudio))
                AudioManager.I.PlaySound(clip.outAudio, 0, false);
            fader.Out(callback);
        }
    }
}
