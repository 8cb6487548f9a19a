// Stand-in for the Unity engine (UnityEngine.UI): the UI components — Graphic, Text, Image, Selectable,
// Button, Slider, InputField, ScrollRect, CanvasScaler, GraphicRaycaster — as plain data with working
// events. Not Unity's code; written from the calls src/ makes. Nothing is drawn or laid out.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public virtual void SetNativeSize() { }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = "";
        [SerializeField] Font m_Font;
        [SerializeField] int m_FontSize = 14;

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get => m_Font; set => m_Font = value; }
        public int fontSize { get => m_FontSize; set => m_FontSize = value; }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        [SerializeField] Sprite m_Sprite;
        Sprite m_OverrideSprite;
        [SerializeField] Type m_Type;
        [SerializeField] float m_FillAmount = 1;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; set => m_OverrideSprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }

        /// <summary>Sizes the rect to the sprite's pixel size (a sprite and canvas of equal pixels per unit).</summary>
        public override void SetNativeSize()
        {
            var s = overrideSprite;
            var rt = rectTransform;
            if (s == null || rt == null) return;
            rt.anchorMax = rt.anchorMin;
            rt.sizeDelta = s.rect.size;
        }
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField] bool m_Interactable = true;

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        /// <summary>
        /// Checks only the interactable flag; Unity's Selectable also returns false inside a
        /// CanvasGroup that forbids interaction.
        /// </summary>
        public virtual bool IsInteractable() => m_Interactable;
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        void Press()
        {
            if (IsActive() && IsInteractable()) m_OnClick.Invoke();
        }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    [RequireComponent(typeof(RectTransform))]
    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        [SerializeField] float m_MinValue;
        [SerializeField] float m_MaxValue = 1;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] protected float m_Value;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();

        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, true); } }
        public virtual float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value, true); }
        public float normalizedValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0 : Mathf.InverseLerp(m_MinValue, m_MaxValue, value);
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        protected virtual void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp(input, Math.Min(m_MinValue, m_MaxValue), Math.Max(m_MinValue, m_MaxValue));
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            if (sendCallback) m_OnValueChanged.Invoke(v);
        }
    }

    public class InputField : Selectable
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] protected Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] protected string m_Text = "";
        [SerializeField] int m_CharacterLimit;
        [SerializeField] bool m_HideMobileInput;
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        public string text { get => m_Text; set => SetText(value, true); }
        public Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
        public Graphic placeholder { get => m_Placeholder; set => m_Placeholder = value; }
        public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); SetText(m_Text, true); } }
        public bool shouldHideMobileInput { get => m_HideMobileInput; set => m_HideMobileInput = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        /// <summary>
        /// Only removes NUL characters and applies characterLimit. Unity's InputField also strips
        /// newlines and tabs in single-line mode and applies its character validation.
        /// </summary>
        void SetText(string value, bool sendCallback)
        {
            value = (value ?? "").Replace("\0", "");
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            bool changed = value != m_Text;
            m_Text = value;
            if (m_TextComponent != null) m_TextComponent.text = value;
            if (m_Placeholder != null) m_Placeholder.enabled = value.Length == 0;
            if (changed && sendCallback) m_OnValueChanged.Invoke(value);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Content;
        [SerializeField] RectTransform m_Viewport;
        [SerializeField] bool m_Vertical = true;
        [SerializeField] Vector2 m_NormalizedPosition = new Vector2(0, 1);
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
        /// <summary>
        /// Never changes here; Unity's ScrollRect updates it from dragging and lets it decay with
        /// inertia in LateUpdate.
        /// </summary>
        Vector2 m_Velocity;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public Vector2 velocity { get => m_Velocity; set => m_Velocity = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        /// <summary>0..1 per axis (x: 0 left, 1 right; y: 0 bottom, 1 top). Kept as data: the content is not moved.</summary>
        public Vector2 normalizedPosition
        {
            get => m_NormalizedPosition;
            // Clamps each axis and raises onValueChanged at once. Unity's ScrollRect moves the
            // content and raises the event from LateUpdate.
            set
            {
                var v = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
                if (v.x == m_NormalizedPosition.x && v.y == m_NormalizedPosition.y) return;
                m_NormalizedPosition = v;
                m_OnValueChanged.Invoke(v);
            }
        }
        public float horizontalNormalizedPosition { get => m_NormalizedPosition.x; set => normalizedPosition = new Vector2(value, m_NormalizedPosition.y); }
        public float verticalNormalizedPosition { get => m_NormalizedPosition.y; set => normalizedPosition = new Vector2(m_NormalizedPosition.x, value); }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        [SerializeField] ScaleMode m_UiScaleMode;
        [SerializeField] float m_ScaleFactor = 1;
        [SerializeField] Vector2 m_ReferenceResolution = new Vector2(800, 600);
        [SerializeField] float m_MatchWidthOrHeight;
        [SerializeField] float m_ReferencePixelsPerUnit = 100;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set { m_UiScaleMode = value; Apply(); } }
        public float scaleFactor { get => m_ScaleFactor; set { m_ScaleFactor = Math.Max(0.01f, value); Apply(); } }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set { m_ReferenceResolution = value; Apply(); } }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set { m_MatchWidthOrHeight = value; Apply(); } }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }

        /// <summary>The canvas scale this scaler gives for the current Screen size.</summary>
        float Compute()
        {
            // ConstantPhysicalSize gives 1 here, while Unity derives it from Screen.dpi.
            // ScaleWithScreenSize always blends width and height, like Unity's MatchWidthOrHeight
            // match mode; there is no Expand or Shrink mode.
            if (m_UiScaleMode != ScaleMode.ScaleWithScreenSize) return m_UiScaleMode == ScaleMode.ConstantPixelSize ? m_ScaleFactor : 1;
            float rx = m_ReferenceResolution.x > 0 ? Screen.width / m_ReferenceResolution.x : 1;
            float ry = m_ReferenceResolution.y > 0 ? Screen.height / m_ReferenceResolution.y : 1;
            float log = Mathf.Lerp((float)Math.Log(rx, 2), (float)Math.Log(ry, 2), m_MatchWidthOrHeight);
            return (float)Math.Pow(2, log);
        }
        void Apply()
        {
            var c = GetComponent<Canvas>();
            // A root canvas gets the scale whatever its render mode; Unity's CanvasScaler handles
            // a world-space canvas separately, through dynamic pixels per unit.
            if (c != null && isActiveAndEnabled && c.isRootCanvas) { c.referencePixelsPerUnit = m_ReferencePixelsPerUnit; c.scaleFactor = Compute(); }
        }
        protected override void OnEnable() => Apply();
        protected override void OnDisable()
        {
            var c = GetComponent<Canvas>();
            // Only the scale factor is reset; Unity's CanvasScaler also resets the canvas's
            // reference pixels per unit to 100.
            if (c != null) c.scaleFactor = 1;
        }
        protected virtual void Update() => Apply();
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        [SerializeField] bool m_IgnoreReversedGraphics = true;
        public bool ignoreReversedGraphics { get => m_IgnoreReversedGraphics; set => m_IgnoreReversedGraphics = value; }
    }
}
