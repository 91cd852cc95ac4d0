/*
 * Registers one device message type, TOOL_INFO, on the provider's toolInfo header, tagged
 * DISCOVERY and TOOL. Its payload has five fields in order: four UINT_8 fields and DEVICE_ID, a
 * UINT_16, in second place.
 */
#nullable enable

using System.Collections.Generic;

namespace Valvalix.HardwareAPI.Protocol
{
	public class ToolInfoMessageTypeGenerator : MessageTypeGenerator<IToolHandshakeHeaderTypeProvider>
	{
		public ToolInfoMessageTypeGenerator(IToolHandshakeHeaderTypeProvider headerTypeProvider) : base(headerTypeProvider, 
			"DISCOVERY", "TOOL") {}

		protected override IEnumerable<MessageType> GenerateDeviceMessageTypes()
		{
			yield return new MessageType("TOOL_INFO", m_HeaderTypeProvider.toolInfo, m_Tags,
				("HANDLE_DATA_REMAINING", MessageDataType.UINT_8),
				("DEVICE_ID", MessageDataType.UINT_16),
				("DEVICE_MODEL_NUMBER", MessageDataType.UINT_8),
				("DEVICE_HARDWARE_VERSION", MessageDataType.UINT_8),
				("DEVICE_FIRMWARE_VERSION", MessageDataType.UINT_8)
			);
		}
	}
}
