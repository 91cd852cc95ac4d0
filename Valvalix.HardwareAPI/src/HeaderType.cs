/*
 * An immutable named header with a one-byte code and a read-only list of unique tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvalix.HardwareAPI.Protocol
{
	public class HeaderType : ITagged
	{
		public readonly string name;
		public readonly byte code;

		public IReadOnlyList<string> tags { get; }

		public HeaderType(string name, byte code, IEnumerable<string> tags)
		{
			// Duplicates are rejected: for ["A", "A"] the distinct count is 1 and the full count
			// is 2, so the constructor throws.
			if (tags.Distinct().Count() != tags.Count())
				throw new ArgumentException("Tags must be unique.");

			this.name = name;
			this.code = code;
			// The tags are copied into a new list, so later changes to the caller's collection do
			// not affect this header.
			this.tags = new List<string>(tags).AsReadOnly();
		}
	}
}
