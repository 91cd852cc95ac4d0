/*
 * Keeps one device per serial address. While enabled, it listens to the provider's accept events.
 * For each accepted address, it queries the provider and calls the subclass's CreateDevice only
 * when the status is Accepted and the details carry this manager's deviceType. Any non-null result
 * is recorded, and devices exposes the records read-only.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Valvalix.DeviceDashboard
{
    /// <summary>
    /// Makes one device per accepted serial address whose scan reports this manager's device type.
    /// </summary>
    public abstract class DeviceManager<T> : MonoBehaviour
    {
        public SerialPortProvider serialPortProvider;
        public GameObject devicePrefab;

        private Dictionary<string, T> m_Devices = new Dictionary<string, T>();

        public abstract DeviceType deviceType { get; }

        public IReadOnlyDictionary<string, T> devices => m_Devices;

        public abstract T CreateDevice(string address);

        private void OnEnable()
        {
            serialPortProvider.onAccept.AddListener(HandleAccept);
        }

        private void OnDisable()
        {
            serialPortProvider.onAccept.RemoveListener(HandleAccept);
        }

        private void HandleAccept(string address)
        {
            // A repeated accept for a known address creates nothing. An address whose CreateDevice
            // returned null is tried again on its next accept.
            if (m_Devices.ContainsKey(address))
            {
                return;
            }

            var (status, details) = serialPortProvider.Query(address);
            if (status == SerialPortStatus.Accepted && details != null && details.Value.type == deviceType)
            {
                var device = CreateDevice(address);
                if (device != null)
                {
                    m_Devices[address] = device;
                }
            }
        }
    }
}
