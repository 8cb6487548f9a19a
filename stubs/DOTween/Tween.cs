// Stand-in for DOTween (DG.Tweening, a tween engine for Unity): tweens, sequences, eases, the DOTween
// manager and the settings/control extensions src/ calls. Not the maker's code; written from the calls
// src/ makes. Tweens run on the engine stand-in's frames: a hidden "[DOTween]" object's Update moves them
// by Time.deltaTime. A tween starts on the frame after it is made (start values are read then, after
// its delay), is eased (default OutQuad; Linear for a sequence), and is killed when it completes or its
// target is destroyed.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    /// <summary>DOTween's ease numbering: Lua scripts pass these numbers.</summary>
    public enum Ease
    {
        /// <summary>
        /// DOTween's enum goes on past InOutBounce with the Flash eases and its internal values,
        /// but this list stops at InOutBounce. EaseCurve treats any number above InOutBounce as
        /// Linear.
        /// </summary>
        Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo, InCirc, OutCirc, InOutCirc,
        InElastic, OutElastic, InOutElastic, InBack, OutBack, InOutBack, InBounce, OutBounce, InOutBounce
    }

    public abstract class Tween
    {
        public TweenCallback onComplete, onStart;
        internal float delay, duration, elapsed;
        internal Ease ease;
        internal bool playing = true, killed, started, completed;
        internal Sequence parent;
        internal Object target;
        internal bool hasTarget;
        internal readonly int madeFrame = Time.frameCount;

        internal Tween(Ease ease) { this.ease = ease; DOTween.Add(this); }

        /// <summary>Shows the tween at time t from its start (its delay included).</summary>
        internal void Render(float t)
        {
            if (killed || completed || t < delay) return;
            if (!started) { started = true; Startup(); onStart?.Invoke(); }
            float p = duration <= 0 ? 1 : Math.Min((t - delay) / duration, 1);
            Apply(EaseCurve.Evaluate(ease, p));
            if (p >= 1 && !completed) { completed = true; onComplete?.Invoke(); }
        }

        internal virtual void Startup() { }
        internal abstract void Apply(float eased);
    }

    public class Tweener : Tween
    {
        readonly Action startup;
        readonly Action<float> apply;

        internal Tweener(Object target, float duration, Action startup, Action<float> apply) : base(DOTween.defaultEaseType)
        {
            this.target = target; hasTarget = !ReferenceEquals(target, null); this.duration = duration;
            this.startup = startup; this.apply = apply;
        }

        internal override void Startup() => startup();
        internal override void Apply(float eased) => apply(eased);
    }

    /// <summary>A timeline of tweens and callbacks; a tween placed in it is played only by it.</summary>
    public sealed class Sequence : Tween
    {
        readonly List<(float at, Tween tween, TweenCallback callback)> items = new List<(float, Tween, TweenCallback)>();
        readonly HashSet<int> fired = new HashSet<int>();
        float lastAt;

        internal Sequence() : base(Ease.Linear) { }

        internal Sequence Add(float at, Tween t, TweenCallback callback)
        {
            if (t != null) { t.parent = this; duration = Math.Max(duration, at + t.delay + t.duration); }
            else duration = Math.Max(duration, at);
            items.Add((at, t, callback));
            lastAt = at;
            return this;
        }

        internal float End => duration;
        internal float LastAt => lastAt;
        internal void Extend(float by) { lastAt = duration; duration += by; }

        internal override void Apply(float eased)
        {
            float t = eased * duration;
            for (int i = 0; i < items.Count; i++)
            {
                var (at, tween, callback) = items[i];
                if (tween != null) tween.Render(t - at);
                else if (t >= at && fired.Add(i)) callback?.Invoke();
            }
        }
    }

    public static class DOTween
    {
        public static Ease defaultEaseType = Ease.OutQuad;
        static readonly List<Tween> tweens = new List<Tween>();
        static Runner runner;

        public static Sequence Sequence() => new Sequence();

        /// <summary>
        /// DOTween's KillAll also takes an optional complete flag that completes each tween before
        /// killing it. This one takes no flag, so killing never runs an OnComplete.
        /// </summary>
        public static int KillAll()
        {
            int n = 0;
            foreach (var t in tweens) if (!t.killed) { t.killed = true; n++; }
            tweens.Clear();
            return n;
        }

        public static int PauseAll()
        {
            int n = 0;
            foreach (var t in tweens) if (t.playing && !t.killed) { t.playing = false; n++; }
            return n;
        }

        internal static void Add(Tween t)
        {
            if (runner == null)
            {
                var go = new GameObject("[DOTween]");
                Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<Runner>();
            }
            tweens.Add(t);
        }

        static void Update(float dt)
        {
            foreach (var t in tweens.ToArray())
            {
                if (t.parent != null || t.killed || !t.playing || t.madeFrame == Time.frameCount) continue;
                if (t.hasTarget && t.target == null) { t.killed = true; continue; }
                t.elapsed += dt;
                t.Render(t.elapsed);
                if (t.completed) t.killed = true;
            }
            tweens.RemoveAll(t => t.killed || t.parent != null);
        }

        sealed class Runner : MonoBehaviour
        {
            void Update() { if (runner == this) DOTween.Update(Time.deltaTime); }
            void OnDestroy()
            {
                if (runner != this) return;
                runner = null;
                tweens.Clear();
            }
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween { t.onStart = action; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        /// <summary>
        /// DOTween's SetEase also has overloads that take an overshoot, an amplitude and period, or
        /// a custom curve. Here only the plain ease is kept, so Back always uses the fixed 1.70158
        /// overshoot in EaseCurve.
        /// </summary>
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }

        public static Sequence Append(this Sequence s, Tween t) => s.Add(s.End, t, null);
        public static Sequence Join(this Sequence s, Tween t) => s.Add(s.LastAt, t, null);
        public static Sequence Insert(this Sequence s, float atPosition, Tween t) => s.Add(atPosition, t, null);
        public static Sequence AppendInterval(this Sequence s, float interval) { s.Extend(interval); return s; }
        public static Sequence AppendCallback(this Sequence s, TweenCallback callback) => s.Add(s.End, null, callback);
        public static Sequence InsertCallback(this Sequence s, float atPosition, TweenCallback callback) => s.Add(atPosition, null, callback);
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t.killed) return;
            if (complete && !t.completed) t.Render(float.MaxValue);
            t.killed = true;
        }
        public static T Play<T>(this T t) where T : Tween { t.playing = true; return t; }
        public static T Pause<T>(this T t) where T : Tween { t.playing = false; return t; }
    }

    /// <summary>The ease curves: progress 0..1 to eased progress (0 at 0, 1 at 1; Back and Elastic overshoot).</summary>
    static class EaseCurve
    {
        internal static float Evaluate(Ease e, float t)
        {
            if (e == Ease.Unset) e = DOTween.defaultEaseType;
            if (e <= Ease.Linear || e > Ease.InOutBounce) return t;
            int family = ((int)e - 2) / 3, mode = ((int)e - 2) % 3;
            if (mode == 0) return In(family, t);
            if (mode == 1) return 1 - In(family, 1 - t);
            return t < 0.5f ? In(family, 2 * t) / 2 : 1 - In(family, 2 - 2 * t) / 2;
        }

        // The "in" curve of each family (Sine, Quad, Cubic, Quart, Quint, Expo, Circ, Elastic, Back, Bounce).
        static float In(int family, float t)
        {
            switch (family)
            {
                case 0: return 1 - (float)Math.Cos(t * Math.PI / 2);
                case 1: case 2: case 3: case 4: return (float)Math.Pow(t, family + 1);
                case 5: return t <= 0 ? 0 : (float)Math.Pow(2, 10 * t - 10);
                case 6: return 1 - (float)Math.Sqrt(Math.Max(0, 1 - t * t));
                case 7: return t <= 0 ? 0 : t >= 1 ? 1 : -(float)(Math.Pow(2, 10 * t - 10) * Math.Sin((10 * t - 10.75) * 2 * Math.PI / 3));
                case 8: return 2.70158f * t * t * t - 1.70158f * t * t;
                default: return 1 - OutBounce(1 - t);
            }
        }

        static float OutBounce(float t)
        {
            const float n = 7.5625f, d = 2.75f;
            if (t < 1 / d) return n * t * t;
            if (t < 2 / d) { t -= 1.5f / d; return n * t * t + 0.75f; }
            if (t < 2.5f / d) { t -= 2.25f / d; return n * t * t + 0.9375f; }
            t -= 2.625f / d;
            return n * t * t + 0.984375f;
        }
    }
}
