using System;
using System.Collections.Generic;
using System.Linq;



namespace Valvalix.HardwareAPI.Protocol
{
    /// <summary>
    /// Class for comparing Header Types
    /// Used for caching serialized messages
    /// </summary>
    internal class HeaderTypeArrayComparer : IEqualityComparer<HeaderType[]>
    {
        /// <summary>
        /// Returns HeaderType as a string
        /// </summary>
        /// <param name="obj">HeaderType[]</param>
        /// <returns>String</returns>
        public string GetHeaderTypeString(HeaderType[] obj)
        {
            // Codes become uppercase hex of at least four digits, joined in order, e.g. 1 and 0x2A
            // give "0001-002A"; the same codes in another order therefore compare unequal.
            return string.Join("-", obj.Select(x => $"{x.code:X4}"));
        }
        /// <summary>
        /// Checks string equality of 2 HeaderType[]
        /// </summary>
        /// <param name="x">HeaderType[]</param>
        /// <param name="y">HeaderType[]</param>
        /// <returns>Bool</returns>
        public bool Equals(HeaderType[] x, HeaderType[] y)
        {
            return GetHeaderTypeString(x) == GetHeaderTypeString(y);
        }
        /// <summary>
        /// Gets HeaderType string hash code
        /// </summary>
        /// <param name="obj">HeaderType[]</param>
        /// <returns>Int</returns>
        public int GetHashCode(HeaderType[] obj)
        {
            // Hashing the same string keeps equal arrays on equal hash codes, as dictionary
            // lookups require.
            return GetHeaderTypeString(obj).GetHashCode();
        }
    }
}
