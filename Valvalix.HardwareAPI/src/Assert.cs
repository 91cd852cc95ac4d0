using System;

namespace Valvalix.HardwareAPI.Protocol
{
    public static class Assert
    {
        /// <summary>
        /// Throws when the declared data bytes are fewer than the fixed fields need.
        /// </summary>
        public static void MessageLengthIsSufficient(int fixedDataBytes, int dataBytes, string name)
        {
            if (dataBytes < fixedDataBytes)
                throw new Exception($"{name} declares {dataBytes} data bytes, but its fields need {fixedDataBytes}.");
        }
    }
}
