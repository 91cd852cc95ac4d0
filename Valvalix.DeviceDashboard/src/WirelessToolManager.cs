/*
 * Creates and binds a WirelessTool for a serial address, but only when the port provider reports a
 * tool there. The prefab is cloned under its own parent, and a WirelessTool is found among its
 * children (inactive ones included) or added. The object is activated only after Bind; otherwise
 * the method logs an error and returns null.
 */
using UnityEngine;

namespace Valvalix.DeviceDashboard
{
    public class WirelessToolManager : DeviceManager<WirelessTool>
    {
        public override DeviceType deviceType => DeviceType.Tool;

        public override WirelessTool CreateDevice(string address)
        {
            var (status, details) = serialPortProvider.Query(address);

            if (details != null && details.Value.type == DeviceType.Tool)
            {
                var newDeviceGameObject = Object.Instantiate(devicePrefab, devicePrefab.transform.parent, false);
                var device = newDeviceGameObject.GetComponentInChildren<WirelessTool>(true) ?? newDeviceGameObject.AddComponent<WirelessTool>();
                device.Bind(address, details.Value.info.deviceId);
                newDeviceGameObject.SetActive(true);
                return device;
            }
                
            Debug.LogError($"Could not resolve tool info for {address}.", this);
            return null;
        }
    }
}
