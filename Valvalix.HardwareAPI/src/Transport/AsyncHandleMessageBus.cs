using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Valvalix.HardwareAPI.Transport
{
    /// <summary>
    /// Reads TOOL_STATUS messages from the stream on a background task and raises
    /// onReceiveHandleStatusPayload there. The reading ends on Dispose, at the end of the stream, when the port closes or
    /// on an IO failure. Layouts follow the protocol's ToolMessageTypeGenerator.
    /// </summary>
    public class AsyncHandleMessageBus : IDisposable
    {
        /// <summary>
        /// TOOL_STATUS bytes between the header and USER_DATA_LENGTH.
        /// </summary>
        internal const int k_StatusFieldsLength = 20;

        private readonly Stream m_Stream;
        private readonly CancellationTokenSource m_Cancel = new CancellationTokenSource();
        private readonly Task m_Reader;
        private readonly byte[] m_Buffer = new byte[512];
        private int m_Offset;
        private int m_Count;

        public event Action<HandleStatusPayload> onReceiveHandleStatusPayload;

        public AsyncHandleMessageBus(Stream stream, int readTimeout, int writeTimeout)
        {
            m_Stream = stream;
            if (stream.CanTimeout)
            {
                stream.ReadTimeout = readTimeout;
                stream.WriteTimeout = writeTimeout;
            }
            m_Reader = Task.Run(Read);
        }

        private void Read()
        {
            var fields = new byte[k_StatusFieldsLength];
            try
            {
                while (true)
                {
                    // Bytes that do not start a TOOL_STATUS cannot be read as a message: skip them.
                    if (ReadByte() != (byte) HeaderCode.HANDLE_STATUS)
                    {
                        continue;
                    }
                    ReadBytes(fields);
                    var userData = new byte[ReadByte()];
                    ReadBytes(userData);
                    // ERROR_FLAG (fields[2]) is not carried on.
                    onReceiveHandleStatusPayload?.Invoke(new HandleStatusPayload
                    {
                        deviceId = BinaryPrimitives.ReadUInt16LittleEndian(fields),
                        hallEffectSensorLevel = fields[3],
                        orientationX = BinaryPrimitives.ReadSingleLittleEndian(fields.AsSpan(4)),
                        orientationY = BinaryPrimitives.ReadSingleLittleEndian(fields.AsSpan(8)),
                        orientationZ = BinaryPrimitives.ReadSingleLittleEndian(fields.AsSpan(12)),
                        orientationW = BinaryPrimitives.ReadSingleLittleEndian(fields.AsSpan(16)),
                        userData = userData,
                    });
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is OperationCanceledException)
            {
            }
        }

        private byte ReadByte()
        {
            while (m_Offset == m_Count)
            {
                m_Cancel.Token.ThrowIfCancellationRequested();
                try
                {
                    m_Count = m_Stream.Read(m_Buffer, 0, m_Buffer.Length);
                    m_Offset = 0;
                }
                catch (TimeoutException)
                {
                    // No data yet.
                    continue;
                }
                if (m_Count == 0)
                {
                    throw new EndOfStreamException();
                }
            }
            return m_Buffer[m_Offset++];
        }

        private void ReadBytes(byte[] target)
        {
            for (int i = 0; i < target.Length; i++)
            {
                target[i] = ReadByte();
            }
        }

        /// <summary>
        /// Writes one TOOL_STATE; a write timeout is thrown as an IOException.
        /// </summary>
        public void SendHandleState(HandleStatePayload payload)
        {
            var userData = payload.userData ?? Array.Empty<byte>();
            var message = new byte[4 + userData.Length];
            message[0] = (byte) HeaderCode.HANDLE_STATE;
            BinaryPrimitives.WriteUInt16LittleEndian(message.AsSpan(1), payload.deviceId);
            message[3] = (byte) userData.Length;
            userData.CopyTo(message, 4);
            try
            {
                m_Stream.Write(message, 0, message.Length);
            }
            catch (TimeoutException e)
            {
                throw new IOException("TOOL_STATE write timed out.", e);
            }
        }

        /// <summary>
        /// Stops the reader and waits for it up to a second (it stops within the read timeout).
        /// </summary>
        public void Dispose()
        {
            m_Cancel.Cancel();
            m_Reader.Wait(1000);
        }
    }
}
