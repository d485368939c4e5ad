// Stand-in for Unity's player loop, Time, coroutines (Coroutine, WaitForSeconds...), Invoke and
// UnitySynchronizationContext. PlayerLoop.Tick is the one stand-in-only entry the host calls to let time pass.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// Unlike Unity, where this is wall-clock time only, this stub also adds each simulated
        /// frame's dt through s_realOffset in Frame, so real-time waits finish under Tick even when
        /// almost no wall-clock time passes.
        /// </summary>
        public static float realtimeSinceStartup => (float)PlayerLoop.s_clock.Elapsed.TotalSeconds + PlayerLoop.s_realOffset;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        // what the coroutine waits for
        internal enum Wait { Frame, Time, RealTime, EndOfFrame, FixedUpdate, Custom, Other }
        internal Wait m_wait;
        internal float m_until;
        internal CustomYieldInstruction m_custom;
        internal Coroutine m_other;
        internal int m_frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner; m_root = routine; m_stack.Push(routine);
        }

        internal void Stop() { m_done = true; m_stack.Clear(); }

        internal bool Ready(PlayerLoop.Phase phase)
        {
            if (m_done) return false;
            switch (m_wait)
            {
                case Wait.Frame: return phase == PlayerLoop.Phase.Update && m_frame < Time.frameCount;
                case Wait.Time: return phase == PlayerLoop.Phase.Update && Time.time >= m_until;
                case Wait.RealTime: return phase == PlayerLoop.Phase.Update && Time.realtimeSinceStartup >= m_until;
                case Wait.EndOfFrame: return phase == PlayerLoop.Phase.EndOfFrame;
                case Wait.FixedUpdate: return phase == PlayerLoop.Phase.Fixed;
                case Wait.Custom: return phase == PlayerLoop.Phase.Update && !m_custom.keepWaiting;
                case Wait.Other: return phase == PlayerLoop.Phase.Update && (m_other == null || m_other.m_done);
            }
            return false;
        }

        internal void Step()
        {
            while (!m_done)
            {
                if (m_stack.Count == 0) { Finish(); return; }
                var top = m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (!moved) { m_stack.Pop(); continue; }
                var cur = top.Current;
                m_frame = Time.frameCount;
                switch (cur)
                {
                    case null: m_wait = Wait.Frame; return;
                    case WaitForSeconds w: m_wait = Wait.Time; m_until = Time.time + w.m_seconds; return;
                    case WaitForSecondsRealtime r: m_wait = Wait.RealTime; m_until = Time.realtimeSinceStartup + r.waitTime; return;
                    case WaitForEndOfFrame _: m_wait = Wait.EndOfFrame; return;
                    case WaitForFixedUpdate _: m_wait = Wait.FixedUpdate; return;
                    case CustomYieldInstruction c:
                        if (!c.keepWaiting) continue;
                        m_wait = Wait.Custom; m_custom = c; return;
                    case Coroutine other:
                        if (other.m_done) continue;
                        m_wait = Wait.Other; m_other = other; return;
                    case IEnumerator nested: m_stack.Push(nested); continue;
                    default: m_wait = Wait.Frame; return;
                }
            }
        }

        void Finish()
        {
            m_done = true;
            m_owner?.m_coroutines.Remove(this);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        float m_end = -1f;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_end < 0f) m_end = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_end;
                if (!wait) m_end = -1f;
                return wait;
            }
        }
    }
    /// <summary>Stand-in for Unity's main-thread SynchronizationContext: Post queues work that the loop runs each frame.</summary>
    public sealed class UnitySynchronizationContext : SynchronizationContext
    {
        readonly Queue<(SendOrPostCallback, object)> m_queue = new Queue<(SendOrPostCallback, object)>();
        readonly int m_threadId;
        internal UnitySynchronizationContext(int threadId) { m_threadId = threadId; }

        public override void Post(SendOrPostCallback d, object state) { lock (m_queue) m_queue.Enqueue((d, state)); }
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == m_threadId) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
        }
        public override SynchronizationContext CreateCopy() => this;

        internal void Exec()
        {
            int n;
            lock (m_queue) n = m_queue.Count;
            for (int i = 0; i < n; i++)
            {
                (SendOrPostCallback d, object s) item;
                lock (m_queue) { if (m_queue.Count == 0) return; item = m_queue.Dequeue(); }
                try { item.d(item.s); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    /// <summary>Stand-in-only: the frame loop. The host calls Tick(seconds) to let time pass.</summary>
    public static class PlayerLoop
    {
        internal enum Phase { Update, Fixed, EndOfFrame }
        internal sealed class InvokeEntry { public string method; public float at; public float repeat; }

        internal static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();
        internal static float s_realOffset;
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, float at)> s_destroys = new List<(Object, float)>();
        static UnitySynchronizationContext s_context;
        static float s_fixedAccumulator;

        /// <summary>Length of one frame in seconds (scaled time).</summary>
        public static float FrameTime { get; set; } = 1f / 30f;
        /// <summary>True while a frame runs.</summary>
        public static bool InFrame { get; private set; }
        /// <summary>The loop thread's UnitySynchronizationContext (null before Install or the first behaviour).</summary>
        public static SynchronizationContext Context => s_context;

        /// <summary>Makes the calling thread the loop thread (UnitySynchronizationContext is its SynchronizationContext.Current).</summary>
        public static void Install()
        {
            if (s_context == null) s_context = new UnitySynchronizationContext(Thread.CurrentThread.ManagedThreadId);
            SynchronizationContext.SetSynchronizationContext(s_context);
        }

        /// <summary>Lets `seconds` of game time pass in frames of FrameTime (at least one frame).</summary>
        public static void Tick(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameTime));
            for (int i = 0; i < frames; i++) Frame(FrameTime);
        }
        public static void Tick() => Frame(FrameTime);

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Frame(float dt)
        {
            if (s_context == null || SynchronizationContext.Current != s_context) Install();
            InFrame = true;
            try
            {
                float scaled = dt * Time.timeScale;
                Time.frameCount++;
                Time.unscaledDeltaTime = dt;
                Time.unscaledTime += dt;
                Time.deltaTime = scaled;
                Time.time += scaled;
                s_realOffset += dt; // the frame's dt passes in real time too

                Input.BeginFrame();
                RunStarts();

                // fixed steps
                s_fixedAccumulator += scaled;
                // Unity limits the fixed steps a single frame may run through
                // Time.maximumDeltaTime; this stub has no such cap, so one long frame runs every
                // fixed step its accumulated time owes.
                while (s_fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
                {
                    s_fixedAccumulator -= Time.fixedDeltaTime;
                    Time.fixedTime += Time.fixedDeltaTime;
                    float saveDt = Time.deltaTime;
                    Time.deltaTime = Time.fixedDeltaTime;
                    Broadcast("FixedUpdate");
                    RunCoroutines(Phase.Fixed);
                    Time.deltaTime = saveDt;
                }

                Broadcast("Update");
                s_context.Exec();
                RunCoroutines(Phase.Update);
                RunInvokes();
                Broadcast("LateUpdate");
                GUI.RunFrame(s_behaviours);
                RunCoroutines(Phase.EndOfFrame);
                ProcessDestroys();
            }
            finally { InFrame = false; }
        }

        /// <summary>Runs game code (a host verb's call) as part of a frame: what it destroys goes when it ends, as at the end of a frame.</summary>
        public static void RunInFrame(Action action)
        {
            if (InFrame) { action(); return; }
            InFrame = true;
            try { action(); }
            finally { InFrame = false; ProcessDestroys(); }
        }

        // the first thread that brings a behaviour to life is taken as the loop thread, until Install/Frame says otherwise
        internal static void Register(MonoBehaviour mb) { if (s_context == null) Install(); if (!mb.m_registered && !mb.m_destroyed) { mb.m_registered = true; s_behaviours.Add(mb); } }
        internal static void Unregister(MonoBehaviour mb) { if (mb.m_registered) { mb.m_registered = false; s_behaviours.Remove(mb); } }

        internal static void ScheduleDestroy(Object obj, float at) => s_destroys.Add((obj, at));
        static void ProcessDestroys()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                var due = s_destroys.Where(d => d.at < 0f || d.at <= Time.time).ToList();
                if (due.Count == 0) return;
                s_destroys.RemoveAll(d => d.at < 0f || d.at <= Time.time);
                foreach (var d in due) Object.DestroyNow(d.obj);
            }
        }

        static void RunStarts()
        {
            foreach (var mb in s_behaviours.ToArray())
                if (!mb.m_started && mb.isActiveAndEnabled)
                {
                    mb.m_started = true;
                    SendMessage(mb, "Start");
                }
        }

        static void Broadcast(string message)
        {
            foreach (var mb in s_behaviours.ToArray())
            {
                if (!mb.isActiveAndEnabled) continue;
                if (!mb.m_started) { mb.m_started = true; SendMessage(mb, "Start"); if (!mb.isActiveAndEnabled) continue; }
                SendMessage(mb, message);
            }
        }

        static void RunCoroutines(Phase phase)
        {
            foreach (var mb in s_behaviours.ToArray())
            {
                if (mb.m_coroutines.Count == 0 || mb.m_destroyed) continue;
                foreach (var co in mb.m_coroutines.ToArray())
                    if (co.Ready(phase)) co.Step();
            }
        }

        static void RunInvokes()
        {
            foreach (var mb in s_behaviours.ToArray())
            {
                if (mb.m_invokes.Count == 0) continue;
                foreach (var inv in mb.m_invokes.ToArray())
                {
                    if (mb.m_destroyed || inv.at > Time.time || !mb.m_invokes.Contains(inv)) continue;
                    if (inv.repeat > 0f) inv.at += inv.repeat; else mb.m_invokes.Remove(inv);
                    if (inv.repeat > 0f && !mb.isActiveAndEnabled) continue;
                    SendMessage(mb, inv.method);
                }
            }
        }

        internal static void AddInvoke(MonoBehaviour mb, string method, float delay, float repeat)
        {
            if (FindMethod(mb.GetType(), method, 0) == null)
            {
                Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + method + " couldn't be called.");
                return;
            }
            Register(mb);
            mb.m_invokes.Add(new InvokeEntry { method = method, at = Time.time + Math.Max(0f, delay), repeat = repeat });
        }

        static readonly Dictionary<(Type, string, int), MethodInfo> s_methods = new Dictionary<(Type, string, int), MethodInfo>();
        internal static MethodInfo FindMethod(Type type, string name, int args)
        {
            var key = (type, name, args);
            if (s_methods.TryGetValue(key, out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args && !x.IsGenericMethodDefinition);
            s_methods[key] = m;
            return m;
        }

        /// <summary>Calls a message (Awake, Update, OnGUI...) if the behaviour's type declares it; exceptions are logged.</summary>
        internal static void SendMessage(MonoBehaviour mb, string message, object arg = null)
        {
            var m = arg == null ? FindMethod(mb.GetType(), message, 0) : null;
            object[] args = null;
            if (m == null && arg != null) { m = FindMethod(mb.GetType(), message, 1); args = new[] { arg }; }
            if (m == null && arg != null) m = FindMethod(mb.GetType(), message, 0);
            if (m == null) return;
            try
            {
                var r = m.Invoke(mb, args);
                if (r is IEnumerator e && (message == "Start" || message == "Awake") && mb.m_gameObject != null && mb.m_gameObject.activeInHierarchy)
                    mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) when (!(e.InnerException is ExitGUIException)) { Debug.LogException(e.InnerException ?? e); }
            catch (TargetInvocationException) { }
        }
    }
}
