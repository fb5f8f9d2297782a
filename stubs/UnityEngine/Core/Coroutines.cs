// Stand-in for the Unity engine: what coroutines can yield. The scheduler (CoreScheduler) reads
// the internal state; the public surface is what the game's scripts use.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    /// <summary>A running coroutine; yielding it waits until it has finished.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal int m_LastFrame = -1;
        // What the coroutine waits for; at most one is set.
        internal double m_ResumeAt = double.NaN;
        internal Coroutine m_WaitCoroutine;
        internal AsyncOperation m_WaitOperation;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }
    }

    /// <summary>Waits the given number of seconds of scaled time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    /// <summary>A yield instruction written as an enumerator: it waits while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    /// <summary>Waits the given number of seconds of unscaled time.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                // The wait counts from the first check, i.e. from the yield.
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool waiting = Time.realtimeSinceStartup < m_WaitUntil - 1e-6f;
                if (!waiting) m_WaitUntil = -1f;
                return waiting;
            }
        }

        public override void Reset()
        {
            m_WaitUntil = -1f;
        }
    }

    /// <summary>
    /// An operation that finishes later; a coroutine that yields it resumes once isDone is true.
    /// The part of the stand-in that runs the operation calls MarkDone, from any thread.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        volatile bool m_IsDone;

        internal void MarkDone() => m_IsDone = true;

        public bool isDone => m_IsDone;

        public float progress => m_IsDone ? 1f : 0f;
    }
}
