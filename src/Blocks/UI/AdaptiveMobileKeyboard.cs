/*
 * Shrinks AdaptRt so it stays above the on-screen keyboard. Update polls the keyboard height each
 * frame, converts it from screen pixels to canvas units, and resizes AdaptRt from its cached
 * original layout, restoring that layout when the keyboard closes. Start must run first, since it
 * caches the canvas transform and the original layout. OnKeyboardHeightChanged receives each new
 * height, and a final 0 when the keyboard hides.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Blocks.UI
{
    public class AdaptiveMobileKeyboard : MonoBehaviour
    {
        public delegate void KeyboardHeightChanged(float height);

        [SerializeField]
        private InputField m_Inputfield;
        [SerializeField]
        private RectTransform m_AdaptRt;
        private Vector2 _adaptRtSizeDelta;
        private Vector2 _adaptRtAnchoredPos;
        private float _adaptRtPivotY;
        private RectTransform _canvasSizeRt;
        private float _keyboardHeight = 0;
        [SerializeField]
        private KeyboardHeightChanged m_OnKeyboardHeightChanged;
        [SerializeField]
        private bool m_HideInput = false;

        public InputField Inputfield
        {
            get { return m_Inputfield; }
            set { m_Inputfield = value; }
        }

        public RectTransform AdaptRt
        {
            get { return m_AdaptRt; }
            set { m_AdaptRt = value; }
        }

        public KeyboardHeightChanged OnKeyboardHeightChanged
        {
            get { return m_OnKeyboardHeightChanged; }
            set { m_OnKeyboardHeightChanged = value; }
        }

        public bool HideInput
        {
            get { return m_HideInput; }
            set { m_HideInput = value; }
        }

        void Start()
        {
            _keyboardHeight = 0;
            if (Inputfield != null)
            {
                // HideInput is applied only here, once; changing the property afterwards updates
                // neither the input field nor the global TouchScreenKeyboard.hideInput.
                Inputfield.shouldHideMobileInput = HideInput;
            }
            TouchScreenKeyboard.hideInput = HideInput;
            // Needs a CanvasScaler on this object or an ancestor; its RectTransform supplies the
            // canvas height.
            _canvasSizeRt = gameObject.GetComponentInParent<CanvasScaler>().GetComponent<RectTransform>();
            if (AdaptRt != null)
            {
                _adaptRtSizeDelta = AdaptRt.sizeDelta;
                _adaptRtAnchoredPos = AdaptRt.anchoredPosition;
                _adaptRtPivotY = AdaptRt.pivot.y;
            }
        }

        void Update()
        {
            AdjustHeightByKeyboard();
        }

        public void AdjustHeightByKeyboard()
        {
            if (TouchScreenKeyboard.visible == true)
            {
                float canvasSizeY = _canvasSizeRt.sizeDelta.y;
                // Converts screen pixels to canvas units: on a 2400-pixel-tall screen with a
                // 1920-unit canvas, a 900-pixel keyboard becomes 900 × 1920 / 2400 = 720.
                float keyboardHeight = GetKeyboardHeight() * canvasSizeY / Screen.height;
                // Any difference from the last applied height counts, so the layout and the
                // callback change once per new height rather than every frame.
                if (Math.Abs(keyboardHeight - _keyboardHeight) > 0)
                {
                    _keyboardHeight = keyboardHeight;
                    if (AdaptRt != null)
                    {
                        AdaptRt.sizeDelta = new Vector2(_adaptRtSizeDelta.x, _adaptRtSizeDelta.y - _keyboardHeight);
                        // Shrinking the height by h lowers the top edge by (1 − pivotY) × h, so
                        // this lift keeps the top fixed and raises only the bottom; with pivot 0.5
                        // and h = 720 the height drops by 720 and y rises by 360.
                        AdaptRt.anchoredPosition = new Vector2(_adaptRtAnchoredPos.x, _adaptRtAnchoredPos.y + (1 - _adaptRtPivotY) * _keyboardHeight);
                    }
                    if (OnKeyboardHeightChanged != null)
                    {
                        OnKeyboardHeightChanged(_keyboardHeight);
                    }
                }
            }
            else
            {
                // A nonzero stored height means an adjustment is still applied, so the restore and
                // the 0 notification happen once per keyboard close.
                if (Math.Abs(_keyboardHeight) > 0)
                {
                    _keyboardHeight = 0;
                    if (AdaptRt != null)
                    {
                        AdaptRt.sizeDelta = _adaptRtSizeDelta;
                        AdaptRt.anchoredPosition = _adaptRtAnchoredPos;
                    }
                    if (OnKeyboardHeightChanged != null)
                    {
                        OnKeyboardHeightChanged(_keyboardHeight);
                    }
                }
            }
        }

        float GetKeyboardHeight()
        {
            if (Application.platform == RuntimePlatform.Android)
            {
                return GetAndroidKeyboardHeight();
            }
            return GetIOSKeyboardHeight();
        }

        public int GetAndroidKeyboardHeight()
        {
            // Treats whatever part of the screen height lies outside the view's visible display
            // frame as keyboard; returns 0 if no view is found.
            using (AndroidJavaClass unityClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
            {
                using var unityActivity = unityClass.GetStatic<AndroidJavaObject>("currentActivity");
                using var unityPlayer = unityActivity.Get<AndroidJavaObject>("mUnityPlayer");
                using var viewObject = unityPlayer.Call<AndroidJavaObject>("getView");
                if (viewObject != null)
                {
                    using (var rect = new AndroidJavaObject("android.graphics.Rect"))
                    {
                        viewObject.Call("getWindowVisibleDisplayFrame", rect);
                        var visibleHeight = rect.Call<int>("height");
                        return Screen.height - visibleHeight;
                    }
                }
            }
            return 0;

        }

        public float GetIOSKeyboardHeight()
        {
            // Every non-Android platform lands here; the height is truncated to whole pixels.
            return (int)TouchScreenKeyboard.area.height;
        }
    }
}
