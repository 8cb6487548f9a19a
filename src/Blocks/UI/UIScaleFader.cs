/*
 * Scales the target from originScale up to one with DOTween on In, and back down on Out, calling
 * back when the out tween completes.
 */
using UnityEngine;
using DG.Tweening;
namespace Blocks.UI
{
    public class UIScaleFader : UIFaderBase
    {
        public override void Awake()
        {
        }

        public override void In()
        {
            // clip must be a UIScaleFadeClip; any other type makes the cast null and makes this
            // method throw.
            var scaleClip = clip as UIScaleFadeClip;
            target.transform.localScale = scaleClip.originScale;
            target.transform.DOScale(Vector3.one, scaleClip.inDuration).SetEase(scaleClip.inEase);
        }

        public override void Out(System.Action callback)
        {
            var scaleClip = clip as UIScaleFadeClip;
            target.transform.DOScale(scaleClip.originScale, scaleClip.outDuration).SetEase(scaleClip.outEase).onComplete = () =>
            {
                callback();
            } ;
        }
    }
}
