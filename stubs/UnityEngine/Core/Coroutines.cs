// Stand-in for the Unity engine (UnityEngine): coroutines (Coroutine, YieldInstruction and the waits) and their scheduler; only the members the client calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal string method;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int waitFrame;
        internal float waitUntil;
        internal bool done;
        internal Coroutine() { }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    // Like Unity's: an enumerator that stays "moving" while keepWaiting is true.
    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f;
                return false;
            }
        }
        public override void Reset() { until = -1f; }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public partial class AsyncOperation : YieldInstruction
    {
        bool done;
        Action<AsyncOperation> handlers;

        public bool isDone => done;   // the player loop polls the work and completes it
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else handlers += value; }
            remove { handlers -= value; }
        }

        // Checks the background work (main thread only) and calls Complete when it has finished.
        internal virtual void Poll() { }
        internal void Complete()
        {
            if (done) return;
            done = true;
            var h = handlers;
            handlers = null;
            try { h?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
        internal void Track() => StandIn.Coroutines.Track(this);
    }
}

namespace UnityEngine.StandIn
{
    internal static partial class Coroutines
    {
        static readonly List<Coroutine> running = new List<Coroutine>();
        static readonly List<AsyncOperation> ops = new List<AsyncOperation>();

        public static void Track(AsyncOperation op) => ops.Add(op);

        // Finishes the operations whose background work is done (raises their completed events).
        public static void PollOperations()
        {
            if (ops.Count == 0) return;
            foreach (var op in ops.ToArray()) op.Poll();
            ops.RemoveAll(o => o.isDone);
        }

        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string method)
        {
            if (routine == null) return null;
            if (!owner.gameObject.activeInHierarchy || owner.IsDestroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, root = routine, method = method };
            co.stack.Push(routine);
            running.Add(co);
            Step(co);
            return co;
        }

        // Runs the coroutine until its next wait (a nested enumerator runs inside it).
        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; break; }
                if (co.done) break;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { co.done = true; break; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = y;
                co.waitFrame = Time.frameCount;
                if (y is WaitForSeconds w) co.waitUntil = Time.time + w.seconds;
                return;
            }
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            if (co.wait is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame || co.waitFrame >= Time.frameCount) return false;
            switch (co.wait)
            {
                case WaitForSeconds _: return Time.time >= co.waitUntil;
                case AsyncOperation op: return op.isDone;
                case Coroutine other: return other.done;
                default: return true;
            }
        }

        // The coroutine phase after Update (endOfFrame=false) or the WaitForEndOfFrame phase.
        public static void Run(bool endOfFrame)
        {
            if (running.Count == 0) return;
            foreach (var co in running.ToArray())
                if (!co.done && Ready(co, endOfFrame)) Step(co);
            running.RemoveAll(c => c.done);
        }

        /// <summary>
        /// The owner argument is ignored here, so any behaviour can stop the coroutine. In Unity it
        /// stops only through the behaviour that started it.
        /// </summary>
        public static void Stop(MonoBehaviour owner, Coroutine co) { if (co != null) co.done = true; }
        public static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in running) if (co.owner == owner && co.root == routine) co.done = true;
        }
        public static void Stop(MonoBehaviour owner, string method)
        {
            foreach (var co in running) if (co.owner == owner && co.method == method) co.done = true;
        }
        public static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in running) if ((object)co.owner == owner) co.done = true;
        }
        public static void Clear() { running.Clear(); ops.Clear(); }
    }
}
