// Stand-in for the Unity engine's runtime (no Unity engine can be had here): the frame loop that a
// driver calls, Time, coroutines, Debug and the attributes that the sources use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Both follow game time advanced by Step, unlike Unity, where realtimeSinceStartup is
        /// wall-clock time and unscaled time ignores the time scale.
        /// </summary>
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
    }

    /// <summary>The frame loop: a driver (the example, a test) calls Step once a frame.</summary>
    public static class PlayerLoop
    {
        public static void Step(float deltaTime = 0.02f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;

            StartNew();
            // FixedUpdate runs exactly once per Step with the frame's delta, unlike Unity, which
            // runs it zero or more times per frame on a fixed timestep.
            foreach (var b in Behaviours()) if (b && b.isActiveAndEnabled) Messages.Send(b, "FixedUpdate");
            Physics.SimulateTriggers();
            StartNew();
            // No LateUpdate is sent, unlike Unity, which calls it on every active behaviour after
            // Update and the coroutines.
            foreach (var b in Behaviours()) if (b && b.isActiveAndEnabled) Messages.Send(b, "Update");
            Coroutine.Tick(endOfFrame: false);
            Coroutine.Tick(endOfFrame: true);
            Object.FlushDestroyed();
        }

        /// <summary>Runs frames for a span of game time.</summary>
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (float t = 0; t < seconds; t += deltaTime) Step(deltaTime);
        }

        /// <summary>Destroys every scene object not kept with DontDestroyOnLoad, as a scene load does.</summary>
        public static void LoadEmptyScene()
        {
            Object.FlushDestroyed();
            foreach (GameObject go in Object.Scene.ToArray())
                if (go && !go.transform.parent && !go.dontDestroyOnLoad) Object.DestroyImmediate(go);
        }

        /// <summary>Start runs before a behaviour's first FixedUpdate and Update.</summary>
        private static void StartNew()
        {
            foreach (var mb in Behaviours().OfType<MonoBehaviour>())
            {
                if (!mb || mb.started || !mb.isActiveAndEnabled) continue;
                mb.started = true;
                Messages.Send(mb, "Start");
            }
        }

        private static Behaviour[] Behaviours() =>
            Object.Scene.ToArray().SelectMany(go => go.components.OfType<Behaviour>()).ToArray();
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waitingFor;
        private int resumeFrame;
        private float resumeTime;
        private bool done;

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            running.Add(co);
            co.Advance();
            return co;
        }

        internal void Stop()
        {
            done = true;
            running.Remove(this);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            if (owner == null) return;
            foreach (var co in running.Where(c => ReferenceEquals(c.owner, owner)).ToArray()) co.Stop();
        }

        internal static void Tick(bool endOfFrame)
        {
            foreach (var co in running.ToArray())
            {
                if (co.done) continue;
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.Stop(); continue; }
                if (co.Ready(endOfFrame)) co.Advance();
            }
        }

        private bool Ready(bool endOfFrame)
        {
            switch (waitingFor)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.time >= resumeTime;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                case Coroutine co: return !endOfFrame && co.done;
                default: return !endOfFrame && Time.frameCount >= resumeFrame;
            }
        }

        private void Advance()
        {
            while (stack.Count > 0)
            {
                bool moved;
                try
                {
                    moved = stack.Peek().MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (!moved)
                {
                    stack.Pop();
                    continue;
                }
                object current = stack.Peek().Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                waitingFor = current;
                resumeFrame = Time.frameCount + 1;
                if (current is WaitForSeconds wait) resumeTime = Time.time + wait.seconds;
                return;
            }
            Stop();
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
}
