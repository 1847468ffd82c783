// Stand-in for the engine's UnityEngine.Events: UnityAction delegates and UnityEvent listener lists that really invoke.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> m_calls = new List<Delegate>();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { if (call != null) m_calls.Add(call); }
        /// <summary>
        /// Calls only listeners added in code, while Unity also invokes persistent listeners set in
        /// the Inspector.
        /// </summary>
        public void Invoke() { foreach (var d in m_calls.ToArray()) ((UnityAction)d)(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { if (call != null) m_calls.Add(call); }
        public void Invoke(T0 arg0) { foreach (var d in m_calls.ToArray()) ((UnityAction<T0>)d)(arg0); }
    }
}
