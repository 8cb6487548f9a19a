/*
 * Drives a fade with the target's Animator. In fires the "IN" trigger; Out fires "OUT" and invokes
 * the callback after a delay that runs as a coroutine on the target.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Blocks.UI
{
    public class UIAnimationFader : UIFaderBase
    {
        public Animator animator;
        public override void Awake()
        {
            animator = target.GetComponent<Animator>();
        }

        public override void In()
        {
            if (animator == null)
            {
                Debug.LogError("UIAnimationFader Animator is null!");
                return;
            }
            animator.SetTrigger("IN");
        }

        public override void Out(System.Action callback)
        {
            if (animator == null)
            {
                Debug.LogError("UIAnimationFader Animator is null!");
                callback();
                return;
            }
            // The wait is the length of the first clip in the controller, whichever state "OUT"
            // leads to.
            float clipTime = animator.runtimeAnimatorController.animationClips[0].length;
            animator.SetTrigger("OUT");
            // The coroutine runs on the target's first MonoBehaviour, which must exist and stay
            // active until the callback.
            target.GetComponent<MonoBehaviour>().StartCoroutine(OutEnd(clipTime, callback));
        }

        IEnumerator OutEnd(float after, System.Action callback)
        {
            yield return new WaitForSeconds(after);
            callback();
        }
    }
}
