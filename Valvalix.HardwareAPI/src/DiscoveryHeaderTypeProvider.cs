/*
 * Builds the discovery header set: a wakeup header reused from another provider plus two
 * identification headers. Each identification header is tagged with a read-only tag list that the
 * static constructor builds once for all instances.
 */
using System.Collections.Generic;


namespace Valvalix.HardwareAPI.Protocol
{
    public class DiscoveryHeaderTypeProvider : IDiscoveryHeaderTypeProvider
    {
        private static readonly IReadOnlyList<string> s_DeviceTags;
        private static readonly IReadOnlyList<string> s_ToolTags;

        #region IControllerHandshakeHeaderTypeProvider

        public HeaderType deviceWakeup { get; }

        public HeaderType deviceInfo { get; }

        #endregion

        #region IToolHandshakeHeaderTypeProvider

        public HeaderType toolInfo { get; }

        #endregion

        static DiscoveryHeaderTypeProvider()
        {
            s_DeviceTags = new List<string>()
            {
                "DISCOVERY",
                "CONTROLLER",
            }.AsReadOnly();
            
            s_ToolTags = new List<string>()
            {
                "DISCOVERY",
                "TOOL",
            }.AsReadOnly();
        }

        public DiscoveryHeaderTypeProvider(IWakeupHeaderTypeProvider headerTypeProvider)
        {
            deviceWakeup = headerTypeProvider.deviceWakeup;

            // Device and tool ID headers get separate tag lists, DISCOVERY with CONTROLLER or with
            // TOOL, and fixed codes 0x0B and 0xD0.
            deviceInfo = new HeaderType("DEVICE_ID", 0x0B, s_DeviceTags);
            toolInfo = new HeaderType("TOOL_ID", 0xD0, s_ToolTags);
        }
    }
}
