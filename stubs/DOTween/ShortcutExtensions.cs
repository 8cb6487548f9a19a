// Stand-in for DOTween (DG.Tweening, a tween engine for Unity): the DO* shortcuts on engine objects that
// src/ calls (Transform, RectTransform, Image, Text, SpriteRenderer, Slider, ScrollRect). Each tweens from
// the value the property has when the tween starts to the end value given. Not the maker's code; written
// from the calls src/ makes.
using System;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DG.Tweening
{
    /// <summary>
    /// Unlike DOTween, these shortcuts take no optional snapping argument and no RotateMode for
    /// DORotate or DOLocalRotate. They also return a plain Tweener, where DOTween returns a
    /// TweenerCore typed by the tweened value and its options.
    /// </summary>
    public static class ShortcutExtensions
    {
        static Tweener To(Object target, Func<Vector3> get, Action<Vector3> set, Vector3 end, float duration)
        {
            var from = Vector3.zero;
            return new Tweener(target, duration, () => from = get(), t => set(Vector3.LerpUnclamped(from, end, t)));
        }

        static Tweener To(Object target, Func<float> get, Action<float> set, float end, float duration)
        {
            float from = 0;
            return new Tweener(target, duration, () => from = get(), t => set(Mathf.LerpUnclamped(from, end, t)));
        }

        static Tweener To(Object target, Func<Color> get, Action<Color> set, Color end, float duration)
        {
            var from = Color.white;
            return new Tweener(target, duration, () => from = get(), t => set(Color.LerpUnclamped(from, end, t)));
        }

        /// <summary>Adds its share of the offset each frame, so several of these on one object add up.</summary>
        static Tweener By(Object target, Func<Vector3> get, Action<Vector3> set, Vector3 by, float duration)
        {
            var done = Vector3.zero;
            return new Tweener(target, duration, () => done = Vector3.zero, t => { var now = by * t; set(get() + now - done); done = now; });
        }

        static Tweener Rotate(Transform target, Func<Quaternion> get, Action<Quaternion> set, Vector3 end, float duration)
        {
            var from = Quaternion.identity;
            var to = Quaternion.Euler(end);
            return new Tweener(target, duration, () => from = get(), t => set(Quaternion.SlerpUnclamped(from, to, t)));
        }

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration)
            => To(target, () => target.position, v => target.position = v, endValue, duration);

        public static Tweener DOMoveY(this Transform target, float endValue, float duration)
            => To(target, () => target.position.y, y => { var p = target.position; p.y = y; target.position = p; }, endValue, duration);

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration)
            => To(target, () => target.localPosition, v => target.localPosition = v, endValue, duration);

        public static Tweener DOBlendableMoveBy(this Transform target, Vector3 byValue, float duration)
            => By(target, () => target.position, v => target.position = v, byValue, duration);

        public static Tweener DOBlendableLocalMoveBy(this Transform target, Vector3 byValue, float duration)
            => By(target, () => target.localPosition, v => target.localPosition = v, byValue, duration);

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
            => To(target, () => target.localScale, v => target.localScale = v, endValue, duration);

        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration)
            => Rotate(target, () => target.rotation, q => target.rotation = q, endValue, duration);

        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration)
            => Rotate(target, () => target.localRotation, q => target.localRotation = q, endValue, duration);

        public static Tweener DOAnchorPos3D(this RectTransform target, Vector3 endValue, float duration)
            => To(target, () => target.anchoredPosition3D, v => target.anchoredPosition3D = v, endValue, duration);

        public static Tweener DOFillAmount(this Image target, float endValue, float duration)
            => To(target, () => target.fillAmount, v => target.fillAmount = v, endValue, duration);

        public static Tweener DOColor(this Graphic target, Color endValue, float duration)
            => To(target, () => target.color, c => target.color = c, endValue, duration);

        public static Tweener DOColor(this SpriteRenderer target, Color endValue, float duration)
            => To(target, () => target.color, c => target.color = c, endValue, duration);

        public static Tweener DOValue(this Slider target, float endValue, float duration)
            => To(target, () => target.value, v => target.value = v, endValue, duration);

        public static Tweener DOHorizontalNormalizedPos(this ScrollRect target, float endValue, float duration)
            => To(target, () => target.horizontalNormalizedPosition, v => target.horizontalNormalizedPosition = v, endValue, duration);

        public static Tweener DOVerticalNormalizedPos(this ScrollRect target, float endValue, float duration)
            => To(target, () => target.verticalNormalizedPosition, v => target.verticalNormalizedPosition = v, endValue, duration);
    }
}
