using System;
using System.Threading;
using Valvalix.HardwareAPI.Internal;
using Valvalix.HardwareAPI.Internal.Detection;

namespace Valvalix.HardwareAPI.Runtime
{
    [Flags]
    public enum AutoDetectFlags
    {
        DefaultValue = 0,
        IncludeOpening = 1,
    }

    public class AutoDetect : Disposable
    {
        public class Channel
        {
            private event Action<IEndpoint, ScanEvent> m_Handlers;

            public void Subscribe(Action<IEndpoint, ScanEvent> handler)
            {
                m_Handlers += handler;
            }

            internal void Raise(IEndpoint endpoint, ScanEvent scanEvent)
            {
                m_Handlers?.Invoke(endpoint, scanEvent);
            }
        }

        public class Events
        {
            public Channel all { get; } = new Channel();
        }

        public AutoDetect(CancellationToken token, AutoDetectFlags flags)
        {
        }

        public Events events { get; } = new Events();

        public void Start()
        {
        }

        public void Stop(Action onStopped)
        {
            onStopped();
        }

        protected override void OnDispose()
        {
        }
    }
}
