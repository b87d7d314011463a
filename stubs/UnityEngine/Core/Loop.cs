/* Stand-in for the Unity engine: the frame loop (EngineHost.RunFrame, a fixed 1/60 s frame) that
   sends Start, Update and LateUpdate, runs coroutines and yield instructions, destroys what was
   destroyed during the frame, and drives Time; also Application and Debug. */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal const float FrameSeconds = 1f / 60f;

        /// Runs one frame; returns false once Application.Quit() was called.
        public static bool RunFrame()
        {
            if (Application.quitting) return false;
            Time.Advance();
            var behaviours = Object.Live.OfType<MonoBehaviour>().ToList();
            foreach (var b in behaviours)
                if (!b.started && b.awake && !b.dead && b.isActiveAndEnabled) { b.started = true; Messages.Send(b, "Start"); }
            foreach (var b in behaviours) if (b.started && !b.dead && b.isActiveAndEnabled) Messages.Send(b, "Update");
            Loop.Resume(false);
            foreach (var b in behaviours) if (b.started && !b.dead && b.isActiveAndEnabled) Messages.Send(b, "LateUpdate");
            Loop.Resume(true);
            foreach (var d in Object.Doomed.Where(d => d.at <= Time.time).ToList()) { Object.Doomed.Remove(d); d.obj.Kill(); }
            return !Application.quitting;
        }
    }

    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        static double clock, scaledClock;
        public static float time => (float)scaledClock;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)clock;
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// In this stub the value only steps with the frame clock, so it stands still within a
        /// frame. Unity reads the real clock, which keeps moving during a frame.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }

        /// <summary>
        /// Each frame moves unscaled time forward by exactly 1/60 s and recomputes it from
        /// frameCount (frame 120 gives 2.0 s). Unity instead measures the real time that passed
        /// between frames.
        /// </summary>
        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = EngineHost.FrameSeconds;
            clock = frameCount / 60.0;
            deltaTime = unscaledDeltaTime * timeScale;
            scaledClock += (double)EngineHost.FrameSeconds * timeScale;
        }
    }

    /// <summary>
    /// This stub has no Assert (1) or Warning (2) members. The members it does have take the same
    /// numbers as in Unity.
    /// </summary>
    public enum LogType { Error, Log = 3, Exception }

    public static class Application
    {
        internal static bool quitting;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool runInBackground { get; set; }
        public static string persistentDataPath =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SilkenPantheonHost");
        public static void Quit() => quitting = true;
        internal static void Log(object message, string stack, LogType type)
        {
            Console.Error.WriteLine("[" + type + "] " + message);
            logMessageReceived?.Invoke(message?.ToString() ?? "Null", stack ?? "", type);
        }
    }

    public static class Debug
    {
        /// <summary>
        /// This stub passes no stack trace, so logMessageReceived receives an empty string. Unity
        /// supplies the caller's script stack trace for errors.
        /// </summary>
        public static void LogError(object message) => Application.Log(message, null, LogType.Error);
        public static void LogException(Exception exception) => Application.Log(exception?.GetType().Name + ": " + exception?.Message, exception?.StackTrace, LogType.Exception);
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
        internal static AsyncOperation Done() => new AsyncOperation { isDone = true };
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Routine routine;
        internal Coroutine(Routine routine) { this.routine = routine; }
    }

    /// One running coroutine: a stack of enumerators (nested IEnumerators run inside their parent)
    /// and what it waits for.
    sealed class Routine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal float until;
        internal int frame;
        internal bool done;
    }

    static class Loop
    {
        static readonly List<Routine> running = new List<Routine>();

        /// Starts a coroutine; engine work (scene loads) runs with no owner.
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator e)
        {
            var r = new Routine { owner = owner };
            r.stack.Push(e);
            owner?.routines.Add(r);
            running.Add(r);
            var c = new Coroutine(r);
            Step(r);
            return c;
        }

        internal static void Stop(Routine r) { r.done = true; r.owner?.routines.Remove(r); running.Remove(r); }

        /// Resumes every coroutine whose wait is over; endOfFrame picks the WaitForEndOfFrame ones.
        /// Other waits end no sooner than the next frame.
        internal static void Resume(bool endOfFrame)
        {
            foreach (var r in running.ToList())
                if (!r.done && (r.waiting is WaitForEndOfFrame) == endOfFrame && (endOfFrame || r.frame < Time.frameCount) && Ready(r)) Step(r);
        }

        static bool Ready(Routine r)
        {
            switch (r.waiting)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= r.until;
                case Coroutine c: return c.routine.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        static void Step(Routine r)
        {
            r.waiting = null;
            r.frame = Time.frameCount;
            while (!r.done)
            {
                if (r.owner != null && r.owner.dead) { Stop(r); return; }
                var e = r.stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Stop(r); return; }
                if (!more)
                {
                    r.stack.Pop();
                    if (r.stack.Count == 0) { Stop(r); return; }
                    continue;
                }
                var y = e.Current;
                if (y is IEnumerator nested) { r.stack.Push(nested); continue; }
                if (y is WaitForSeconds w) r.until = Time.time + w.seconds;
                r.waiting = y;
                return;
            }
        }
    }
}
