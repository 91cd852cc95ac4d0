/*
 * Extends a handshake provider's wakeup and tool-info headers with three tool headers that share
 * one static read-only TOOL tag list.
 */
using System.Collections.Generic;


namespace Valvalix.HardwareAPI.Protocol
{
    public class ToolHeaderTypeProvider : IToolHeaderTypeProvider
    {
        private static readonly IReadOnlyList<string> s_Tags;

        #region IToolHandshakeHeaderTypeProvider

        public HeaderType deviceWakeup { get; }

        public HeaderType toolInfo { get; }

        #endregion

        #region IToolHeaderTypeProvider

        public HeaderType toolError { get; }

        public HeaderType toolState { get; }

        public HeaderType toolStatus { get; }

        #endregion

        static ToolHeaderTypeProvider()
        {
            s_Tags = new List<string>()
            {
                "TOOL",
            }.AsReadOnly();
        }


        public ToolHeaderTypeProvider(IToolHandshakeHeaderTypeProvider headerTypeProvider)
        {
            // Handshake headers are taken from the given provider rather than created here.
            deviceWakeup = headerTypeProvider.deviceWakeup;
            toolInfo = headerTypeProvider.toolInfo;

            // Codes are written in decimal, unlike the hexadecimal ones in
            // DiscoveryHeaderTypeProvider; all three headers reuse the same s_Tags instance.
            toolError = new HeaderType("TOOL_ERROR", 223, s_Tags);
            toolState = new HeaderType("TOOL_STATE", 219, s_Tags);
            toolStatus = new HeaderType("TOOL_STATUS", 218, s_Tags);
        }
    }
}
