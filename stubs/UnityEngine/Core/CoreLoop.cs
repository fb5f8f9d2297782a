// Stand-in for the Unity engine: the frame loop and the script life cycle (Awake, OnEnable,
// Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable). Exceptions thrown by scripts are
// logged and the loop goes on, as the engine does.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class CoreLoop
    {
        internal static object Call(MonoBehaviour mb, MethodInfo m, object[] args = null)
        {
            try
            {
                return m.Invoke(mb, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        /// <summary>
        /// Brings a script's state in line with its enabled flag and its GameObject's activation:
        /// Awake the first time the object is active, OnEnable/OnDisable on every change.
        /// </summary>
        internal static void Sync(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || ReferenceEquals(mb.m_GameObject, null)) return;
            var go = mb.m_GameObject;
            var msgs = CoreMessages.For(mb.GetType());
            bool active = go.activeInHierarchy;
            if (active && !mb.m_Awoken)
            {
                mb.m_Awoken = true;
                if (msgs.Awake != null) Call(mb, msgs.Awake);
                if (mb.m_Destroyed) return;
                active = go.activeInHierarchy;
            }
            bool want = active && mb.m_Enabled;
            if (want && !mb.m_Live)
            {
                mb.m_Live = true;
                if (!mb.m_Started && !mb.m_StartQueued)
                {
                    mb.m_StartQueued = true;
                    CoreWorld.s_PendingStart.Add(mb);
                }
                if (msgs.OnEnable != null) Call(mb, msgs.OnEnable);
            }
            else if (!want && mb.m_Live)
            {
                mb.m_Live = false;
                if (msgs.OnDisable != null) Call(mb, msgs.OnDisable);
            }
        }

        /// <summary>After go's activation in the hierarchy changed: update every script below it.</summary>
        internal static void PropagateActivation(GameObject go)
        {
            if (go.m_Destroyed) return;
            bool active = go.activeInHierarchy;
            foreach (var c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb)
                {
                    Sync(mb);
                    // Deactivating the object stops its coroutines; disabling the script alone doesn't.
                    if (!active) CoreScheduler.StopAll(mb);
                }
            foreach (var child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) PropagateActivation(child.m_GameObject);
        }

        static void RunStarts()
        {
            if (CoreWorld.s_PendingStart.Count == 0) return;
            var list = CoreWorld.s_PendingStart.OrderBy(b => CoreMessages.For(b.GetType()).Order).ToArray();
            CoreWorld.s_PendingStart.Clear();
            foreach (var mb in list)
            {
                mb.m_StartQueued = false;
                // A script disabled before its Start is queued again by its next OnEnable.
                if (mb.m_Destroyed || mb.m_Started || !mb.m_Live) continue;
                mb.m_Started = true;
                var m = CoreMessages.For(mb.GetType()).Start;
                if (m == null) continue;
                if (Call(mb, m) is IEnumerator routine && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy)
                    CoreScheduler.StartCoroutine(mb, routine);
            }
        }

        static void RunPhase(Func<CoreMessages, MethodInfo> pick)
        {
            foreach (var mb in CoreWorld.s_Behaviours.ToArray())
            {
                if (mb.m_Destroyed || !mb.m_Started || !mb.m_Live) continue;
                var m = pick(CoreMessages.For(mb.GetType()));
                if (m == null) continue;
                // What GUI draws is kept under the object whose script draws it.
                GUI.s_Owner = mb.m_GameObject;
                Call(mb, m);
            }
        }

        static readonly Func<CoreMessages, MethodInfo> s_FixedUpdate = m => m.FixedUpdate;
        static readonly Func<CoreMessages, MethodInfo> s_Update = m => m.Update;
        static readonly Func<CoreMessages, MethodInfo> s_LateUpdate = m => m.LateUpdate;
        static readonly Func<CoreMessages, MethodInfo> s_OnGUI = m => m.OnGUI;

        // The other parts' hooks call game code too (collision messages, willRenderCanvases); a
        // throw there is logged like any script's, and the frame goes on.
        static void Guard(Action hook)
        {
            try
            {
                hook();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>One frame, in the order of the stand-in's contract.</summary>
        internal static void RunFrame(float frameTime)
        {
            MainThreadContext.Install();
            Time.BeginFrame(frameTime);
            Guard(UnityEngine.InputSystem.InputSystem.InternalBeginFrame);

            // Start comes before a script's first FixedUpdate as well as before its first Update.
            RunStarts();
            while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-7)
            {
                float fdt = Time.fixedDeltaTime;
                Time.s_FixedTime += fdt;
                Time.s_InFixedStep = true;
                try
                {
                    RunStarts();
                    RunPhase(s_FixedUpdate);
                    Guard(() => Physics.InternalStep(fdt));
                }
                finally
                {
                    Time.s_InFixedStep = false;
                }
            }

            RunStarts();
            RunPhase(s_Update);
            MainThreadContext.RunPosted();
            CoreScheduler.RunInvokes();
            CoreScheduler.RunCoroutines();
            RunPhase(s_LateUpdate);
            Guard(Canvas.InternalWillRender);
            // The immediate-mode GUI comes after the frame is rendered, once (its repaint).
            GUI.StandInBeginPass();
            RunPhase(s_OnGUI);
            GUI.s_Owner = null;
            CoreWorld.ProcessDestroys();
        }

        /// <summary>OnApplicationQuit on every live script, in update order.</summary>
        internal static void Quit()
        {
            foreach (var mb in CoreWorld.s_Behaviours.ToArray())
            {
                if (mb.m_Destroyed) continue;
                var m = CoreMessages.For(mb.GetType()).OnApplicationQuit;
                if (m != null) Call(mb, m);
            }
        }
    }
}
