// Stand-in for the Unity engine (UnityEngine): the player loop the host drives. It sends the messages
// (Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplication*), steps coroutines,
// pumps the main thread's SynchronizationContext, keeps Time, and destroys objects at the end of the
// frame. Host is not a Unity type: it is the part the Unity player plays, called by example/ and tests/.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Host
    {
        static readonly List<Component> active = new List<Component>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        static readonly MainThreadContext context = new MainThreadContext();
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        [ThreadStatic] internal static bool creatingAsset;
        static Thread mainThread;
        static bool quitting;

        // The player's runtime serializes with BinaryFormatter (GameUtils.DeepClone); .NET does only when this is on.
        static Host() => AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);

        /// <summary>Seconds a frame lasts at most when Run paces the loop (0: as fast as it goes).</summary>
        public static float FrameTime = 1f / 60f;
        public static bool QuitRequested => quitting;
        public static bool IsMainThread => Thread.CurrentThread == mainThread;
        /// <summary>Runs a piece of work on the main thread in the next frame.</summary>
        public static void Post(Action action) => context.Post(_ => action(), null);

        internal static void Quit()
        {
            if (quitting) return;
            quitting = true;
            foreach (var c in active.ToArray()) Invoke(c, "OnApplicationQuit", null);
        }

        /// <summary>Runs frames until Application.Quit or the time limit; true when the game quit.</summary>
        public static bool Run(double seconds) { RunUntil(() => false, seconds); return quitting; }
        /// <summary>Runs frames until the condition holds, Application.Quit, or the time limit; true when the condition held.</summary>
        public static bool RunUntil(Func<bool> condition, double seconds)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                if (condition()) return true;
                if (quitting) return condition();
                var start = sw.Elapsed.TotalSeconds;
                Frame();
                var rest = FrameTime - (sw.Elapsed.TotalSeconds - start);
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
            return condition();
        }

        /// <summary>One frame of the player loop.</summary>
        public static void Frame()
        {
            EnsureMainThread();
            Time.Advance();
            foreach (var c in Ordered())
                if (!c.started && IsRunning(c)) { c.started = true; Invoke(c, "Start", null); }
            // No FixedUpdate is sent in any frame, unlike the Unity player, which calls it before
            // Update on its fixed timestep.
            foreach (var c in Ordered()) if (IsRunning(c)) Invoke(c, "Update", null);
            context.Pump();
            StepCoroutines(false);
            foreach (var c in Ordered()) if (IsRunning(c)) Invoke(c, "LateUpdate", null);
            // Objects destroyed this frame are gone before rendering, so before WaitForEndOfFrame resumes.
            FlushDestroyed();
            // OnGUI runs after rendering, before WaitForEndOfFrame resumes.
            foreach (var c in Ordered()) if (IsRunning(c)) Invoke(c, "OnGUI", null);
            StepCoroutines(true);
        }

        /// <summary>Sends OnApplicationPause and OnApplicationFocus as the player does when the app goes to the background and back.</summary>
        public static void ApplicationPause(bool pause)
        {
            foreach (var c in active.ToArray()) Invoke(c, "OnApplicationPause", new object[] { pause });
            foreach (var c in active.ToArray()) Invoke(c, "OnApplicationFocus", new object[] { !pause });
        }

        /// <summary>Destroys every object and forgets all state, as a fresh start of the player (for tests).</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.live.ToArray()) if (go.transform.parent == null) go.DestroyNow();
            active.Clear(); coroutines.Clear(); destroyQueue.Clear();
            context.Pump();
            quitting = false;
            SceneManagement.SceneManager.Reset();
        }

        static void EnsureMainThread()
        {
            mainThread = Thread.CurrentThread;
            if (SynchronizationContext.Current != context) SynchronizationContext.SetSynchronizationContext(context);
        }

        static bool IsRunning(Component c) => !c.destroyed && c.enabledSent;
        static List<Component> Ordered() => active.Where(c => !c.destroyed).OrderBy(c => Order(c.GetType())).ToList();
        static int Order(Type t) => (t.GetCustomAttribute(typeof(DefaultExecutionOrder), true) as DefaultExecutionOrder)?.order ?? 0;

        internal static MethodInfo Method(Type type, string name, int args)
        {
            lock (methods)
            {
                if (methods.TryGetValue((type, name, args), out var m)) return m;
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args && !x.IsGenericMethodDefinition);
                return methods[(type, name, args)] = m;
            }
        }

        /// <summary>Calls a message method by name, as Unity does (private ones too); false when there is none.</summary>
        internal static bool Invoke(Object target, string name, object[] args, bool optionalArg = false)
        {
            var m = Method(target.GetType(), name, args?.Length ?? 0);
            if (m == null && optionalArg) { m = Method(target.GetType(), name, 0); args = null; }
            if (m == null) return false;
            try
            {
                var result = m.Invoke(target, args);
                if (result is IEnumerator e && target is MonoBehaviour mb) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
            return true;
        }

        internal static void Activate(Component c)
        {
            if (c.destroyed || c.gameObject.isAsset) return;
            if (!c.awoken)
            {
                c.awoken = true;
                Invoke(c, "Awake", null);
                if (c.destroyed || !c.gameObject.activeInHierarchy) return;
            }
            if (c is Behaviour b && !b.enabled) return;
            if (c.enabledSent) return;
            c.enabledSent = true;
            if (!active.Contains(c)) active.Add(c);
            Invoke(c, "OnEnable", null);
        }

        internal static void Deactivate(Component c)
        {
            if (!c.enabledSent) return;
            c.enabledSent = false;
            Invoke(c, "OnDisable", null);
        }

        internal static void HierarchyActiveChanged(GameObject go, bool nowActive)
        {
            if (go.isAsset) return;
            if (nowActive)
            {
                foreach (var c in go.components.ToArray()) Activate(c);
                foreach (var child in go.transform.children.ToArray())
                    if (child.gameObject.activeSelf) HierarchyActiveChanged(child.gameObject, true);
            }
            else
            {
                foreach (var child in go.transform.children.ToArray())
                    if (child.gameObject.activeSelf) HierarchyActiveChanged(child.gameObject, false);
                foreach (var c in go.components.ToArray()) Deactivate(c);
                foreach (var co in coroutines.ToArray())
                    if (co.owner.gameObject == go) co.done = true;
            }
        }

        /// <summary>A prefab's copy placed under a scene object joins the scene.</summary>
        internal static void AdoptIntoScene(GameObject go)
        {
            go.isAsset = false;
            go.sceneName = SceneManagement.SceneManager.activeSceneName;
            if (!GameObject.live.Contains(go)) GameObject.live.Add(go);
            foreach (var child in go.transform.children) AdoptIntoScene(child.gameObject);
        }

        internal static void ScheduleDestroy(Object obj, float delay) => destroyQueue.Add((obj, Time.time + delay));

        static void FlushDestroyed()
        {
            var due = destroyQueue.Where(d => d.at <= Time.time).ToList();
            destroyQueue.RemoveAll(d => d.at <= Time.time);
            foreach (var d in due) d.obj.DestroyNow();
            active.RemoveAll(c => c.destroyed);
            coroutines.RemoveAll(c => c.done || c.owner.destroyed);
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                co.done = true;
                // Unity logs the same error but returns null from StartCoroutine, whereas this
                // stub returns a Coroutine already marked done.
                return co;
            }
            coroutines.Add(co);
            Step(co);
            return co;
        }
        internal static void StopCoroutine(Coroutine co) { if (co != null) co.done = true; }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in coroutines) if (co.owner == owner && co.stack.Contains(routine)) co.done = true;
        }
        internal static void StopCoroutines(Component owner)
        {
            foreach (var co in coroutines) if (co.owner == owner) co.done = true;
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done || co.owner.destroyed) { co.done = true; continue; }
                if (co.endOfFrame != endOfFrame || (!endOfFrame && co.yieldFrame == Time.frameCount)) continue;
                if (!Ready(co.waiting)) continue;
                Step(co);
            }
        }

        static bool Ready(object w)
        {
            switch (w)
            {
                case null: return true;
                case WaitForSeconds s: return Time.time >= s.until;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case Coroutine co: return co.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        static void Step(Coroutine co)
        {
            while (co.stack.Count > 0 && !co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); co.done = true; break; }
                if (!more) { co.stack.Pop(); continue; }
                var y = top.Current;
                co.endOfFrame = y is WaitForEndOfFrame;
                if (y is WaitForSeconds s) s.until = Time.time + s.seconds;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { co.stack.Push(nested); continue; }
                co.waiting = y;
                co.yieldFrame = Time.frameCount;
                return;
            }
            co.done = true;
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    Post(s => { try { d(s); } finally { done.Set(); } }, state);
                    done.Wait();
                }
            }
            public override SynchronizationContext CreateCopy() => this;
            public void Pump()
            {
                int n = queue.Count;
                while (n-- > 0 && queue.TryDequeue(out var work))
                {
                    try { work.Item1(work.Item2); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object waiting;
        internal bool done, endOfFrame;
        internal int yieldFrame;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        internal float until;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        bool done;
        public bool isDone => done;
        /// <summary>
        /// Progress jumps from 0 to 1 here, where Unity reports values in between while an
        /// operation loads.
        /// </summary>
        public virtual float progress => done ? 1 : 0;
        /// <summary>
        /// A handler added after the operation is done never runs here, whereas Unity calls a
        /// completed handler at once when it is added to a finished operation.
        /// </summary>
        public event Action<AsyncOperation> completed;
        /// <summary>Marks the operation done and raises completed on the main thread.</summary>
        protected internal void Complete()
        {
            if (done) return;
            done = true;
            if (completed != null)
            {
                if (Host.IsMainThread) completed(this); else Host.Post(() => completed?.Invoke(this));
            }
        }
    }

    public static class Time
    {
        static double last, start;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)Host.clock.Elapsed.TotalSeconds;
        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            var now = Host.clock.Elapsed.TotalSeconds;
            if (frameCount == 0) { last = now; start = now; }
            unscaledDeltaTime = (float)Math.Min(now - last, 0.333);
            last = now;
            // There is no Time.timeScale here, so deltaTime always equals unscaledDeltaTime and
            // time advances at real speed, whereas Unity scales both by timeScale.
            deltaTime = unscaledDeltaTime;
            unscaledTime = (float)(now - start);
            time += deltaTime;
            frameCount++;
        }
    }
}
