// Stand-in for a wireless tool device on a serial line: answers the wakeup and streams status; not its firmware.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Threading;

namespace WirelessToolDevice
{
    /// <summary>
    /// Codes and layouts follow the protocol's generators (DEVICE_WAKEUP 0x0A, TOOL_INFO 0xD0,
    /// TOOL_STATUS 0xDA, TOOL_STATE 0xDB).
    /// </summary>
    public sealed class Device : IDisposable
    {
        private readonly Pty m_Pty = new Pty();
        private readonly object m_WriteMutex = new object();
        private readonly ushort m_DeviceId;
        private readonly byte[] m_Status = new byte[22];

        public Device(ushort deviceId, byte hallEffectSensorLevel, float x, float y, float z, float w)
        {
            m_DeviceId = deviceId;
            m_Status[0] = 0xDA;
            BinaryPrimitives.WriteUInt16LittleEndian(m_Status.AsSpan(1), deviceId);
            m_Status[4] = hallEffectSensorLevel;
            BinaryPrimitives.WriteSingleLittleEndian(m_Status.AsSpan(5), x);
            BinaryPrimitives.WriteSingleLittleEndian(m_Status.AsSpan(9), y);
            BinaryPrimitives.WriteSingleLittleEndian(m_Status.AsSpan(13), z);
            BinaryPrimitives.WriteSingleLittleEndian(m_Status.AsSpan(17), w);
        }

        public string path => m_Pty.path;

        /// <summary>
        /// Sends TOOL_STATUS about 100 times a second and answers what arrives, until cancelled.
        /// </summary>
        public void Run(CancellationToken token)
        {
            var sender = new Thread(() =>
            {
                while (!token.WaitHandle.WaitOne(10))
                {
                    Send(m_Status);
                }
            });
            sender.Start();

            var pending = new List<byte>();
            var buffer = new byte[256];
            while (!token.IsCancellationRequested)
            {
                int count = m_Pty.Read(buffer);
                if (count == 0)
                {
                    token.WaitHandle.WaitOne(5);
                    continue;
                }
                pending.AddRange(new ArraySegment<byte>(buffer, 0, count));
                while (pending.Count > 0 && Handle(pending))
                {
                }
            }
            sender.Join();
        }

        /// <summary>
        /// Consumes one message from the front of pending; false when it is not complete yet.
        /// </summary>
        private bool Handle(List<byte> pending)
        {
            switch (pending[0])
            {
                case 0x0A:
                    // TOOL_INFO: HANDLE_DATA_REMAINING, DEVICE_ID, model, hardware and firmware version.
                    Send(new byte[] { 0xD0, 0, (byte) m_DeviceId, (byte) (m_DeviceId >> 8), 1, 1, 1 });
                    pending.RemoveAt(0);
                    return true;
                case 0xDB:
                    if (pending.Count < 4 || pending.Count < 4 + pending[3])
                    {
                        return false;
                    }
                    var userData = pending.GetRange(4, pending[3]).ToArray();
                    Console.WriteLine($"TOOL_STATE device {pending[1] | pending[2] << 8} user data [{Convert.ToHexString(userData)}]");
                    pending.RemoveRange(0, 4 + userData.Length);
                    return true;
                default:
                    pending.RemoveAt(0);
                    return true;
            }
        }

        private void Send(byte[] message)
        {
            lock (m_WriteMutex)
            {
                m_Pty.Write(message);
            }
        }

        public void Dispose()
        {
            m_Pty.Dispose();
        }
    }
}
