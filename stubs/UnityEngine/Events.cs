// Stand-in for the Unity engine: plain code that lets the project's scripts run; not Unity.
using System;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>
    /// Listeners are added at run time, so Object.Instantiate does not copy them.
    /// </summary>
    [Serializable]
    public class UnityEvent
    {
        private UnityAction m_Calls;

        public void AddListener(UnityAction call) => m_Calls += call;

        public void RemoveListener(UnityAction call) => m_Calls -= call;

        public void Invoke() => m_Calls?.Invoke();
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        private Action<T0> m_Calls;

        public void AddListener(Action<T0> call) => m_Calls += call;

        public void RemoveListener(Action<T0> call) => m_Calls -= call;

        public void Invoke(T0 arg0) => m_Calls?.Invoke(arg0);
    }
}
