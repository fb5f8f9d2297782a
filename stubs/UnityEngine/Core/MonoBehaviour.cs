// Stand-in for the Unity engine: MonoBehaviour, the base of the game's scripts. The engine finds
// their messages (Awake, OnEnable, Start, Update...) by name; see CoreMessages and CoreLoop.
// Coroutines and Invoke are kept by CoreScheduler.
using System.Collections;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        // Life-cycle state kept by the frame loop.
        internal bool m_Awoken;
        internal bool m_Live;          // OnEnable has run and OnDisable has not run since
        internal bool m_Started;
        internal bool m_StartQueued;
        internal long m_Seq;           // registration order, the tie-break of the update order

        public Coroutine StartCoroutine(IEnumerator routine) => CoreScheduler.StartCoroutine(this, routine);

        public void StopAllCoroutines() => CoreScheduler.StopAll(this);

        public void Invoke(string methodName, float time) => CoreScheduler.Invoke(this, methodName, time);

        public void CancelInvoke() => CoreScheduler.CancelInvoke(this, null);

        public void CancelInvoke(string methodName) => CoreScheduler.CancelInvoke(this, methodName);
    }
}
