/*
 * Talks to one wireless tool over a serial port on a background loop and shows the tool's
 * orientation on this object's transform. Bind stores the port and device id, loads any saved
 * orientation calibration and starts HandleThread. HandleThread reconnects after I/O errors, and
 * while connected it records each status message for this device under m_StatusMutex and sends
 * queued handle-state messages. Update reads that shared state on the main thread, formats how
 * long ago the last status arrived, applies the calibration, and sets the rotation and graphics
 * visibility. A coroutine turns the count of status messages into actualFrequency once per second.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Valvalix.HardwareAPI.Transport;
using Valvalix.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using Debug = UnityEngine.Debug;
using IO = Valvalix.IO;

namespace Valvalix.DeviceDashboard
{
    public class WirelessTool : AsyncBehaviour, Valvalix.HardwareAPI.Unity.IFrameRateProvider
    {
        /// <summary>
        /// Guards m_DidBind, so Bind runs only once and Update does not read state while Bind is
        /// setting it.
        /// </summary>
        private object m_BindMutex = new object();

        private object m_IOExceptionMutex = new object();
        public GraphicsToggle graphics;
        public HapticThreadDataProvider dataProvider;

        private bool m_DidBind;

        private string m_PortName;

        private ushort m_DeviceID;
        
        [SerializeField, HideInInspector]
        private int[] m_Swizzle = new int[] { 0, 1, 2, 3 };

        [SerializeField, HideInInspector]
        private bool[] m_Invert = new bool[4] { false, false, false, false };

        [SerializeField, HideInInspector]
        private Vector3 m_Frame = new Vector3(0.0f, 0.0f, 0.0f);

        private System.IO.IOException m_IOException;

        /// <summary>
        /// Filled from any thread by SetUserData and drained only by the background loop, which
        /// sends each item.
        /// </summary>
        private ConcurrentQueue<(HeaderCode, object)> m_SendQueue =
            new ConcurrentQueue<(HeaderCode, object)>();

        private object m_StatusMutex = new object();

        /// <summary>
        /// Stays null until the first status message for this device arrives, and Update skips all
        /// its work until then.
        /// </summary>
        private System.DateTime? m_StatusTimestamp;

        private byte[] m_UserData;

        private byte m_HallEffectSensorLevel;

        private Quaternion m_Quaternion = Quaternion.identity;

        [SerializeField, HideInInspector]
        private Quaternion m_OrientationOffset = Quaternion.identity;

        private bool m_CalibrateOrientation;

        private int m_ReceiveCount;

        [SerializeField]
        [Delayed]
        [Range(30, 10000)]
        [Tooltip("Status message receipt frequency.")]
        private int m_FrameCounter = 0;

        private object m_FrameCounterMutex = new object();

        [SerializeField, HideInInspector]
        private int m_ReceiveCountMainThread;
        [SerializeField, HideInInspector]
        private string m_StatusTimestampMainThread;

        public System.IO.IOException exception
        {
            get
            {
                lock (m_IOExceptionMutex)
                {
                    return m_IOException;
                }
            }
        }

        /// <summary>
        /// Reads the latest status message's user data. m_UserData is null before the first status
        /// message, and at that point userDataLength reports 0.
        /// </summary>
        public byte this[int index]
        {
            get
            {
                lock (m_StatusMutex)
                {
                    return m_UserData[index];
                }
            }
        }

        public int userDataLength
        {
            get
            {
                lock (m_StatusMutex)
                {
                    return m_UserData?.Length ?? 0;
                }
            }
        }

        public bool isAttached
        {
            get
            {
                lock (m_StatusMutex)
                {
                    // True only when the latest reported sensor level is exactly 1.
                    return m_HallEffectSensorLevel == 1;
                }
            }
        }

        public Quaternion quaternion
        {
            get
            {
                lock (m_StatusMutex)
                {
                    return m_Quaternion;
                }
            }
        }

        private static readonly Vector3 s_Frame = new Vector3(0.0f, 0.0f, 0.0f);

        public int targetFrequency => 60;

        public int actualFrequency { get; private set; }

        private void Start()
        {
            StartCoroutine(MonitorFramesPerSecond());
            graphics.Hide();
        }

        /// <summary>
        /// Every real-time second, unaffected by Time.timeScale, the count of status messages for
        /// this device becomes actualFrequency and the counter restarts; for example, 58 messages
        /// in a second give 58.
        /// </summary>
        private IEnumerator MonitorFramesPerSecond()
        {
            while (true)
            {
                yield return new WaitForSecondsRealtime(1.0f);
                lock (m_FrameCounterMutex)
                {
                    actualFrequency = m_FrameCounter;
                    m_FrameCounter = 0;
                }
            }
        }

        public void SetUserData(byte[] userData)
        {
            // The payload takes the device id held at call time and is sent on the background
            // loop's next pass.
            var payload = new HandleStatePayload { deviceId = m_DeviceID, userData = userData };
            m_SendQueue.Enqueue((HeaderCode.HANDLE_STATE, payload));
        }

        private void HandleThread(CancellationToken token)
        {
            while (true)
            {
                try
                {
                    // Each pass opens a fresh port, and disposing it at the end of the using block
                    // closes it before any reconnect.
                    using (var sp = new IO.Ports.SerialPort(m_PortName))
                    {
                        sp.Open();
                        sp.DiscardInBuffer();
                        sp.DiscardOutBuffer();
                        Debug.Log(
                            "SerialPort open and buffers discarded.",
                            this
                        );
                        using (var bus =
                               new AsyncHandleMessageBus(sp.BaseStream, 100, 100))
                        {
                            Debug.Log("Connection initialized.", this);
                            var swMutex = new object();
                            var sw = new Stopwatch();

                            void HandleStatus(HandleStatusPayload m)
                            {
                                lock (swMutex)
                                {
                                    // Any status message restarts the stopwatch, even one for
                                    // another device, so the timeout tracks the link as a whole.
                                    // Only messages for this device update the counters,
                                    // orientation and user data.
                                    sw.Restart();
                                }

                                if (m.deviceId == m_DeviceID)
                                {
                                    lock (m_FrameCounterMutex)
                                    {
                                        m_FrameCounter += 1;
                                    }

                                    lock (m_StatusMutex)
                                    {
                                        m_ReceiveCount += 1;
                                        m_StatusTimestamp = System.DateTime.Now;
                                        m_UserData = m.userData;
                                        m_HallEffectSensorLevel = m.hallEffectSensorLevel;
                                        m_Quaternion = new Quaternion(
                                            m.orientationX,
                                            m.orientationY,
                                            m.orientationZ,
                                            m.orientationW
                                        );
                                    }
                                }
                            }

                            bus.onReceiveHandleStatusPayload += HandleStatus;
                            try
                            {
                                // A Stopwatch created with new stays stopped at zero until its
                                // first Restart, so the 1000 ms timeout only applies once status
                                // messages have started to arrive.
                                while (true)
                                {
                                    lock (swMutex)
                                    {
                                        if (sw.Elapsed.TotalMilliseconds > 1000)
                                        {
                                            throw new System.IO.IOException("Status timeout exceeded.");
                                        }
                                    }

                                    while (m_SendQueue.TryDequeue(out var item))
                                    {
                                        (var code, var payload) = item;
                                        switch (code)
                                        {
                                            case HeaderCode.HANDLE_STATE:
                                                bus.SendHandleState((HandleStatePayload)payload);
                                                break;
                                            default:
                                                // An unknown code takes the non-I/O path: the outer
                                                // catch logs it and rethrows it wrapped, which ends
                                                // the reconnect loop.
                                                throw new System.Exception();
                                        }
                                    }

                                    // Pauses briefly between polls of the timeout and the send
                                    // queue, passing the cancellation token.
                                    Wait(5, token);
                                }
                            }
                            finally
                            {
                                // Detaches the handler before the bus is disposed, whether the
                                // loop ends by timeout or by any other exception.
                                bus.onReceiveHandleStatusPayload -= HandleStatus;
                            }
                        }
                    }
                }
                catch (System.IO.IOException e)
                {
                    Debug.LogException(e, this);
                    lock (m_IOExceptionMutex)
                    {
                        // The latest I/O failure stays readable through the exception property.
                        m_IOException = e;
                    }

                    Debug.Log("Waiting 1000ms before attempting to re-connect.",
                        this);
                    Wait(1000, token);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e, this);
                    throw new System.Exception(
                        "Caught exception in wireless tool communication task.",
                        e
                    );
                }

                Debug.Log("Attempting to re-connect...", this);
            }
        }

        public void Bind(string portName, ushort deviceId)
        {
            lock (m_BindMutex)
            {
                if (m_DidBind)
                {
                    Debug.LogError("Already bound.", this);
                    return;
                }
                
                m_PortName = portName;
                m_DeviceID = deviceId;

                // The key is scoped by port name and device id, and Update writes the same key
                // when calibrating, so each tool on each port keeps its own offset.
                var calibrationPrefsKey = PlayerPrefsUtility.Key(PlayerPrefsUtility.Scope("Valvalix", "WirelessTool", m_PortName, m_DeviceID.ToString()), "calibration");

                if (PlayerPrefs.HasKey(calibrationPrefsKey))
                {
                    m_OrientationOffset = JsonUtility.FromJson<Quaternion>(
                        PlayerPrefs.GetString(calibrationPrefsKey)
                    );
                }

                // The flag is set after the loop starts but still inside the lock, so Update never
                // sees a half-finished bind.
                Run(HandleThread);
                m_DidBind = true;
            }
        }

        public void CalibrateOrientation()
        {
            m_CalibrateOrientation = true;
        }

        private void Update()
        {
            lock (m_BindMutex)
            {
                if (m_DidBind)
                {
                    lock (m_StatusMutex)
                    {
                        if (m_StatusTimestamp != null)
                        {
                            m_ReceiveCountMainThread = m_ReceiveCount;
            
                            var elapsed = System.DateTime.Now - m_StatusTimestamp.Value;
                            // Picks the largest unit that exceeds one. For example, 0.5 s gives
                            // "just now", 45 s gives "45.0 seconds ago", 90 s gives "1.5 minutes
                            // ago" and 36 hours gives "1.5 days ago".
                            if (elapsed.TotalSeconds < 1.0)
                            {
                                m_StatusTimestampMainThread = "just now";
                            }
                            else if (elapsed.TotalDays > 1.0)
                            {
                                m_StatusTimestampMainThread = string.Format("{0:0.0} days ago", elapsed.TotalDays);
                            }
                            else if (elapsed.TotalHours > 1.0)
                            {
                                m_StatusTimestampMainThread = string.Format("{0:0.0} hours ago", elapsed.TotalHours);
                            }
                            else if (elapsed.TotalMinutes > 1.0)
                            {
                                m_StatusTimestampMainThread = string.Format("{0:0.0} minutes ago", elapsed.TotalMinutes);
                            }
                            else
                            {
                                m_StatusTimestampMainThread = string.Format("{0:0.0} seconds ago", elapsed.TotalSeconds);
                            }

                            // Swaps x and y and negates all four components. Since q and -q are
                            // the same rotation, this equals the raw quaternion with x and y
                            // swapped.
                            var newQuat = new Quaternion(-m_Quaternion.y, -m_Quaternion.x, -m_Quaternion.z, -m_Quaternion.w);

                            if (m_CalibrateOrientation)
                            {
                                // The offset inverts the current reading, so at the moment of
                                // calibration the offset times the reading is the identity and the
                                // tool shows no rotation. The offset is saved under the same key
                                // that Bind loads.
                                m_OrientationOffset = Quaternion.Inverse(newQuat);
                                PlayerPrefs.SetString(PlayerPrefsUtility.Key(PlayerPrefsUtility.Scope("Valvalix", "WirelessTool", m_PortName, m_DeviceID.ToString()), "calibration"), JsonUtility.ToJson(m_OrientationOffset));
                                m_CalibrateOrientation = false;
                            }

                            // s_Frame is the zero vector, so adjustment and its inverse are both
                            // the identity, and the rotation reduces to m_OrientationOffset *
                            // newQuat.
                            var adjustment = Quaternion.Euler(s_Frame);
                            var invAdjustment = Quaternion.Inverse(adjustment);

                            transform.localRotation = invAdjustment * m_OrientationOffset * newQuat * adjustment;
                            
                            // isAttached takes m_StatusMutex again. C# locks are re-entrant on the
                            // same thread, so this does not deadlock.
                            graphics.SetVisible(this.isAttached);
                        }
                    }
                }
            }
        }
    }
}
