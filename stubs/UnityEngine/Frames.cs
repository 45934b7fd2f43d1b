// Stand-in for Unity (UnityEngine): time, coroutines and the frame step that plays Unity's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static float stepped;

        public static float time { get; private set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; private set; }
        /// <summary>
        /// This stub has no time scale, so the unscaled and fixed values just mirror time and
        /// deltaTime.
        /// </summary>
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedTime => time;
        public static double fixedTimeAsDouble => time;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Unity reports true while FixedUpdate runs; this stub always reports false.
        /// </summary>
        public static bool inFixedTimeStep => false;
        public static int frameCount { get; private set; }

        // Steps plus the real time spent inside the current step, so it never goes back.
        public static float realtimeSinceStartup => stepped + (float)Clock.Elapsed.TotalSeconds;

        internal static void Advance(float delta)
        {
            frameCount++;
            deltaTime = delta;
            time += delta;
            stepped += delta;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new();
        private Func<bool> wait;
        internal bool done;
        internal int frame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Runs(IEnumerator routine) => stack.Contains(routine);

        // An iterator method's class is named after it, "<Name>d__0".
        internal bool Runs(string methodName) => stack.Any(e => e.GetType().Name.StartsWith("<" + methodName + ">"));

        internal void Advance()
        {
            if (done || wait != null && !wait()) return;
            wait = null;
            frame = Time.frameCount;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }
                switch (top.Current)
                {
                    case IEnumerator inner:
                        stack.Push(inner);
                        continue;
                    case WaitForSeconds seconds:
                        float until = Time.time + seconds.m_Seconds;
                        wait = () => Time.time >= until;
                        return;
                    case WaitForSecondsRealtime realtime:
                        float end = Time.realtimeSinceStartup + realtime.waitTime;
                        wait = () => Time.realtimeSinceStartup >= end;
                        return;
                    case Coroutine other:
                        wait = () => other.done;
                        return;
                    // Any other yield, WaitForEndOfFrame included, resumes on the next Step; Unity
                    // resumes WaitForEndOfFrame at the end of the same frame.
                    default:
                        return;
                }
            }
            done = true;
        }
    }

    // Stands in for Unity's player loop: the start program and the tests call Step once per frame.
    public static class Frames
    {
        internal sealed record Invocation(MonoBehaviour Target, string Method, float At, float Repeat)
        {
            public float At { get; set; } = At;
        }

        internal static readonly List<Coroutine> Routines = new();
        internal static readonly List<Invocation> Invokes = new();
        private static readonly List<(float At, Action Act)> Timers = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        public static void Step()
        {
            Step(0.02f);
        }

        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (MonoBehaviour b in Object.Live.OfType<MonoBehaviour>().Where(b => !b.started && Alive(b)).OrderBy(b => b.GetInstanceID()).ToList())
                if (Alive(b)) Begin(b);
            // FixedUpdate runs exactly once per Step whatever fixedDeltaTime is; Unity runs it
            // zero or more times so that fixed time keeps up with frame time.
            foreach (MonoBehaviour b in Running()) Send(b, "FixedUpdate");
            Physics.Simulate();
            foreach (MonoBehaviour b in Running()) Send(b, "Update");
            foreach (Invocation call in Invokes.Where(i => i.At <= Time.time).ToList())
            {
                if (call.Repeat > 0f) call.At += call.Repeat;
                else Invokes.Remove(call);
                if (Alive(call.Target)) Send(call.Target, call.Method);
            }
            foreach (Coroutine routine in Routines.ToList())
            {
                if (routine.owner == null || !routine.owner.gameObject.activeInHierarchy) routine.done = true;
                else if (routine.frame != Time.frameCount) routine.Advance();
            }
            Routines.RemoveAll(r => r.done);
            foreach (MonoBehaviour b in Running()) Send(b, "LateUpdate");
            foreach (MonoBehaviour b in Running()) Send(b, "OnGUI");
            foreach (var timer in Timers.Where(t => t.At <= Time.time).ToList())
            {
                Timers.Remove(timer);
                timer.Act();
            }
            Input.EndFrame();
        }

        private static bool Alive(MonoBehaviour b) => b != null && b.isActiveAndEnabled;

        private static IEnumerable<MonoBehaviour> Running() =>
            Object.Live.OfType<MonoBehaviour>().Where(Alive).OrderBy(b => b.GetInstanceID()).ToList().Where(b => b.started && Alive(b));

        private static void Begin(MonoBehaviour b)
        {
            b.started = true;
            if (Send(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
        }

        internal static void Later(float at, Action act)
        {
            Timers.Add((at, act));
        }

        // Calls a message method (public or private, declared on the type or a base type) as Unity does.
        internal static object Send(Object target, string message)
        {
            if (target is not MonoBehaviour) return null;
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null) return null;
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }
    }
}
