// Stand-in for the Unity engine: coroutines and Invoke. A coroutine runs at once up to its first
// yield, then resumes in the coroutine phase of later frames; a yielded IEnumerator runs nested
// inside it, as in the engine. Coroutines stop when their script's GameObject is deactivated or
// destroyed, or on StopAllCoroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.StandIn
{
    internal static class CoreScheduler
    {
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();

        struct PendingInvoke
        {
            public MonoBehaviour Owner;
            public string Method;
            public double Due;
        }

        static readonly List<PendingInvoke> s_Invokes = new List<PendingInvoke>();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.m_Destroyed || !owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine);
            s_Coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in s_Coroutines)
                if (ReferenceEquals(co.m_Owner, owner)) Finish(co);
        }

        static void Finish(Coroutine co)
        {
            co.m_Done = true;
            co.m_Stack.Clear();
            co.m_WaitCoroutine = null;
            co.m_WaitOperation = null;
        }

        // Runs the coroutine until it yields something to wait for, or ends.
        static void Advance(Coroutine co)
        {
            co.m_LastFrame = Time.frameCount;
            co.m_ResumeAt = double.NaN;
            co.m_WaitCoroutine = null;
            co.m_WaitOperation = null;
            while (!co.m_Done)
            {
                if (co.m_Stack.Count == 0)
                {
                    Finish(co);
                    ResumeWaiters(co);
                    return;
                }
                var top = co.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.m_Done) return;      // stopped from inside its own step
                if (!moved)
                {
                    co.m_Stack.Pop();       // a nested routine ended: its parent goes on at once
                    continue;
                }
                switch (top.Current)
                {
                    case null:
                        return;
                    case WaitForSeconds w:
                        co.m_ResumeAt = Time.s_Time + w.m_Seconds;
                        return;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        co.m_WaitCoroutine = other;
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        co.m_WaitOperation = op;
                        return;
                    case IEnumerator nested:
                        co.m_Stack.Push(nested);
                        continue;
                    default:
                        return;             // anything else waits one frame
                }
            }
        }

        // A coroutine that yielded this one goes on in the same frame, as soon as this one ends.
        static void ResumeWaiters(Coroutine finished)
        {
            foreach (var co in s_Coroutines.ToArray())
                if (!co.m_Done && ReferenceEquals(co.m_WaitCoroutine, finished)) Advance(co);
        }

        static bool Ready(Coroutine co)
        {
            if (!double.IsNaN(co.m_ResumeAt)) return Time.s_Time + 1e-7 >= co.m_ResumeAt;
            if (co.m_WaitCoroutine != null) return co.m_WaitCoroutine.m_Done;
            if (co.m_WaitOperation != null) return co.m_WaitOperation.isDone;
            return true;
        }

        internal static void RunCoroutines()
        {
            foreach (var co in s_Coroutines.ToArray())
            {
                if (co.m_Done) continue;
                var owner = co.m_Owner;
                if (owner.m_Destroyed || !owner.m_GameObject.activeInHierarchy)
                {
                    Finish(co);
                    continue;
                }
                // Started or resumed earlier in this frame: the next step is due next frame.
                if (co.m_LastFrame == Time.frameCount || !Ready(co)) continue;
                Advance(co);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        // ---- Invoke --------------------------------------------------------------------------------

        internal static void Invoke(MonoBehaviour owner, string method, float delay)
        {
            s_Invokes.Add(new PendingInvoke { Owner = owner, Method = method, Due = Time.s_Time + Math.Max(0f, delay) });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            s_Invokes.RemoveAll(p => ReferenceEquals(p.Owner, owner) && (method == null || p.Method == method));
        }

        internal static void RunInvokes()
        {
            if (s_Invokes.Count == 0) return;
            var due = new List<PendingInvoke>();
            for (int i = 0; i < s_Invokes.Count; i++)
            {
                if (s_Invokes[i].Due > Time.s_Time + 1e-7) continue;
                due.Add(s_Invokes[i]);
                s_Invokes.RemoveAt(i--);
            }
            // Earlier deadlines first; equal ones in the order they were asked for.
            foreach (var p in due.OrderBy(d => d.Due))
            {
                if (p.Owner.m_Destroyed) continue;
                var m = CoreMessages.Find(p.Owner.GetType(), p.Method);
                if (m == null)
                {
                    Debug.LogError($"Trying to Invoke method: {p.Owner.GetType().Name}.{p.Method} couldn't be called.");
                    continue;
                }
                CoreLoop.Call(p.Owner, m);
            }
        }

        internal static void Clear()
        {
            foreach (var co in s_Coroutines) Finish(co);
            s_Coroutines.Clear();
            s_Invokes.Clear();
        }
    }
}
