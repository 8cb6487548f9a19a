// The rules under the UI effects: the animation fader and faders without a transition, StateSprite,
// the event-trigger extensions, the orthographic camera fit, and GameUtils.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Blocks.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Blocks.Tests
{
    public class UIEffectRulesTests : TestHost
    {
        /// <summary>
        /// Builds the object inactive so UIBaseView, the extra components from more and the clip
        /// are all in place before the fader is enabled. SetActive(true) then wakes them together.
        /// </summary>
        static UIFader Fader(UIFadeClip clip, Action<GameObject> more = null)
        {
            var go = new GameObject("View");
            go.SetActive(false);
            go.AddComponent<UIBaseView>();
            more?.Invoke(go);
            var fader = go.AddComponent<UIFader>();
            fader.clip = clip;
            go.SetActive(true);
            return fader;
        }

        [Fact]
        public void AnimationFaderSetsTheTriggersAndCallsBackAfterTheClipsLength()
        {
            Animator animator = null;
            var fader = Fader(ScriptableObject.CreateInstance<UIAnimationFadeClip>(), go =>
            {
                animator = go.AddComponent<Animator>();
                // The controller's single 0.2-second clip sets how long Out waits before its
                // callback.
                animator.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { new AnimationClip { length = 0.2f } } };
            });
            fader.In();
            Assert.True(animator.GetBool("IN"));
            bool done = false;
            Host.Frame();
            // Timing starts after one frame, from the Time.time at which Out is called.
            float at = Time.time;
            fader.Out(() => done = true);
            Assert.True(animator.GetBool("OUT"));
            Assert.False(done);
            Assert.True(Host.RunUntil(() => done, 2));
            // The clip's 0.2 seconds is the floor; the upper bound leaves room for frame steps.
            Assert.InRange(Time.time - at, 0.2f, 0.55f);
            // No animator, a clip with no fader, no clip: Out calls back at once.
            int calls = 0;
            Fader(ScriptableObject.CreateInstance<UIAnimationFadeClip>()).Out(() => calls++);
            Fader(ScriptableObject.CreateInstance<UIMoveFadeClip>()).Out(() => calls++);
            Fader(null).Out(() => calls++);
            // All three callbacks ran before this check with no frames run in between.
            Assert.Equal(3, calls);
        }

        [Fact]
        public void StateSpriteSwapsColoursAndSortsByHexAndLayer()
        {
            Sprite Make() => Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
            var a = Make();
            var b = Make();
            var go = new GameObject("S");
            go.SetActive(false);
            var state = go.AddComponent<StateSprite>();
            state.states = new List<StateSprite.State> { new StateSprite.State { state = "a", sprite = a }, new StateSprite.State { state = "b", sprite = b } };
            state.TriggerState("b"); // before Awake: the states are read on first use
            // The test never added this SpriteRenderer; the StateSprite's object has one anyway.
            var renderer = go.GetComponent<SpriteRenderer>();
            Assert.Same(b, renderer.sprite);
            Assert.Same(a, state.GetSprite("a"));
            // An unknown state throws rather than returning null.
            Assert.Throws<KeyNotFoundException>(() => state.GetSprite("c"));
            state.SetColor("00FF00");
            Assert.True(renderer.color == new Color(0, 1, 0, 1));
            // A five-digit value after # is not taken, and the colour stays green.
            state.SetColor("#12345");
            Assert.True(renderer.color == new Color(0, 1, 0, 1));
            state.SetLayerOrder(3, "Top");
            state.SetLayerOrder(4);
            // SetLayerOrder without a layer name keeps the last one, "Top", and sets only the
            // order.
            Assert.Equal((4, "Top"), (renderer.sortingOrder, renderer.sortingLayerName));
            // Before Awake, GetSprite, SetColor and SetLayerOrder read the states first too.
            StateSprite Asleep() { var g = new GameObject("S"); g.SetActive(false); var s = g.AddComponent<StateSprite>(); s.states = state.states; return s; }
            // A null state gives the first entry's sprite.
            Assert.Same(a, Asleep().GetSprite(null));
            var colored = Asleep();
            colored.SetColor("00FF00");
            Assert.True(colored.GetComponent<SpriteRenderer>().color == new Color(0, 1, 0, 1));
            var layered = Asleep();
            layered.SetLayerOrder(2);
            Assert.Equal(2, layered.GetComponent<SpriteRenderer>().sortingOrder);
        }

        [Fact]
        public void AddEventTriggerReplacesTheHandlerOfAnEntryAndRemoveAllDropsTheTrigger()
        {
            var go = new GameObject("Button");
            var got = new List<string>();
            go.AddEventTrigger(EventTriggerType.PointerClick, e => got.Add("first"));
            // A second handler for the same event type replaces the first instead of adding
            // another listener.
            go.AddEventTrigger(EventTriggerType.PointerClick, e => got.Add("second"));
            go.AddEventTrigger(EventTriggerType.PointerDown, e => got.Add("down"));
            // This cast value adds no entry; the trigger ends with two, click and down.
            go.AddEventTrigger((EventTriggerType)17, e => got.Add("none"));
            var trigger = go.GetComponent<EventTrigger>();
            Assert.Equal(2, trigger.triggers.Count);
            trigger.OnPointerClick(new PointerEventData(null));
            Assert.Equal(new[] { "second" }, got);
            // RemoveAllEventTrigger removes the component itself, not just its entries.
            go.RemoveAllEventTrigger();
            Assert.Null(go.GetComponent<EventTrigger>());
            go.AddEventTrigger(EventTriggerType.PointerDown, e => got.Add("down again"));
            // The next add makes a fresh trigger holding a single entry.
            Assert.Single(go.GetComponent<EventTrigger>().triggers);
        }

        [Fact]
        public void CameraSizeAdapterKeepsTheGameWidthInView()
        {
            var camera = new GameObject("Camera").AddComponent<Camera>();
            camera.orthographic = true;
            camera.gameObject.AddComponent<GameCameraSizeAdapter>();
            Host.Frame();
            // The orthographic half-height keeps 505 units across: size = 505 * height / width /
            // 2. On a 1080x1920 screen that is 505 * 1920 / 1080 / 2, about 448.9.
            Assert.Equal(505f * Screen.height / Screen.width / 2, camera.orthographicSize, 3);
        }

        /// <summary>
        /// Plain is not marked Serializable and goes through DeepCopy; Graph is and goes through
        /// DeepClone.
        /// </summary>
        public class Plain { public int A; public List<string> B; }
        [Serializable] public class Graph { public int A; public List<string> B; }

        [Fact]
        public void GameUtilsSortsShufflesCopiesAndTimes()
        {
            var random = new System.Random(7);
            // Lengths 0 to 39 include the empty array, where the upper index is -1, and values 0
            // to 9 force duplicates.
            for (int n = 0; n < 40; n++)
            {
                var arr = Enumerable.Range(0, n).Select(_ => random.Next(10)).ToArray();
                var sorted = arr.OrderBy(x => x).ToArray();
                GameUtils.QuickSort(arr, 0, arr.Length - 1);
                Assert.Equal(sorted, arr);
            }
            var list = Enumerable.Range(0, 8).ToList();
            // QuickRandom works in place and returns the same list; every element here ends up at
            // a new index.
            Assert.Same(list, GameUtils.QuickRandom(list));
            Assert.All(Enumerable.Range(0, 8), i => Assert.NotEqual(i, list[i]));
            list = Enumerable.Range(0, 8).ToList();
            // Only indexes 2 to 4 take part: 0, 1 and 5 to 7 keep their values, and each index in
            // the range moves.
            GameUtils.QuickRandom(list, true, 2, 5);
            Assert.Equal(new[] { 0, 1, 5, 6, 7 }, list.Take(2).Concat(list.Skip(5)));
            Assert.All(Enumerable.Range(2, 3), i => Assert.NotEqual(i, list[i]));

            var plain = new Plain { A = 1, B = new List<string> { "x" } };
            var copy = GameUtils.DeepCopy(plain);
            var graph = new Graph { A = 2, B = new List<string> { "y" } };
            var clone = graph.DeepClone();
            copy.B.Add("z");
            clone.B.Add("z");
            // Adding to the copies leaves the originals' lists at one item, so the lists were
            // copied, not shared.
            Assert.Equal((1, 1, 2, 1), (copy.A, plain.B.Count, clone.A, graph.B.Count));

            long before = GameUtils.GetTimeStamp();
            Thread.Sleep(100);
            // A 100 ms sleep should move the stamp by at least 90 ms, allowing for timer
            // granularity.
            Assert.InRange(GameUtils.GetTimeStamp() - before, 90, 1000);
            // This only bounds the stamp within 14 hours of UTC milliseconds; the next test holds
            // it to a second.
            Assert.InRange(before - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), -14 * 3600 * 1000L, 14 * 3600 * 1000L);
        }

        [Fact]
        public void TimeStampIsTheUnixTimeInAZoneNowOnDaylightSavingTime()
        {
            // Neither zone kept daylight saving time in January 1970; one of them keeps it now.
            var tz = Environment.GetEnvironmentVariable("TZ");
            try
            {
                // Stops at the first zone that keeps daylight saving time now; if neither does,
                // the last one stays set.
                foreach (var zone in new[] { "America/New_York", "Australia/Sydney" })
                {
                    Environment.SetEnvironmentVariable("TZ", zone);
                    // ClearCachedData makes TimeZoneInfo.Local read the changed TZ variable again.
                    TimeZoneInfo.ClearCachedData();
                    if (TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now)) break;
                }
                // The stamp is read before the UTC reference, so it may trail it by up to a second
                // but never lead it.
                Assert.InRange(GameUtils.GetTimeStamp() - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), -1000, 0);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", tz);
                // Clears the cache again so later tests see the restored zone.
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void ResizeTextureSamplesNearestOrBlendsBilinear()
        {
            var tex = new Texture2D(2, 1);
            tex.SetPixels(new[] { Color.black, Color.white });
            // Factor 2 doubles both sides, 2x1 to 4x2. Nearest sampling copies each source pixel
            // twice: black, black, white, white.
            var near = GameUtils.ResizeTexture(tex, GameUtils.ImageFilterMode.Nearest, 2);
            Assert.Equal((4, 2), (near.width, near.height));
            Assert.Equal(new[] { 0f, 0f, 1f, 1f }, near.GetPixels().Take(4).Select(c => c.r));
            var blend = GameUtils.ResizeTexture(tex, GameUtils.ImageFilterMode.Biliner, 2);
            // Bilinear gives a halfway gray at the second pixel of the first row: 0, 0.5, 1, 1
            // after rounding to one decimal.
            Assert.Equal(new[] { 0f, 0.5f, 1f, 1f }, blend.GetPixels().Take(4).Select(c => (float)Math.Round(c.r, 1)));
        }

        [Fact]
        public void FlyToRisesHoldsRisesAgainThenDestroysTheText()
        {
            var text = new GameObject("Tip").AddComponent<Text>();
            text.rectTransform.position = new Vector3(0, 100, 0);
            // One frame runs first so Time.time is current when the fly starts.
            Host.Frame();
            float start = Time.time, last = 0;
            text.FlyTo(1.6f); // rise 0.5 s, hold 0.6 s, rise 0.5 s
            Assert.True(Host.RunUntil(() => Time.time - start >= 0.7f, 2));
            // At 0.7 seconds the first rise is over and the hold has begun, so the text sits 50
            // above its start.
            Assert.Equal(150f, text.rectTransform.position.y, 1);
            // Tracks the last height seen until the fly destroys the text, which then compares
            // equal to null.
            Assert.True(Host.RunUntil(() => { if (text != null) last = text.rectTransform.position.y; return text == null; }, 3));
            // Destruction comes near the 1.6-second total.
            Assert.InRange(Time.time - start, 1.55f, 2f);
            Assert.InRange(last, 170f, 200f); // seen last within a frame (at most 1/3 s) of the end of the rise to 200
        }
    }
}
