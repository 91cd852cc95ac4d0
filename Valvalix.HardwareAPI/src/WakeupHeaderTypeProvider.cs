/*
 * Supplies the DEVICE_WAKEUP header type, created once per instance and tagged DISCOVERY,
 * CONTROLLER and TOOL from one static read-only list.
 */
using System.Collections.Generic;

namespace Valvalix.HardwareAPI.Protocol
{
	public class WakeupHeaderTypeProvider : IWakeupHeaderTypeProvider
	{
		public HeaderType deviceWakeup { get; }

		private static readonly IReadOnlyList<string> s_Tags;

		static WakeupHeaderTypeProvider()
		{
			s_Tags = new List<string>(new[] { "DISCOVERY", "CONTROLLER", "TOOL"}).AsReadOnly();
		}

		public WakeupHeaderTypeProvider()
		{
			deviceWakeup = new HeaderType("DEVICE_WAKEUP", 10, s_Tags);
		}
	}
}
