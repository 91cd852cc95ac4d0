/*
 * Tracks serial ports and what a background device scan learns about each of them. The scan
 * reports events on another thread to HandleScanEvent, which records each port's scan status,
 * device type, hardware info, handedness and name in tables keyed by address. Update runs on the
 * main thread: it polls SerialPort.GetPortNames, keeps the listed and known sets current, and
 * raises onDelist and onAccept for changes queued since the last frame. Query and GetPortNames
 * combine these tables for callers. Every table is read and written only while m_Mutex is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valvalix.HardwareAPI;
using Valvalix.HardwareAPI.Internal.Detection;
using Valvalix.HardwareAPI.Runtime;
using Valvalix.HardwareAPI.Transport;
using Valvalix.IO.Ports;
using UnityEngine;
using UnityEngine.Events;

namespace Valvalix.DeviceDashboard
{
    public class SerialPortProvider : MonoBehaviour
    {
        /// <summary>
        /// Runs the scan; it is created and started in Start, then stopped and disposed in
        /// OnDestroy.
        /// </summary>
        private AutoDetect m_AutoDetect;

        private object m_Mutex = new object();
        /// <summary>
        /// Ports whose scan is in progress. This set, m_Faulted, m_Accepted and m_Rejected hold
        /// scan status, and each Status event removes the port from all four before adding it to at
        /// most one.
        /// </summary>
        private HashSet<string> m_Active = new HashSet<string>();
        /// <summary>
        /// Every port name ever reported by SerialPort.GetPortNames; entries are never removed.
        /// </summary>
        private HashSet<string> m_Known = new HashSet<string>();
        /// <summary>
        /// Port names reported by the most recent poll in Update.
        /// </summary>
        private HashSet<string> m_Listed = new HashSet<string>();
        /// <summary>
        /// These dictionaries keep the last value received for each address and are not cleared
        /// when a port disappears. If the port is listed again, Query reports the old values until
        /// new events overwrite them.
        /// </summary>
        private Dictionary<string, DeviceType> m_Type = new Dictionary<string, DeviceType>();
        private Dictionary<string, DeviceInfo> m_Info = new Dictionary<string, DeviceInfo>();
        private Dictionary<string, string> m_Name = new Dictionary<string, string>();
        private Dictionary<string, Handedness> m_Handedness = new Dictionary<string, Handedness>();
        private HashSet<string> m_Faulted = new HashSet<string>();
        private HashSet<string> m_Accepted = new HashSet<string>();
        private HashSet<string> m_Rejected = new HashSet<string>();

        /// <summary>
        /// Scratch list reused by Update, because entries cannot be removed from m_Listed while it
        /// is being enumerated.
        /// </summary>
        private List<string> m_Removals = new List<string>();
        /// <summary>
        /// Both queues are filled under the lock and drained in Update, so onAccept and onDelist
        /// listeners run on the main thread.
        /// </summary>
        private Queue<string> m_AcceptedQueue = new Queue<string>();
        private Queue<string> m_DelistedQueue = new Queue<string>();

        [SerializeField]
        private UnityEvent<string> m_OnAccept = new UnityEvent<string>();

        [SerializeField]
        private UnityEvent<string> m_OnDelist = new UnityEvent<string>();

        /// <summary>
        /// Clears the caller's collection first, then copies a snapshot under the lock, which the
        /// caller can read without holding it.
        /// </summary>
        public void CopyKnown(ICollection<string> portNames)
        {
            portNames.Clear();

            lock (m_Mutex)
            {
                foreach (string portName in m_Known)
                {
                    portNames.Add(portName);
                }
            }
        }

        /// <summary>
        /// Checks in order. A port that is not listed is Unlisted. Otherwise an active scan gives
        /// Awaiting and a failure gives Excepted. Any other listed port is Accepted if its scan
        /// succeeded and Rejected in every other case, including a listed port with no status yet.
        /// </summary>
        public (SerialPortStatus, (DeviceType type, DeviceInfo info, Handedness? handedness, string name)?) Query(string portName)
        {
            lock (m_Mutex)
            {
                if (m_Listed.Contains(portName))
                {
                    if (m_Active.Contains(portName))
                    {
                        return (SerialPortStatus.Awaiting, null);
                    }
                    
                    if (m_Faulted.Contains(portName))
                    {
                        return (SerialPortStatus.Excepted, null);
                    }

                    var status = m_Accepted.Contains(portName)
                        ? SerialPortStatus.Accepted
                        : SerialPortStatus.Rejected;

                    // Details are returned only when both the type and the hardware info have
                    // arrived. The name may still be null, and handedness stays null if no
                    // enumeration event came.
                    if (m_Type.TryGetValue(portName, out var type) &&
                        m_Info.TryGetValue(portName, out var info))
                    {
                        m_Name.TryGetValue(portName, out var name);

                        Handedness? handedness = null;
                        if (m_Handedness.TryGetValue(portName, out var deviceHandedness))
                        {
                            handedness = deviceHandedness;
                        }

                        return (status, (type, info, handedness, name));
                    }

                    return (status, null);
                }

                return (SerialPortStatus.Unlisted, null);
            }
        }

        public UnityEvent<string> onAccept => m_OnAccept;

        public UnityEvent<string> onDelist => m_OnDelist;

        private void Start()
        {
            // Subscribing before Start puts the handler in place before any scan work begins.
            m_AutoDetect = new AutoDetect(default, AutoDetectFlags.DefaultValue | AutoDetectFlags.IncludeOpening);
            m_AutoDetect.events.all.Subscribe(HandleScanEvent);
            m_AutoDetect.Start();
        }

        // This is called on a different thread, so we need to make sure to hit our
        // collections using some form of mutex.
        private void HandleScanEvent(IEndpoint endpoint, ScanEvent scanEvent)
        {
            Debug.Log($"{endpoint}: {scanEvent.type} | {scanEvent.value}");

            lock (m_Mutex)
            {
                switch (scanEvent.type)
                {
                    case ScanEventType.Status:
                        // Clear collections of the current status table.
                        m_Active.Remove(endpoint.address);
                        m_Faulted.Remove(endpoint.address);
                        m_Accepted.Remove(endpoint.address);
                        m_Rejected.Remove(endpoint.address);

                        // A status not named below leaves the port in none of the four sets, so
                        // Query then reports it as Rejected while it is listed.
                        switch ((ScanTaskStatus) scanEvent.value)
                        {
                            case ScanTaskStatus.OperationInProgress: m_Active.Add(endpoint.address); break;
                            case ScanTaskStatus.OperationInProgress_HandshakeSent: m_Active.Add(endpoint.address); break;
                            case ScanTaskStatus.OperationInProgress_HandshakeReceived: m_Active.Add(endpoint.address); break;
                            case ScanTaskStatus.OperationInProgress_SendingSerialNumberRequest: m_Active.Add(endpoint.address); break;
                            case ScanTaskStatus.OperationInProgress_WaitingSerialNumberResponse: m_Active.Add(endpoint.address); break;
                            case ScanTaskStatus.OperationInProgress_SerialNumberReceived: m_Active.Add(endpoint.address); break;
                            case ScanTaskStatus.OperationInProgress_SendingHardwareInformationRequest: m_Active.Add(endpoint.address); break;
                            case ScanTaskStatus.OperationInProgress_WaitingHardwareInformationResponse: m_Active.Add(endpoint.address); break;
                            case ScanTaskStatus.OperationRejected_DeviceIncompatible: m_Rejected.Add(endpoint.address); break;
                            case ScanTaskStatus.OperationFailure: m_Faulted.Add(endpoint.address); break;
                            case ScanTaskStatus.OperationFailure_NoBoardInfo: m_Faulted.Add(endpoint.address); break;
                            case ScanTaskStatus.OperationFailure_NoHandshakeResponse: m_Faulted.Add(endpoint.address); break;
                            case ScanTaskStatus.OperationFailure_NoResponse: m_Faulted.Add(endpoint.address); break;
                            case ScanTaskStatus.OperationFailure_Unknown: m_Faulted.Add(endpoint.address); break;
                            // Success also queues the address, so Update raises onAccept for it on
                            // the main thread; a port that reports success twice is queued twice.
                            case ScanTaskStatus.OperationSuccess: m_Accepted.Add(endpoint.address); m_AcceptedQueue.Enqueue(endpoint.address); break;
                            case ScanTaskStatus.OperationSuccess_BoardInformationAvailable: m_Accepted.Add(endpoint.address); m_AcceptedQueue.Enqueue(endpoint.address); break;
                        }

                        break;

                    case ScanEventType.PacketReceived:
                        // Other header codes leave the recorded type unchanged; a later matching
                        // packet overwrites an earlier type.
                        switch ((HeaderCode) scanEvent.value)
                        {
                            case HeaderCode.DETECT_DEVICE_RESPONSE: m_Type[endpoint.address] = DeviceType.Controller; break;
                            case HeaderCode.CONTROL_INVALID_SENSOR_READ: m_Type[endpoint.address] = DeviceType.Tool; break;
                        }
                        break;

                    case ScanEventType.HardwareInformationReceived:
                        // Each cast assumes the event carries the matching value type; a mismatch
                        // throws InvalidCastException on the scan thread, and the lock is released
                        // as the exception leaves it.
                        m_Info[endpoint.address] = (DeviceInfo) scanEvent.value;
                        break;

                    case ScanEventType.DeviceEnumerated:
                        m_Handedness[endpoint.address] = (Handedness) scanEvent.value;
                        break;

                    case ScanEventType.DeviceNameAvailable:
                        m_Name[endpoint.address] = (string) scanEvent.value;
                        break;
                }
            }
        }

        /// <summary>
        /// Yields ports that are both accepted and currently listed. Because it is an iterator, it
        /// takes the lock when enumeration starts and holds it until enumeration ends or the
        /// enumerator is disposed.
        /// </summary>
        public IEnumerable<string> GetPortNames()
        {
            lock (m_Mutex)
            {
                foreach (string portName in m_Accepted)
                {
                    if (m_Listed.Contains(portName))
                    {
                        yield return portName;
                    }
                }
            }
        }

        private void Update()
        {
            // Read before taking the lock, since the port query touches no shared table.
            string[] incoming = SerialPort.GetPortNames();
            
            lock (m_Mutex)
            {
                // Collect only those ports that are no longer being reported.
                foreach (string portName in m_Listed)
                {
                    // Example: with COM3 and COM4 listed and incoming COM4 and COM5, COM3 is
                    // removed and queued for onDelist, and COM5 is added to both m_Listed and
                    // m_Known.
                    if (Array.IndexOf(incoming, portName) == -1)
                    {
                        m_Removals.Add(portName);
                        m_DelistedQueue.Enqueue(portName);
                    }
                }
                
                // Remove ports if they are no longer being reported.
                foreach (string removal in m_Removals)
                {
                    m_Listed.Remove(removal);
                }

                // Clear out the queue for reuse.
                m_Removals.Clear();

                // Add or update ports to the known and listed tables.
                foreach (string portName in incoming)
                {
                    m_Known.Add(portName);
                    m_Listed.Add(portName);
                }

                // Delist events are raised before accept events within one frame, and both are
                // raised while the lock is held.
                while (m_DelistedQueue.Count > 0)
                {
                    string portName = m_DelistedQueue.Dequeue();
                    m_OnDelist.Invoke(portName);
                }

                while (m_AcceptedQueue.Count > 0)
                {
                    string portName = m_AcceptedQueue.Dequeue();
                    m_OnAccept.Invoke(portName);
                }
            }
        }

        private void OnDestroy()
        {
            // Dispose runs in the callback given to Stop, so disposal follows the stop.
            m_AutoDetect.Stop(() =>
            {
                m_AutoDetect.Dispose();
            });
        }
    }
}
