/*
 * Builds the controller message types, each pairing a name with a header from the injected
 * controller header provider, the CONTROLLER tag array given to the base class, and optionally a
 * field layout. Host-side and device-side lists come from two lazy iterators. The device list
 * sizes its per-motor and per-encoder payloads from the parameters and can prepend an error byte.
 * The iterators read the nullable counts and flags with .Value, so they rely on the checks in
 * AssertValid having passed.
 */
using System;
using System.Collections.Generic;


namespace Valvalix.HardwareAPI.Protocol
{
    public class ControllerMessageTypeGenerator : MessageTypeGenerator<IControllerHeaderTypeProvider, ControllerParameters>
    {
        /// <summary>
        /// Both constructors pass the fixed tag array { "CONTROLLER" } to the base; this one
        /// supplies no parameters object.
        /// </summary>
        public ControllerMessageTypeGenerator(in IControllerHeaderTypeProvider headerTypeProvider) :
            base(headerTypeProvider, new string[] { "CONTROLLER" })
        {
        }

        public ControllerMessageTypeGenerator(in IControllerHeaderTypeProvider headerTypeProvider, in ControllerParameters parameters) :
            base(headerTypeProvider, parameters, new string[] { "CONTROLLER" })
        {
        }

        /// <summary>
        /// Delegates to ControllerParametersUtility.AssertValid, which throws
        /// InvalidOperationException naming the first unset field among motorCount, encoderCount,
        /// encoderElements, errorByte and temperatureSensorLayout.
        /// </summary>
        protected override void AssertParametersValid(in ControllerParameters parameters)
        {
            ControllerParametersUtility.AssertValid(parameters);
        }

        /// <summary>
        /// Produces count fields of one data type, named from a 1-based index: with count 3 and i
        /// =&gt; $"MOTOR{i}_TORQUE" the names are MOTOR1_TORQUE, MOTOR2_TORQUE, MOTOR3_TORQUE. A
        /// count of 0 yields an empty array.
        /// </summary>
        private PayloadField[] GenerateMessageFields(Func<int, string> nameGenerator, MessageDataType messageDataType, int count)
        {
            PayloadField[] payloadFields = new PayloadField[count];
            for (int i = 0; i < count; i++)
            {
                string name = nameGenerator(i + 1);
                payloadFields[i] = new PayloadField(name, messageDataType);
            }
            return payloadFields;
        }

        /// <summary>
        /// Lays fields out element by element, each element owning a block of count consecutive
        /// slots starting at i * count. With count 2 and elements A, B the order is ENCODER1_A,
        /// ENCODER2_A, ENCODER1_B, ENCODER2_B; no elements or a count of 0 gives an empty array.
        /// </summary>
        private PayloadField[] GenerateMessageFieldsWithElements(Func<int, string, string> nameGenerator, MessageDataType messageDataType, int count, params string[] elements)
        {
            var results = new PayloadField[count * elements.Length];

            for (int i = 0; i < elements.Length; i++)
            {
                var element = elements[i];
                var rootIndex = i * count;

                for (int j = 0; j < count; j++)
                {
                    var name = nameGenerator(j + 1, element);
                    results[rootIndex + j] = new PayloadField(name, messageDataType);
                }
            }

            return results;
        }

        /// <summary>
        /// When errorByte is true, returns a new array one longer with an ERROR_BYTE UINT_8 field
        /// at index 0 and the given fields from index 1 on, so six fields become seven; otherwise
        /// the caller's array is returned as is. Reading errorByte.Value throws if it was never
        /// set.
        /// </summary>
        private (string, MessageDataType)[] FieldsWithErrorByte(params (string, MessageDataType)[] fields)
        {
            if (m_Parameters.errorByte.Value)
            {
                var result = new (string, MessageDataType)[fields.Length + 1];
                result[0] = ("ERROR_BYTE", MessageDataType.UINT_8);
                fields.CopyTo(result, 1);
                return result;
            }
            else
            {
                return fields;
            }
        }

        /// <summary>
        /// Same prepend rule as the tuple overload, for PayloadField arrays built by the generator
        /// helpers.
        /// </summary>
        private PayloadField[] FieldsWithErrorByte(params PayloadField[] fields)
        {
            if (m_Parameters.errorByte.Value)
            {
                var result = new PayloadField[fields.Length + 1];
                result[0] = new PayloadField("ERROR_BYTE", MessageDataType.UINT_8);
                fields.CopyTo(result, 1);
                return result;
            }
            else
            {
                return fields;
            }
        }

        /// <summary>
        /// Runs lazily, so nothing is built until enumerated, and an unsupported temperature layout
        /// throws only after the first two types have been yielded.
        /// </summary>
        protected override IEnumerable<MessageType> GenerateHostMessageTypes()
        {
            yield return new MessageType("DEVICE_ORIENTATION", m_HeaderTypeProvider.deviceOrientation, m_Tags);
            yield return new MessageType("DEVICE_POWER", m_HeaderTypeProvider.statusPower, m_Tags);

            // Exactly one temperature type is emitted; both cases share the statusTemperature
            // header, so the layout decides only the name and, on the device side, the fields. A
            // null layout falls to default and throws.
            switch (m_Parameters.temperatureSensorLayout)
            {
                case TemperatureSensorLayout.PER_MOTOR:
                    yield return new MessageType("MOTOR_TEMPERATURES", m_HeaderTypeProvider.statusTemperature, m_Tags);
                    break;
                case TemperatureSensorLayout.PER_DEVICE:
                    yield return new MessageType("DEVICE_TEMPERATURE", m_HeaderTypeProvider.statusTemperature, m_Tags);
                    break;
                default:
                    throw new NotSupportedException($"{m_Parameters.temperatureSensorLayout} is not a supported temperature sensor layout.");
            }

            yield return new MessageType("MOTOR_CURRENTS", m_HeaderTypeProvider.statusCurrent, m_Tags);
            // Torque and angle lists get one FLOAT_32 field per motor, so motorCount must be set
            // or .Value throws.
            yield return new MessageType("JOINT_TORQUES", m_HeaderTypeProvider.sim1Torque, m_Tags, GenerateMessageFields(i => $"MOTOR{i}_TORQUE", MessageDataType.FLOAT_32, m_Parameters.motorCount.Value));
            yield return new MessageType("JOINT_ANGLES", m_HeaderTypeProvider.sim1Angle, m_Tags, GenerateMessageFields(i => $"MOTOR{i}_ANGLE", MessageDataType.FLOAT_32, m_Parameters.motorCount.Value));

            yield return new MessageType("END_EFFECTOR_FORCE", m_HeaderTypeProvider.sim2Force, m_Tags,
                (Name: "FORCE_X", Type: MessageDataType.FLOAT_32),
                (Name: "FORCE_Y", Type: MessageDataType.FLOAT_32),
                (Name: "FORCE_Z", Type: MessageDataType.FLOAT_32)
            );

            yield return new MessageType("END_EFFECTOR_POSITION", m_HeaderTypeProvider.sim2Position, m_Tags,
                (Name: "POSITION_X", Type: MessageDataType.FLOAT_32),
                (Name: "POSITION_Y", Type: MessageDataType.FLOAT_32),
                (Name: "POSITION_Z", Type: MessageDataType.FLOAT_32)
            );
        }

        protected override IEnumerable<MessageType> GenerateDeviceMessageTypes()
        {
            yield return new MessageType("DEVICE_ORIENTATION", m_HeaderTypeProvider.deviceOrientation, m_Tags,
                (Name: "ORIENTATION_X", Type: MessageDataType.FLOAT_32),
                (Name: "ORIENTATION_Y", Type: MessageDataType.FLOAT_32),
                (Name: "ORIENTATION_Z", Type: MessageDataType.FLOAT_32),
                (Name: "ORIENTATION_W", Type: MessageDataType.FLOAT_32)
            );

            yield return new MessageType("DEVICE_POWER", m_HeaderTypeProvider.statusPower, m_Tags,
                (Name: "POWER_STATUS", Type: MessageDataType.UINT_8)
            );

            switch (m_Parameters.temperatureSensorLayout)
            {
                case TemperatureSensorLayout.PER_MOTOR:
                    // PER_MOTOR gives one FLOAT_32 temperature per motor, against a single
                    // TEMPERATURE field for PER_DEVICE.
                    yield return new MessageType("MOTOR_TEMPERATURES", m_HeaderTypeProvider.statusTemperature, m_Tags, GenerateMessageFields(i => $"MOTOR{i}_TEMPERATURE", MessageDataType.FLOAT_32, m_Parameters.motorCount.Value));
                    break;
                case TemperatureSensorLayout.PER_DEVICE:
                    yield return new MessageType("DEVICE_TEMPERATURE", m_HeaderTypeProvider.statusTemperature, m_Tags,
                        (Name: "TEMPERATURE", Type: MessageDataType.FLOAT_32)
                    );
                    break;
                default:
                    throw new NotSupportedException($"{m_Parameters.temperatureSensorLayout} is not a supported temperature sensor layout.");
            }

            yield return new MessageType("MOTOR_CURRENTS", m_HeaderTypeProvider.statusCurrent, m_Tags, GenerateMessageFields(i => $"MOTOR{i}_CURRENT", MessageDataType.FLOAT_32, m_Parameters.motorCount.Value));

            // The payload holds encoderCount fields for each encoder element, plus a leading
            // ERROR_BYTE when enabled: 2 encoders and 3 elements give 6 fields, or 7 with the
            // error byte.
            yield return new MessageType(
                "JOINT_STATES",
                m_HeaderTypeProvider.sim1State,
                m_Tags,
                FieldsWithErrorByte(
                    GenerateMessageFieldsWithElements((i, element) => $"ENCODER{i}_{element}", MessageDataType.FLOAT_32, m_Parameters.encoderCount.Value, m_Parameters.encoderElements)
                )
            );

            // Six FLOAT_32 values, positions then velocities, with the same optional leading
            // ERROR_BYTE.
            yield return new MessageType(
                "END_EFFECTOR_STATE",
                m_HeaderTypeProvider.sim2State,
                m_Tags,
                FieldsWithErrorByte(
                    (Name: "POSITION_X", Type: MessageDataType.FLOAT_32),
                    (Name: "POSITION_Y", Type: MessageDataType.FLOAT_32),
                    (Name: "POSITION_Z", Type: MessageDataType.FLOAT_32),
                    (Name: "VELOCITY_X", Type: MessageDataType.FLOAT_32),
                    (Name: "VELOCITY_Y", Type: MessageDataType.FLOAT_32),
                    (Name: "VELOCITY_Z", Type: MessageDataType.FLOAT_32)
                )
            );
        }
    }
}
