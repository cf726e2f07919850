// Stand-in for the engine's coroutines, yield instructions and AsyncOperation.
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

    /// <summary>
    /// Unlike Unity's AsyncOperation, this stub has no progress or priority, and
    /// allowSceneActivation is only stored, so setting it to false does not hold back completion as
    /// it does for a scene load in Unity.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> completedHandlers;

        public bool isDone { get; private set; }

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

        internal static void Reset()
        {
            running.Clear();
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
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
                // A yielded Task resumes the coroutine here only once the task completes, unlike
                // Unity, whose coroutine scheduler does not recognize Task and resumes on the next
                // frame as it would for any other object.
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
    }
}
