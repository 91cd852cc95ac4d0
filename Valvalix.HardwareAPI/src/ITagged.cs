/*
 * Exposes the read-only list of tag names an item carries.
 */
using System.Collections.Generic;

namespace Valvalix.HardwareAPI.Protocol
{
    public interface ITagged
    {
        IReadOnlyList<string> tags { get; }
    }
}
