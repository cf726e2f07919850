// Stand-in for the engine's coroutines, yield instructions, Invoke timers and AsyncOperation.
namespace UnityEngine
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new();
        internal object waitingOn;
        internal float resumeAt;
        internal int lastStepFrame = -1;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;

        public WaitForSecondsRealtime(float time) => waitTime = time;

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0f)
                {
                    until = Time.realtimeSinceStartup + waitTime;
                }

                if (Time.realtimeSinceStartup < until)
                {
                    return true;
                }

                until = -1f;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;

        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate) => this.predicate = predicate;

        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> completedHandlers;

        public bool isDone { get; private set; }

        public float progress { get; internal set; }

        public int priority { get; set; }

        public bool allowSceneActivation { get; set; } = true;

        // Handlers added after completion run at once, as the engine does.
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone)
                {
                    value?.Invoke(this);
                }
                else
                {
                    completedHandlers += value;
                }
            }

            remove => completedHandlers -= value;
        }

        internal void Complete()
        {
            if (isDone)
            {
                return;
            }

            progress = 1f;
            isDone = true;
            var handlers = completedHandlers;
            completedHandlers = null;
            if (handlers != null)
            {
                foreach (Action<AsyncOperation> h in handlers.GetInvocationList())
                {
                    try
                    {
                        h(this);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> running = new();
        static readonly List<(MonoBehaviour owner, string method, float due, float repeat)> invokes = new();

        internal static void Reset()
        {
            running.Clear();
            invokes.Clear();
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, root = routine };
            co.stack.Push(routine);
            running.Add(co);
            Step(co);
            return co;
        }

        internal static void Stop(MonoBehaviour owner, Coroutine co)
        {
            if (co != null && co.owner == (object)owner)
            {
                Finish(co);
            }
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in running.ToArray())
            {
                if (co.owner == (object)owner && co.root == routine)
                {
                    Finish(co);
                }
            }
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in running.ToArray())
            {
                if (co.owner == (object)owner)
                {
                    Finish(co);
                }
            }
        }

        static void Finish(Coroutine co)
        {
            co.done = true;
            running.Remove(co);
        }

        // Runs the routine until it yields something that must wait.
        static void Step(Coroutine co)
        {
            co.lastStepFrame = Time.frameCount;
            co.waitingOn = null;
            while (!co.done)
            {
                if (co.owner is null || co.owner.m_Destroyed)
                {
                    Finish(co);
                    return;
                }

                var top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co.owner);
                    Finish(co);
                    return;
                }

                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0)
                    {
                        Finish(co);
                        return;
                    }

                    continue;
                }

                var current = top.Current;
                switch (current)
                {
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    case WaitForSeconds w:
                        co.resumeAt = Time.time + w.seconds;
                        co.waitingOn = w;
                        return;
                    default:
                        co.waitingOn = current;
                        return;
                }
            }
        }

        static bool Ready(Coroutine co, Phase phase)
        {
            switch (co.waitingOn)
            {
                case WaitForEndOfFrame:
                    return phase == Phase.EndOfFrame;
                case WaitForFixedUpdate:
                    return phase == Phase.Fixed;
                case null when phase == Phase.Update:
                    return co.lastStepFrame < Time.frameCount;
                case WaitForSeconds:
                    return phase == Phase.Update && co.lastStepFrame < Time.frameCount && Time.time >= co.resumeAt;
                case Coroutine other:
                    return phase == Phase.Update && other.done;
                case AsyncOperation op:
                    return phase == Phase.Update && op.isDone;
                case System.Threading.Tasks.Task task:
                    return phase == Phase.Update && task.IsCompleted;
                default:
                    return phase == Phase.Update && co.lastStepFrame < Time.frameCount;
            }
        }

        internal enum Phase
        {
            Update,
            Fixed,
            EndOfFrame,
        }

        internal static void Run(Phase phase)
        {
            foreach (var co in running.ToArray())
            {
                if (!co.done && Ready(co, phase))
                {
                    Step(co);
                }
            }
        }

        internal static void Invoke(MonoBehaviour owner, string method, float delay, float repeat) =>
            invokes.Add((owner, method, Time.time + delay, repeat));

        internal static void CancelInvoke(MonoBehaviour owner, string method) =>
            invokes.RemoveAll(i => i.owner == (object)owner && (method == null || i.method == method));

        internal static bool IsInvoking(MonoBehaviour owner, string method) =>
            invokes.Exists(i => i.owner == (object)owner && i.method == method);

        internal static void RunInvokes()
        {
            for (var n = 0; n < invokes.Count; n++)
            {
                var (owner, method, due, repeat) = invokes[n];
                if (owner.m_Destroyed)
                {
                    invokes.RemoveAt(n--);
                    continue;
                }

                if (due > Time.time || !owner.isActiveAndEnabled)
                {
                    continue;
                }

                if (repeat > 0f)
                {
                    invokes[n] = (owner, method, due + repeat, repeat);
                }
                else
                {
                    invokes.RemoveAt(n--);
                }

                var m = Engine.FindMethod(owner.GetType(), method);
                if (m == null)
                {
                    Debug.LogError($"Trying to Invoke method: {owner.GetType().Name}.{method} couldn't be called.");
                    continue;
                }

                try
                {
                    m.Invoke(owner, null);
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e, owner);
                }
            }
        }
    }
}
