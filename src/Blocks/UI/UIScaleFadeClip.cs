/*
 * Scale-transition settings, a start scale and DOTween eases; GetFader creates a UIScaleFader.
 */
using UnityEngine;
using DG.Tweening;
namespace Blocks.UI
{
    public class UIScaleFadeClip : UIFadeClip
    {
        public Vector3 originScale = Vector3.zero;
        public Ease inEase;
        public Ease outEase;
        public override  UIFaderBase GetFader()
        {
            return new UIScaleFader();
        }
    }
}
