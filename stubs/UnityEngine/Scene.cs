// Stand-in for the Unity engine (UnityEngine): scene components as plain data — Canvas,
// Camera, RectTransformUtility, Renderer, SpriteRenderer, Animator, AudioSource, colliders and collisions,
// Input/Touch, TouchScreenKeyboard, AnimationCurve, Graphics and CommandBuffer (which do nothing),
// UnityEngine.Assertions and Unity.Jobs. Not Unity's code; written from the calls src/ makes. Nothing is
// drawn, sounded, simulated or read from a device: input and keyboard state is set by the host or a test.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    /// <summary>A root Canvas that is not WorldSpace keeps its RectTransform sized to the screen divided by scaleFactor
    /// (bottom-left anchored, centred on the screen; in ScreenSpaceCamera placed m_PlaneDistance in front of m_Camera).</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        [SerializeField] RenderMode m_RenderMode;
        [SerializeField] Camera m_Camera;
        [SerializeField] float m_PlaneDistance = 100;
        [SerializeField] int m_SortingOrder;
        [SerializeField] string m_SortingLayerName = "Default";
        [SerializeField] float m_ScaleFactor = 1;
        [SerializeField] float m_ReferencePixelsPerUnit = 100;

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; Fit(); } }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public string sortingLayerName { get => m_SortingLayerName; set => m_SortingLayerName = value ?? "Default"; }
        public float scaleFactor { get => m_ScaleFactor; set { m_ScaleFactor = Math.Max(0.0001f, value); Fit(); } }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }

        Canvas ParentCanvas()
        {
            for (var t = transform.parent; t != null; t = t.parent)
            {
                var c = t.GetComponent<Canvas>();
                if (c != null && c.isActiveAndEnabled) return c;
            }
            return null;
        }
        public bool isRootCanvas => ParentCanvas() == null;
        public Canvas rootCanvas { get { var c = this; for (var p = ParentCanvas(); p != null; p = p.ParentCanvas()) c = p; return c; } }

        void Fit()
        {
            if (!isActiveAndEnabled || m_RenderMode == RenderMode.WorldSpace || !isRootCanvas || !(transform is RectTransform rt)) return;
            var size = new Vector2(Screen.width / m_ScaleFactor, Screen.height / m_ScaleFactor);
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            var cam = m_RenderMode == RenderMode.ScreenSpaceCamera ? m_Camera : null;
            if (cam == null)
            {
                rt.localRotation = Quaternion.identity;
                rt.localScale = new Vector3(m_ScaleFactor, m_ScaleFactor, m_ScaleFactor);
                rt.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
                return;
            }
            float worldHeight = cam.orthographic ? 2 * cam.orthographicSize : 2 * m_PlaneDistance * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float s = worldHeight / size.y;
            rt.rotation = cam.transform.rotation;
            rt.localScale = new Vector3(s, s, s);
            rt.position = cam.transform.position + cam.transform.forward * m_PlaneDistance;
        }
        void OnEnable() => Fit();
        void Update() => Fit();
    }

    /// <summary>Projection from its transform and settings over the whole Screen; Render draws nothing.</summary>
    public sealed class Camera : Behaviour
    {
        [SerializeField] bool m_Orthographic;
        [SerializeField] float m_OrthographicSize = 5;
        [SerializeField] float m_FieldOfView = 60;
        [SerializeField] float m_Depth;
        float aspectSet = -1;

        /// <summary>The first active enabled camera tagged MainCamera, else the first active enabled camera.</summary>
        public static Camera main
        {
            get
            {
                var all = FindObjectsOfType<Camera>();
                return all.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? all.FirstOrDefault();
            }
        }

        public bool orthographic { get => m_Orthographic; set => m_Orthographic = value; }
        public float orthographicSize { get => m_OrthographicSize; set => m_OrthographicSize = value; }
        public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
        public float depth { get => m_Depth; set => m_Depth = value; }
        public float aspect { get => aspectSet > 0 ? aspectSet : Screen.height > 0 ? (float)Screen.width / Screen.height : 1; set => aspectSet = value; }
        public void Render() { }

        // Half extents of the view at distance z: (half width, half height).
        Vector2 HalfExtents(float z)
        {
            float h = m_Orthographic ? m_OrthographicSize : Math.Abs(z) * Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(h * aspect, h);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var e = HalfExtents(local.z);
            return new Vector3((e.x == 0 ? 0.5f : local.x / e.x * 0.5f + 0.5f) * Screen.width, (e.y == 0 ? 0.5f : local.y / e.y * 0.5f + 0.5f) * Screen.height, local.z);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>With no camera (an overlay canvas) world and screen coordinates are the same.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] int m_SortingOrder;
        [SerializeField] string m_SortingLayerName = "Default";
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public string sortingLayerName { get => m_SortingLayerName; set => m_SortingLayerName = value ?? "Default"; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] Color m_Color = Color.white;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Color color { get => m_Color; set => m_Color = value; }
    }

    public class AnimationClip : Object
    {
        [SerializeField] float m_Length;
        /// <summary>Seconds. Settable here (the clip has no curves to measure).</summary>
        public float length { get => m_Length; set => m_Length = value; }
    }

    public class RuntimeAnimatorController : Object
    {
        [SerializeField] AnimationClip[] m_AnimationClips = new AnimationClip[0];
        /// <summary>The controller's clips. Settable here (there is no animator graph to read them from).</summary>
        public AnimationClip[] animationClips { get => m_AnimationClips; set => m_AnimationClips = value ?? new AnimationClip[0]; }
    }

    /// <summary>Keeps its triggers (SetTrigger sets one, GetBool reads it); no state machine runs.</summary>
    public sealed class Animator : Behaviour
    {
        [SerializeField] RuntimeAnimatorController m_Controller;
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public RuntimeAnimatorController runtimeAnimatorController { get => m_Controller; set => m_Controller = value; }
        public void SetTrigger(string name) => bools[name] = true;
        public bool GetBool(string name) => bools.TryGetValue(name, out var v) && v;
    }

    /// <summary>Plays nothing. Play sets isPlaying, which turns false once clip.length seconds of Time.time
    /// (divided by pitch) have passed, unless loop. PlayOneShot records the clip.</summary>
    public sealed class AudioSource : Behaviour
    {
        [SerializeField] AudioClip m_audioClip;
        [SerializeField] float m_Volume = 1;
        [SerializeField] float m_Pitch = 1;
        [SerializeField] bool m_Loop;
        [SerializeField] bool m_Mute;
        [SerializeField] bool m_PlayOnAwake = true;
        bool playing, paused;
        float startTime, pausedAt;

        public AudioClip clip { get => m_audioClip; set => m_audioClip = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get => m_Pitch; set => m_Pitch = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool mute { get => m_Mute; set => m_Mute = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        /// <summary>Stand-in only: the clip and volume scale of the last PlayOneShot.</summary>
        public AudioClip LastOneShotClip { get; private set; }

        float Elapsed => ((paused ? pausedAt : Time.time) - startTime) * Math.Abs(m_Pitch);
        public bool isPlaying => playing && !paused && m_audioClip != null && (m_Loop || Elapsed < m_audioClip.length);
        public float time
        {
            get { if (!playing || m_audioClip == null) return 0; float e = Elapsed, l = m_audioClip.length; return l <= 0 ? 0 : m_Loop ? e % l : Math.Min(e, l); }
            set { startTime = (paused ? pausedAt : Time.time) - value / Math.Max(Math.Abs(m_Pitch), 1e-6f); }
        }

        public void Play()
        {
            if (m_audioClip == null) return;
            playing = true; paused = false; startTime = Time.time;
        }
        public void Stop() { playing = false; paused = false; }
        public void Pause() { if (playing && !paused) { paused = true; pausedAt = Time.time; } }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1);
        public void PlayOneShot(AudioClip clip, float volumeScale) { LastOneShotClip = clip; }

        void OnEnable() { if (m_PlayOnAwake && !playing) Play(); }
        void OnDisable() => Stop();
    }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
    }

    public class Collider2D : Behaviour
    {
        [SerializeField] bool m_IsTrigger;
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
    }

    /// <summary>What OnCollisionEnter and the like receive; a test makes one with the other object's collider.</summary>
    public class Collision
    {
        public Collision() { }
        public Collision(Collider collider) { this.collider = collider; }
        public Collider collider { get; set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collision2D
    {
        public Collision2D() { }
        public Collision2D(Collider2D collider) { this.collider = collider; }
        public Collider2D collider { get; set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public float deltaTime { get; set; }
        public TouchPhase phase { get; set; }
    }

    /// <summary>Reads the input state the host or a test sets: touches are settable here.</summary>
    public static class Input
    {
        static Touch[] touchList = new Touch[0];

        public static Touch[] touches { get => (Touch[])touchList.Clone(); set => touchList = value ?? new Touch[0]; }
        public static int touchCount => touchList.Length;
    }

    /// <summary>No keyboard shows here: visible and area (its rect in screen pixels) are set by the host or a test.</summary>
    public class TouchScreenKeyboard
    {
        public static bool visible { get; set; }
        public static Rect area { get; set; }
        public static bool hideInput { get; set; }
    }

    [Serializable]
    public struct Keyframe
    {
        [SerializeField] float m_Time, m_Value, m_InSlope, m_OutSlope;
        public Keyframe(float time, float value) : this(time, value, 0, 0) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time; m_Value = value; m_InSlope = inTangent; m_OutSlope = outTangent;
        }
        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InSlope; set => m_InSlope = value; }
        public float outTangent { get => m_OutSlope; set => m_OutSlope = value; }
    }

    /// <summary>Keys sorted by time; Evaluate is cubic Hermite between keys (a step where a tangent is infinite)
    /// and holds the end values outside them.</summary>
    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] Keyframe[] m_Curve = new Keyframe[0];

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get => (Keyframe[])(m_Curve ?? new Keyframe[0]).Clone();
            set => m_Curve = (value ?? new Keyframe[0]).OrderBy(k => k.time).ToArray();
        }
        public int length => m_Curve?.Length ?? 0;
        public Keyframe this[int index] => m_Curve[index];

        public float Evaluate(float time)
        {
            var k = m_Curve;
            if (k == null || k.Length == 0) return 0;
            if (k.Length == 1 || time <= k[0].time) return k[0].value;
            if (time >= k[k.Length - 1].time) return k[k.Length - 1].value;
            int i = 0;
            while (time > k[i + 1].time) i++;
            Keyframe a = k[i], b = k[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0 || float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent
                 + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd == timeStart ? 0 : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0, slope), new Keyframe(timeEnd, valueEnd, slope, 0));
        }
    }

    public static class Graphics
    {
        public static void ExecuteCommandBuffer(Rendering.CommandBuffer buffer) { }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Records nothing and runs nothing: there is no renderer.</summary>
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        public void IssuePluginEventAndData(IntPtr callback, int eventID, IntPtr data) { }
        public void Clear() { }
        public void Release() { }
        public void Dispose() { }
    }
}

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception { }
}

namespace Unity.Jobs
{
    public struct JobHandle { }
}
