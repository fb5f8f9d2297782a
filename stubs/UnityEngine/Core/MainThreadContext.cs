// Stand-in for the Unity engine: the main thread's SynchronizationContext. As in the engine, an
// await begun on the main thread resumes on it: the continuation is queued and runs in the next
// frame, after Update, so game code after an await (the online login) runs with the rest of the
// frame and not on a worker thread.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine.StandIn
{
    internal sealed class MainThreadContext : SynchronizationContext
    {
        static readonly MainThreadContext s_Context = new MainThreadContext();
        static readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> s_Posted =
            new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) => s_Posted.Enqueue((d, state));

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Makes it the context of the thread that runs the frames (and the console's commands).</summary>
        internal static void Install()
        {
            if (Current != s_Context) SetSynchronizationContext(s_Context);
        }

        /// <summary>Runs what was posted before this call; what those post runs next frame.</summary>
        internal static void RunPosted()
        {
            for (int n = s_Posted.Count; n > 0 && s_Posted.TryDequeue(out var p); n--)
            {
                try
                {
                    p.callback(p.state);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void Clear()
        {
            while (s_Posted.TryDequeue(out _)) { }
        }
    }
}
