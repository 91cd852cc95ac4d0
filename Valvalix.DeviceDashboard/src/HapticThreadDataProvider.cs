/*
 * Exposes a HapticThread's values to a NodeTreeVisualizer through IDataProvider, and mirrors the
 * thread's orientation onto the visualizer and a rig transform. Start can run the thread, and then
 * always registers this provider with the visualizer. Update acts only while the thread reports
 * Running: it raises onModified, copies the orientation and then calls QueryOrientation.
 */
using Valvalix.HardwareAPI.Unity;
using Valvalix.Models.Physical;
using Valvalix.Unity;
using Valvalix.Unity.NodeModel;
using Valvalix.Unity.UI;
using UnityEngine;
using UnityEngine.Events;

namespace Valvalix.DeviceDashboard
{
    public class HapticThreadDataProvider : MonoBehaviour, IDataProvider
    {
        [SerializeField, Space]
        UnityEvent m_OnModified = new UnityEvent();

        [SerializeField]
        NodeTreeVisualizer m_Visualizer;

        public Transform deviceRig;

        [SerializeField]
        HapticThread m_HapticThread;

        [SerializeField, Indent]
        bool m_RunOnStart;

        public UnityEvent onModified => m_OnModified;

        public HapticThread hapticThread => m_HapticThread;

        /// <summary>
        /// Answers only two type pairs, each for indices 0 to 2. Angle with float reads the first
        /// item of the thread's indexed entry, and Length with float reads one position component.
        /// Any other pair, any other index or a missing thread yields default and false. The object
        /// cast unboxes to TValue, which the typeof checks have already fixed to float.
        /// </summary>
        public bool TryGetValue<TGroup, TValue>(int index, out TValue value)
        {
            if (m_HapticThread == null)
            {
                value = default;
                return false;
            }

            if (typeof(TGroup) == typeof(Angle) &&
                typeof(TValue) == typeof(float))
            {
                if (index > -1 && index < 3)
                {
                    value = (TValue)(object)m_HapticThread[index].Item1;
                    return true;
                }
            }

            if (typeof(TGroup) == typeof(Length) &&
                typeof(TValue) == typeof(float))
            {
                if (index > -1 && index < 3)
                {
                    value = (TValue)(object)m_HapticThread.position[index];
                    return true;
                }
            }

            value = default;
            return false;
        }

        public void SetSource(HapticThread hapticThread)
        {
            m_HapticThread = hapticThread;
        }

        void Start()
        {
            if (m_HapticThread != null && m_RunOnStart)
            {
                // The lambda returns Vector3.zero for every input vector.
                m_HapticThread.Run((in Vector3 v) => Vector3.zero);
            }

            m_Visualizer.SetDataProvider(this);
        }

        void Update()
        {
            if (m_HapticThread != null)
            {
                if (m_HapticThread.simulationStatus == HapticThread.SimulationStatus.Running)
                {
                    m_OnModified.Invoke();
                    m_Visualizer.orientation = m_HapticThread.orientation;
                    deviceRig.localRotation = m_HapticThread.orientation;
                    m_HapticThread.QueryOrientation();
                }
            }
        }
    }
}
