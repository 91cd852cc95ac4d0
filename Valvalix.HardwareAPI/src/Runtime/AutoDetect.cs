/*
 * Once Start is called, Poll runs on a pool thread. Every 250 ms it compares the port list with
 * the names it saw last time and starts a Scan task for each new name. Scan opens the port and
 * writes one DETECT_DEVICE byte. It then reads the reply header within a one-second deadline and
 * reports each step as a Status, PacketReceived or HardwareInformationReceived event through
 * events.all. Cancellation from Stop, Dispose or the caller's token ends polling but not scans
 * already running; Poll waits for those before Stop's callback fires.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Valvalix.HardwareAPI.Internal;
using Valvalix.HardwareAPI.Internal.Detection;
using Valvalix.HardwareAPI.Transport;
using Valvalix.IO.Ports;

namespace Valvalix.HardwareAPI.Runtime
{
    [Flags]
    public enum AutoDetectFlags
    {
        DefaultValue = 0,
        /// <summary>
        /// Also report Status OperationInProgress before a port is opened.
        /// </summary>
        IncludeOpening = 1,
    }

    /// <summary>
    /// Scans each port once when it appears in SerialPort.GetPortNames() (again after it goes and
    /// comes back): wakeup, reply, and for a tool its TOOL_INFO. Each port is scanned on its own
    /// pool thread, which raises that port's events; layouts follow the protocol's generators.
    /// </summary>
    public class AutoDetect : Disposable
    {
        /// <summary>
        /// Handlers run on the thread of the scan that raises the event, so scans of several ports
        /// can call them at the same time.
        /// </summary>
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

        private class Endpoint : IEndpoint
        {
            public Endpoint(string address)
            {
                this.address = address;
            }

            public string address { get; }

            public override string ToString() => address;
        }

        /// <summary>
        /// Milliseconds between port-list checks.
        /// </summary>
        private const int k_PollInterval = 250;
        /// <summary>
        /// Milliseconds allowed for the wakeup write and, separately, for the reply wait and for
        /// the TOOL_INFO read.
        /// </summary>
        private const int k_ReplyTimeout = 1000;
        /// <summary>
        /// TOOL_INFO's payload length.
        /// </summary>
        private const int k_ToolInfoLength = 6;

        /// <summary>
        /// Linked to the caller's token, so cancelling either one ends polling.
        /// </summary>
        private readonly CancellationTokenSource m_Cancel;
        private readonly AutoDetectFlags m_Flags;
        private Task m_Loop;

        public AutoDetect(CancellationToken token, AutoDetectFlags flags)
        {
            m_Cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
            m_Flags = flags;
        }

        public Events events { get; } = new Events();

        public void Start()
        {
            m_Loop = Task.Run(Poll);
        }

        /// <summary>
        /// Ends scanning, then calls onStopped on a pool thread once every running scan is over.
        /// </summary>
        public void Stop(Action onStopped)
        {
            m_Cancel.Cancel();
            (m_Loop ?? Task.CompletedTask).ContinueWith(_ => onStopped());
        }

        protected override void OnDispose()
        {
            // Only cancels; unlike Stop, it neither waits for scans nor reports their end.
            m_Cancel.Cancel();
        }

        private async Task Poll()
        {
            var token = m_Cancel.Token;
            // Holds the names from the previous check. With lists {A, B}, then {A}, then {A, B}, A
            // is scanned once and B twice, because IntersectWith drops B on the second check.
            var listed = new HashSet<string>();
            var scans = new List<Task>();
            while (!token.IsCancellationRequested)
            {
                var names = SerialPort.GetPortNames();
                listed.IntersectWith(names);
                foreach (var name in names)
                {
                    if (listed.Add(name))
                    {
                        scans.Add(Task.Run(() => Scan(new Endpoint(name))));
                    }
                }
                // Finished scans are dropped each round, so the final WhenAll sees only scans
                // still running.
                scans.RemoveAll(scan => scan.IsCompleted);
                // Awaiting a cancelled Task.Delay directly would throw. WhenAny returns it without
                // throwing, so cancellation just wakes the loop early.
                await Task.WhenAny(Task.Delay(k_PollInterval, token));
            }
            // Scans never read the token, so this waits for each one to end on its own deadlines.
            await Task.WhenAll(scans);
        }

        private void Scan(IEndpoint endpoint)
        {
            void Report(ScanEventType type, object value) => events.all.Raise(endpoint, new ScanEvent(type, value));
            void Status(ScanTaskStatus status) => Report(ScanEventType.Status, status);

            try
            {
                if ((m_Flags & AutoDetectFlags.IncludeOpening) != 0)
                {
                    Status(ScanTaskStatus.OperationInProgress);
                }
                // Disposed on every exit, returns and exceptions alike, which closes the port.
                using var port = new SerialPort(endpoint.address) { WriteTimeout = k_ReplyTimeout };
                port.Open();
                // Drops bytes already buffered, so only bytes arriving after the wakeup can be
                // taken as the reply.
                port.DiscardInBuffer();
                port.Write(new[] { (byte) HeaderCode.DETECT_DEVICE }, 0, 1);
                Status(ScanTaskStatus.OperationInProgress_HandshakeSent);

                // A length byte is at most 255, so this buffer holds any status body that
                // ReadReply skips.
                var buffer = new byte[256];
                // One deadline covers the whole wait, skipped status messages included.
                if (!ReadReply(port, buffer, DateTime.UtcNow.AddMilliseconds(k_ReplyTimeout)))
                {
                    Status(ScanTaskStatus.OperationFailure_NoHandshakeResponse);
                    return;
                }

                var header = (HeaderCode) buffer[0];
                Report(ScanEventType.PacketReceived, header);
                Status(ScanTaskStatus.OperationInProgress_HandshakeReceived);
                switch (header)
                {
                    case HeaderCode.CONTROL_INVALID_SENSOR_READ:
                        // TOOL_INFO: HANDLE_DATA_REMAINING, DEVICE_ID, model, hardware and firmware version.
                        if (!Read(port, buffer, k_ToolInfoLength, DateTime.UtcNow.AddMilliseconds(k_ReplyTimeout)))
                        {
                            Status(ScanTaskStatus.OperationFailure_NoBoardInfo);
                            return;
                        }
                        // The six bytes overwrite the header. DEVICE_ID is bytes 1 and 2, low byte
                        // first, so 0x34 then 0x12 give 0x1234, which is 4660.
                        Report(ScanEventType.HardwareInformationReceived, new DeviceInfo(BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(1))));
                        Status(ScanTaskStatus.OperationSuccess_BoardInformationAvailable);
                        break;
                    case HeaderCode.DETECT_DEVICE_RESPONSE:
                        Status(ScanTaskStatus.OperationSuccess);
                        break;
                    // Any other first byte is reported as an incompatible device.
                    default:
                        Status(ScanTaskStatus.OperationRejected_DeviceIncompatible);
                        break;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is TimeoutException)
            {
                // Port faults report plain failure, such as a missing or busy port on Open or a
                // write that times out; any other exception reports OperationFailure_Unknown.
                Status(ScanTaskStatus.OperationFailure);
            }
            catch (Exception)
            {
                Status(ScanTaskStatus.OperationFailure_Unknown);
            }
        }

        /// <summary>
        /// Reads the reply's header into buffer[0]; false when none arrives by the deadline. A tool
        /// streams TOOL_STATUS all along, so whole status messages before the reply are skipped.
        /// </summary>
        private static bool ReadReply(SerialPort port, byte[] buffer, DateTime deadline)
        {
            while (Read(port, buffer, 1, deadline))
            {
                // Any byte other than HANDLE_STATUS is taken as the reply header.
                if (buffer[0] != (byte) HeaderCode.HANDLE_STATUS)
                {
                    return true;
                }
                // A status message is skipped whole: its fixed fields plus a length byte, then as
                // many bytes as that length byte states, all read into the start of buffer.
                if (!Read(port, buffer, AsyncHandleMessageBus.k_StatusFieldsLength + 1, deadline) ||
                    !Read(port, buffer, buffer[AsyncHandleMessageBus.k_StatusFieldsLength], deadline))
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads count bytes into the start of buffer; false when they do not all arrive by the deadline.
        /// </summary>
        private static bool Read(SerialPort port, byte[] buffer, int count, DateTime deadline)
        {
            for (int offset = 0; offset < count;)
            {
                // The time left is recomputed on each pass and set as ReadTimeout, so a blocked
                // Read never outlasts the deadline. Less than one millisecond truncates to 0 and
                // ends the read as failed.
                var remaining = (int) (deadline - DateTime.UtcNow).TotalMilliseconds;
                if (remaining <= 0)
                {
                    return false;
                }
                port.ReadTimeout = remaining;
                try
                {
                    // Read may return fewer bytes than asked, so the loop continues. A count of 0
                    // returns true without reading.
                    offset += port.Read(buffer, offset, count - offset);
                }
                catch (TimeoutException)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
