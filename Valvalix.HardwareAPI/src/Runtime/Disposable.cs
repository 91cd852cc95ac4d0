using System;

namespace Valvalix.HardwareAPI.Internal
{
    /// <summary>
    /// Runs OnDispose once, on the first call to Dispose.
    /// </summary>
    public abstract class Disposable : IDisposable
    {
        private bool m_Disposed;

        public void Dispose()
        {
            if (!m_Disposed)
            {
                m_Disposed = true;
                OnDispose();
            }
        }

        protected abstract void OnDispose();
    }
}
