/*
 * Adds four usage patterns tagged TOOL. A wakeup is answered by tool info, a tool error request is
 * answered by a tool error reply, tool state is sent with no reply, and tool status can arrive at
 * any time. Every message type is looked up in the builder by header, so the message type
 * generators must run first.
 */
#nullable enable

namespace Valvalix.HardwareAPI.Protocol
{
	public class ToolUsagePatternGenerator : IProtocolDefinitionGenerator
	{
		private readonly IToolHeaderTypeProvider m_HeaderTypeProvider;

		private static readonly string[] s_Tags;

		static ToolUsagePatternGenerator()
		{
			s_Tags = new[] { "TOOL" };
		}

		public ToolUsagePatternGenerator(IToolHeaderTypeProvider headerTypeProvider)
		{
			m_HeaderTypeProvider = headerTypeProvider;
		}

		public void Generate(in ProtocolDefinitionBuilder builder)
		{
			builder.TryGetHostMessageTypeForHeader(m_HeaderTypeProvider.deviceWakeup, out MessageType hostMessage1);
			builder.TryGetDeviceMessageTypeForHeader(m_HeaderTypeProvider.toolInfo, out MessageType deviceMessage1);
			builder.AddUsagePattern(UsagePattern.SendReceive(hostMessage1, deviceMessage1, s_Tags));

			builder.TryGetHostMessageTypeForHeader(m_HeaderTypeProvider.toolError, out MessageType hostMessage2);
			// The same toolError header is looked up on both sides, because host and device
			// message types are stored and searched separately.
			builder.TryGetDeviceMessageTypeForHeader(m_HeaderTypeProvider.toolError, out MessageType deviceMessage2);
			builder.AddUsagePattern(UsagePattern.SendReceive(hostMessage2, deviceMessage2, s_Tags));

			builder.TryGetHostMessageTypeForHeader(m_HeaderTypeProvider.toolState, out MessageType hostMessage3);
			builder.TryGetDeviceMessageTypeForHeader(m_HeaderTypeProvider.toolStatus, out MessageType deviceMessage3);
			// State and status are split into a send-only pattern and a separate arbitrary-receive
			// pattern, rather than forming one exchange.
			builder.AddUsagePattern(UsagePattern.SendOnly(hostMessage3, s_Tags));
			builder.AddUsagePattern(UsagePattern.ArbitraryReceive(deviceMessage3, s_Tags));
		}

		void IProtocolDefinitionGenerator.Generate(in ProtocolDefinitionBuilder builder) => Generate(in builder);
	}
}
