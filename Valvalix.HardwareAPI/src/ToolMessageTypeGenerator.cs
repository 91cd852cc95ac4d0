/*
 * Declares the tool message types over headers from an IToolHeaderTypeProvider, using the base
 * generator form that has no parameters type. The host list tags its types with the TOOL array
 * given to the base. The device list gives each type its own TOOL and DISCOVERY tags.
 */
using System.Collections.Generic;


namespace Valvalix.HardwareAPI.Protocol
{
    public class ToolMessageTypeGenerator : MessageTypeGenerator<IToolHeaderTypeProvider>
    {
        public ToolMessageTypeGenerator(IToolHeaderTypeProvider headerTypeProvider) : base(headerTypeProvider, new string[] { "TOOL" })
        {

        }

        protected override IEnumerable<MessageType> GenerateHostMessageTypes()
        {
            // Host TOOL_ERROR carries only DEVICE_ID; the device version adds an ERROR_CODE byte.
            yield return new MessageType(
                "TOOL_ERROR",
                m_HeaderTypeProvider.toolError,
                m_Tags,
                (Name: "DEVICE_ID", MessageDataType.UINT_16)
            );

            // USER_DATA_LENGTH is declared as a UINT_8 length specifier placed directly before the
            // variable-length USER_DATA field; the device TOOL_STATUS type ends with the same
            // pair.
            yield return new MessageType(
                "TOOL_STATE",
                m_HeaderTypeProvider.toolState,
                m_Tags,
                (Name: "DEVICE_ID", MessageDataType.UINT_16),
                (Name: "USER_DATA_LENGTH", MessageDataType.UINT_8_DATA_LENGTH_SPECIFIER),
                (Name: "USER_DATA", MessageDataType.VARIABLE_LENGTH_DATA)
            );
        }

        protected override IEnumerable<MessageType> GenerateDeviceMessageTypes()
        {
            // A fresh tag array for each type, not m_Tags, so these device types also carry
            // DISCOVERY.
            yield return new MessageType(
                "TOOL_ERROR",
                m_HeaderTypeProvider.toolError,
                new string[] { "TOOL", "DISCOVERY" },
                (Name: "DEVICE_ID", MessageDataType.UINT_16),
                (Name: "ERROR_CODE", MessageDataType.UINT_8)
            );

            yield return new MessageType(
                "TOOL_STATUS",
                m_HeaderTypeProvider.toolStatus,
                new string[] { "TOOL", "DISCOVERY" },
                (Name: "DEVICE_ID", MessageDataType.UINT_16),
                (Name: "ERROR_FLAG", MessageDataType.UINT_8),
                (Name: "HALL_EFFECT_SENSOR_LEVEL", MessageDataType.UINT_8),
                (Name: "ORIENTATION_X", MessageDataType.FLOAT_32),
                (Name: "ORIENTATION_Y", MessageDataType.FLOAT_32),
                (Name: "ORIENTATION_Z", MessageDataType.FLOAT_32),
                (Name: "ORIENTATION_W", MessageDataType.FLOAT_32),
                (Name: "USER_DATA_LENGTH", MessageDataType.UINT_8_DATA_LENGTH_SPECIFIER),
                (Name: "USER_DATA", MessageDataType.VARIABLE_LENGTH_DATA)
            );
        }
    }
}
