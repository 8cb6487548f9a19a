/*
 * Exposes DOTween animations to Lua. Each static factory builds one tween on a GameObject's
 * transform, RectTransform, Image, Text, SpriteRenderer, Slider or ScrollRect and wraps it in a
 * LuaTweener, through which Lua adds callbacks, delay, ease or a kill. LuaTweenerSequence wraps a
 * DOTween Sequence and takes LuaTweeners, unwrapping them with GetTweener. Factories that need a
 * component return null, which Lua sees as nil, when it is missing.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using XLua;

[LuaCallCSharp(GenFlag.No)]
public class LuaTween {
    public static LuaTweener DoMoveTo(GameObject target, float x, float y, float z, float duration) {
        return new LuaTweener(target.transform.DOMove(new Vector3(x, y, z), duration));
    }
    /// <summary>
    /// The blendable form moves by an offset and adds to other blendable moves running on the same
    /// transform instead of overriding them.
    /// </summary>
    public static LuaTweener DoMoveBy(GameObject target, float x, float y, float z, float duration) {
        return new LuaTweener(target.transform.DOBlendableMoveBy(new Vector3(x, y, z), duration));
    }
    /// <summary>
    /// The object jumps to the given point at once and tweens back to where it was: at (0,0,0) with
    /// (5,0,0) it appears at (5,0,0) and returns to the origin.
    /// </summary>
    public static LuaTweener DoMoveFrom(GameObject target, float x, float y, float z, float duration) {
        var tmpPos = target.transform.position;
        target.transform.position = new Vector3(x, y, z);
        return new LuaTweener(target.transform.DOMove(tmpPos, duration));
    }
    /// <summary>
    /// Like DoMoveFrom but the start is an offset: at (1,2,0) with (0,3,0) it jumps to (1,5,0) and
    /// tweens back to (1,2,0).
    /// </summary>
    public static LuaTweener DoMoveFromBy(GameObject target, float x, float y, float z, float duration) {
        var tmpPos = target.transform.position;
        target.transform.position = tmpPos + new Vector3(x, y, z);
        return new LuaTweener(target.transform.DOMove(tmpPos, duration));
    }
    /// <summary>
    /// The Local variants work in the parent's space, matching the world-space ones above.
    /// </summary>
    public static LuaTweener DoLoaclMoveTo(GameObject target, float x, float y, float z, float duration) {
        return new LuaTweener(target.transform.DOLocalMove(new Vector3(x, y, z), duration));
    }
    public static LuaTweener DoLocalMoveBy(GameObject target, float x, float y, float z, float duration) {
        return new LuaTweener(target.transform.DOBlendableLocalMoveBy(new Vector3(x, y, z), duration));
    }
    public static LuaTweener DoLocalMoveFrom(GameObject target, float x, float y, float z, float duration) {
        var tmpPos = target.transform.localPosition;
        target.transform.localPosition = new Vector3(x, y, z);
        return new LuaTweener(target.transform.DOLocalMove(tmpPos, duration));
    }
    public static LuaTweener DoLocalMoveFromBy(GameObject target, float x, float y, float z, float duration) {
        var tmpPos = target.transform.localPosition;
        target.transform.localPosition = tmpPos + new Vector3(x, y, z);
        return new LuaTweener(target.transform.DOLocalMove(tmpPos, duration));
    }
    public static LuaTweener DoAnchorMoveTo(GameObject target, float x, float y, float z, float duration) {
        var rectTransform = target.GetRectTransform();
        if (rectTransform == null) {
            return null;
        }
        return new LuaTweener(rectTransform.DOAnchorPos3D(new Vector3(x, y, z), duration));
    }
    /// <summary>
    /// Unlike DoLocalMoveBy this is not blendable; the end point is fixed from the anchored
    /// position at call time, so (10,0,0) plus (5,0,0) tweens to (15,0,0).
    /// </summary>
    public static LuaTweener DoAnchorMoveBy(GameObject target, float x, float y, float z, float duration) {
        var rectTransform = target.GetRectTransform();
        if (rectTransform == null) {
            return null;
        }
        var pos = rectTransform.anchoredPosition3D + new Vector3(x, y, z);
        return new LuaTweener(rectTransform.DOAnchorPos3D(pos, duration));
    }
    /// <summary>
    /// Anchor From variants set anchoredPosition3D right away and tween back to the saved value, as
    /// DoMoveFrom does for world position.
    /// </summary>
    public static LuaTweener DoAnchorMoveFrom(GameObject target, float x, float y, float z, float duration) {
        var rectTransform = target.GetRectTransform();
        if (rectTransform == null) {
            return null;
        }
        var pos = rectTransform.anchoredPosition3D;
        rectTransform.anchoredPosition3D = new Vector3(x, y, z);
        return new LuaTweener(rectTransform.DOAnchorPos3D(pos, duration));
    }
    public static LuaTweener DoAnchorMoveFromBy(GameObject target, float x, float y, float z, float duration) {
        var rectTransform = target.GetRectTransform();
        if (rectTransform == null) {
            return null;
        }
        var pos = rectTransform.anchoredPosition3D;
        rectTransform.anchoredPosition3D = pos + new Vector3(x, y, z);
        return new LuaTweener(rectTransform.DOAnchorPos3D(pos, duration));
    }
    public static LuaTweener DoFillAmount(GameObject target, float endValue, float duration) {
        var image = target.GetImage();
        if (image == null) {
            return null;
        }
        return new LuaTweener(image.DOFillAmount(endValue, duration));
    }
    public static LuaTweener DoScale(GameObject target, float x, float y, float z, float duration) {
        return new LuaTweener(target.transform.DOScale(new Vector3(x, y, z), duration));
    }
    /// <summary>
    /// Rotations take Euler angles in degrees.
    /// </summary>
    public static LuaTweener DoLocalRotate(GameObject target, float x, float y, float z, float duration) {
        return new LuaTweener(target.transform.DOLocalRotate(new Vector3(x, y, z), duration));
    }
    public static LuaTweener DoRotate(GameObject target, float x, float y, float z, float duration) {
        return new LuaTweener(target.transform.DORotate(new Vector3(x, y, z), duration));
    }
    /// <summary>
    /// Colour components come in 0 to 255 and are divided by 255, so (255,128,0,255) becomes about
    /// (1, 0.502, 0, 1). An Image is used before a Text when both exist.
    /// </summary>
    public static LuaTweener DoColor(GameObject target, float r, float g, float b, float a, float duration) {
        var image = target.GetImage();
        var text = target.GetComponent<Text>();
        if (image) {
            return new LuaTweener(image.DOColor(new Color(r / 255.0f, g / 255.0f, b / 255.0f, a / 255.0f), duration));
        }
        else if (text) {
            return new LuaTweener(text.DOColor(new Color(r / 255.0f, g / 255.0f, b / 255.0f, a / 255.0f), duration));
        }
        else {
            return null;
        }
    }
    public static LuaTweener DoSpriteColor(GameObject target, float r, float g, float b, float a, float duration) {
        var renderer = target.GetSpriteRender();
        if (renderer == null) {
            return null;
        }
        return new LuaTweener(renderer.DOColor(new Color(r / 255.0f, g / 255.0f, b / 255.0f, a / 255.0f), duration));
    }
    public static LuaTweener DoSliderValue(GameObject target, float value, float duration) {
        var slider = target.GetComponent<Slider>();
        if (slider) {
            return new LuaTweener(slider.DOValue(value, duration));
        }
        return null;
    }
    /// <summary>
    /// Scroll positions are normalized, from 0 to 1 along the content.
    /// </summary>
    public static LuaTweener DoScrollHorizontalValue(GameObject target, float value, float duration) {
        var scrollRect = target.GetComponent<ScrollRect>();
        if (scrollRect) {
            return new LuaTweener(scrollRect.DOHorizontalNormalizedPos(value, duration));
        }
        return null;
    }
    public static LuaTweener DoScrollVerticalValue(GameObject target, float value, float duration) {
        var scrollRect = target.GetComponent<ScrollRect>();
        if (scrollRect) {
            return new LuaTweener(scrollRect.DOVerticalNormalizedPos(value, duration));
        }
        return null;
    }
    public static LuaTweenerSequence CreateSequence() {
        return new LuaTweenerSequence(DOTween.Sequence());
    }
    /// <summary>
    /// KillAll and PauseAll act on every DOTween tween in the app, including ones not made through
    /// this class.
    /// </summary>
    public static void KillAll() {
        DOTween.KillAll();
    }
    public static void PauseAll() {
        DOTween.PauseAll();
    }
}

/// <summary>
/// Holds one tween for Lua; the null checks inside the callbacks make a nil Lua function do
/// nothing.
/// </summary>
[LuaCallCSharp(GenFlag.No)]
public class LuaTweener {
    private Tweener tweener;
    public LuaTweener(Tweener tweener) {
        this.tweener = tweener;
    }
    /// <summary>
    /// DOTween keeps a single OnComplete callback per tween, so a second call replaces the first.
    /// </summary>
    public void OnComplete(LuaFunction func) {
        tweener.OnComplete(() => {
            if (func != null) {
                func.Call();
            }
        });
    }
    public void OnStart(LuaFunction func) {
        tweener.OnStart(() => {
            if (func != null) {
                func.Call();
            }
        });
    }
    public void SetDelay(float delay) {
        tweener.SetDelay(delay);
    }
    /// <summary>
    /// The int is cast to DOTween's Ease enum, so Lua passes its numeric value; 1 is Linear.
    /// </summary>
    public void SetEase(int ease) {
        tweener.SetEase((Ease)ease);
    }
    public void Kill() {
        tweener.Kill();
    }
    /// <summary>
    /// Used by LuaTweenerSequence to hand the wrapped tween to DOTween.
    /// </summary>
    public Tweener GetTweener() {
        return tweener;
    }
}
/// <summary>
/// Builds a DOTween Sequence from LuaTweeners; once added, a tween is played by the sequence.
/// </summary>
[LuaCallCSharp(GenFlag.No)]
public class LuaTweenerSequence {
    private Sequence sequence;
    public LuaTweenerSequence(Sequence sequence) {
        this.sequence = sequence;
    }
    /// <summary>
    /// Join starts the tween together with the last appended one, Append after everything so far,
    /// and Insert at an absolute time in seconds from the sequence start.
    /// </summary>
    public void Join(LuaTweener tweener) {
        sequence.Join(tweener.GetTweener());
    }
    public void Append(LuaTweener tweener) {
        sequence.Append(tweener.GetTweener());
    }
    public void AppendInterval(float delayTime) {
        sequence.AppendInterval(delayTime);
    }
    /// <summary>
    /// The callback runs when the sequence reaches this point on its timeline.
    /// </summary>
    public void AppendCallback(LuaFunction func) {
        sequence.AppendCallback(() => {
            if (func != null) {
                func.Call();
            }
        });
    }
    public void Insert(float atPosition, LuaTweener tweener) {
        sequence.Insert(atPosition, tweener.GetTweener());
    }
    public void InsertCallback(float atPosition, LuaFunction func) {
        sequence.InsertCallback(atPosition, () => {
            if (func != null) {
                func.Call();
            }
        });
    }
    public void OnComplete(LuaFunction func) {
        sequence.OnComplete(() => {
            if (func != null) {
                func.Call();
            }
        });
    }
    public void OnStart(LuaFunction func) {
        sequence.OnStart(() => {
            if (func != null) {
                func.Call();
            }
        });
    }
    public void SetDelay(float delay) {
        sequence.SetDelay(delay);
    }
    public void SetEase(int ease) {
        sequence.SetEase((Ease)ease);
    }
    public void Play() {
        sequence.Play();
    }
    /// <summary>
    /// Pause keeps the position and Play resumes from it.
    /// </summary>
    public void Pause() {
        sequence.Pause();
    }
    public void Kill() {
        sequence.Kill();
    }
}
