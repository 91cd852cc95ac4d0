using System;
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
    public class AsyncHandleMessageBus : IDisposable
    {
        public event Action<HandleStatusPayload> onReceiveHandleStatusPayload;

        public AsyncHandleMessageBus(Stream stream, int readTimeout, int writeTimeout)
        {
        }

        public void SendHandleState(HandleStatePayload payload)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
        }
    }
}
