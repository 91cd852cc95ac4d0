/*
 * Adds one usage pattern tagged DISCOVERY: the host wakeup message can be answered by either the
 * device info message or the tool info message, and which one arrives is not fixed. All three
 * message types are looked up in the builder by their headers, so they must already be registered
 * before Generate runs.
 */
#nullable enable

namespace Valvalix.HardwareAPI.Protocol
{
	public class DiscoveryUsagePatternGenerator : IProtocolDefinitionGenerator
	{
		private readonly IDiscoveryHeaderTypeProvider m_HeaderTypeProvider;

		private static readonly string[] s_Tags;

		static DiscoveryUsagePatternGenerator()
		{
			s_Tags = new[] { "DISCOVERY" };
		}

		public DiscoveryUsagePatternGenerator(IDiscoveryHeaderTypeProvider headerTypeProvider)
		{
			m_HeaderTypeProvider = headerTypeProvider;
		}

		public void Generate(in ProtocolDefinitionBuilder builder)
		{
			builder.TryGetHostMessageTypeForHeader(m_HeaderTypeProvider.deviceWakeup, out MessageType hostMessage);
			builder.TryGetDeviceMessageTypeForHeader(m_HeaderTypeProvider.deviceInfo, out MessageType deviceMessage1);
			builder.TryGetDeviceMessageTypeForHeader(m_HeaderTypeProvider.toolInfo, out MessageType deviceMessage2);

			builder.AddUsagePattern(UsagePattern.IndeterminateSendReceive(hostMessage, new[] { deviceMessage1, deviceMessage2 }, s_Tags));
        }

		void IProtocolDefinitionGenerator.Generate(in ProtocolDefinitionBuilder builder) => Generate(in builder);
	}
}
