/*
 * Registers one host message type, DEVICE_WAKEUP, on the provider's deviceWakeup header with the
 * tags DISCOVERY, CONTROLLER and HANDLE. It adds no device message types, because the base class
 * yields none by default.
 */
#nullable enable

using System.Collections.Generic;

namespace Valvalix.HardwareAPI.Protocol
{
	public class DiscoveryMessageTypeGenerator : MessageTypeGenerator<IWakeupHeaderTypeProvider>
	{
		public DiscoveryMessageTypeGenerator(IWakeupHeaderTypeProvider headerTypeProvider) : base(headerTypeProvider, 
			"DISCOVERY", "CONTROLLER", "HANDLE") {}

		protected override IEnumerable<MessageType> GenerateHostMessageTypes()
		{
			yield return new MessageType("DEVICE_WAKEUP", m_HeaderTypeProvider.deviceWakeup, m_Tags);
		}
	}
}
