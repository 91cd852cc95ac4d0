/*
 * Checks the protocol definition layer. This covers the generators that fill a
 * ProtocolDefinitionBuilder with tool, discovery and controller message types, and the builder's
 * own checks on duplicates and order. It also covers ToString formats, XML and JSON writers and
 * readers, and read-time validation. ToolProtocol registers the tool headers and then runs four
 * generators, giving the definition most tests start from. Dump turns a definition into sorted
 * text lines, so a written and re-read definition can be compared as one string.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Valvalix.HardwareAPI.Protocol;
using Xunit;
using Assert = Xunit.Assert;

namespace Valvalix.Tests
{
    public class ProtocolTests
    {
        static readonly string[] s_None = new string[0];

        // The tool and discovery protocol as the example builds it.
        static ProtocolDefinitionBuilder ToolProtocol(out DiscoveryHeaderTypeProvider discovery)
        {
            // Discovery is passed out so callers can add its other headers and patterns, as the
            // discovery pattern test does.
            discovery = new DiscoveryHeaderTypeProvider(new WakeupHeaderTypeProvider());
            var tool = new ToolHeaderTypeProvider(discovery);
            var builder = new ProtocolDefinitionBuilder();
            // Headers go in before the generators because the builder refuses a message type whose
            // header has not been added.
            foreach (var header in new[] { tool.deviceWakeup, tool.toolInfo, tool.toolError, tool.toolState, tool.toolStatus })
                builder.AddHeaderType(header);
            new DiscoveryMessageTypeGenerator(discovery).Generate(builder);
            new ToolInfoMessageTypeGenerator(discovery).Generate(builder);
            new ToolMessageTypeGenerator(tool).Generate(builder);
            new ToolUsagePatternGenerator(tool).Generate(builder);
            return builder;
        }

        /// <summary>
        /// Field names in order, comma-joined, for comparing a message's layout.
        /// </summary>
        static string Names(MessageType m) => string.Join(",", m.payloadType.fields.Select(f => f.name));

        static string Fields(PayloadFieldCollection fields) => string.Join(",", fields.Select(f => $"{f.name}:{f.type}:{f.discard}"));

        /// <summary>
        /// Flattens a definition into one line per tag, header, optional payload type, message and
        /// usage pattern. The lines are sorted ordinally, so two definitions compare equal as
        /// strings whatever their list order.
        /// </summary>
        static string Dump(ProtocolDefinition p, bool payloadTypes) => string.Join("\n", p.tags.Select(t => $"tag {t.name} {t.communicationType} {t.bufferLength}")
            .Concat(p.headerTypes.Select(h => $"header {h.name} {h.code} {string.Join(",", h.tags)}"))
            .Concat(payloadTypes ? p.payloadTypes.Select(t => $"payload {t.name} {Fields(t.fields)}") : s_None)
            .Concat(p.hostMessageTypes.Select(m => "host " + Dump(m)))
            .Concat(p.deviceMessageTypes.Select(m => "device " + Dump(m)))
            .Concat(p.usagePatterns.Select(u => $"pattern {u.hostMessageType?.GetFullHeaderTypeString()} > {string.Join(" ", u.deviceMessageTypes.Select(m => m.GetFullHeaderTypeString()))} {string.Join(",", u.tags)}"))
            .OrderBy(x => x, StringComparer.Ordinal));

        /// <summary>
        /// Header path, name, fixed byte count, padding, tags and fields: everything a round trip
        /// must keep for one message.
        /// </summary>
        static string Dump(MessageType m) => $"{m.GetFullHeaderTypeString()} {m.name} {m.fixedDataBytes} {m.padding} {string.Join(",", m.tags)} {Fields(m.payloadType?.fields ?? default)}";

        [Fact]
        public void GeneratorsBuildToolAndDiscoveryDefinition()
        {
            var protocol = ToolProtocol(out _).GetProtocolDefinition();

            // Three host and three device message types, in the order the generators add them.
            Assert.Equal(new[] { "DEVICE_WAKEUP", "TOOL_ERROR", "TOOL_STATE" }, protocol.hostMessageTypes.Select(m => m.name));
            Assert.Equal(new[] { "TOOL_INFO", "TOOL_ERROR", "TOOL_STATUS" }, protocol.deviceMessageTypes.Select(m => m.name));
            var status = protocol.deviceMessageTypes[2];
            Assert.Equal(0xDA, status.headerType.code);
            // TOOL_STATUS fields in wire order, ending with the user data length and the user data
            // it counts.
            Assert.Equal("DEVICE_ID,ERROR_FLAG,HALL_EFFECT_SENSOR_LEVEL,ORIENTATION_X,ORIENTATION_Y,ORIENTATION_Z,ORIENTATION_W,USER_DATA_LENGTH,USER_DATA", Names(status));
            Assert.Equal(21, status.fixedDataBytes);
            Assert.Equal(6, protocol.deviceMessageTypes[0].fixedDataBytes);
            // Each pattern reads host>devices: TOOL_STATE is send-only and TOOL_STATUS arrives
            // with no request.
            Assert.Equal(new[] { "DEVICE_WAKEUP>TOOL_INFO", "TOOL_ERROR>TOOL_ERROR", "TOOL_STATE>", ">TOOL_STATUS" },
                protocol.usagePatterns.Select(u => $"{u.hostMessageType?.name}>{string.Join(",", u.deviceMessageTypes.Select(m => m.name))}"));

            // HasFields: none on the byte-count DEVICE_WAKEUP; discarded fields count only when asked.
            Assert.False(protocol.hostMessageTypes[0].HasFields());
            Assert.True(status.HasFields());
            // A field made from a type alone counts as discarded, so only HasFields(true) sees it.
            var discarded = new MessageType("RESERVED", status.headerType, s_None, new PayloadField(MessageDataType.UINT_8));
            Assert.False(discarded.HasFields());
            Assert.True(discarded.HasFields(true));
        }

        [Fact]
        public void DiscoveryUsagePatternPairsWakeupWithBothReplies()
        {
            var builder = ToolProtocol(out var discovery);
            // The device info header and a DEVICE_INFO reply tagged DISCOVERY are added first, as
            // a reply for the discovery pattern to collect.
            builder.AddHeaderType(discovery.deviceInfo);
            builder.AddDeviceMessageType(new MessageType("DEVICE_INFO", discovery.deviceInfo, new[] { "DISCOVERY" }));

            new DiscoveryUsagePatternGenerator(discovery).Generate(builder);

            Assert.True(builder.TryGetHostMessageTypeForHeader(discovery.deviceWakeup, out var wakeup));
            Assert.True(builder.TryGetUsagePatternForMessageAndTags(wakeup, new[] { "DISCOVERY" }, out var pattern));
            // The wakeup pattern pairs both replies, DEVICE_INFO and TOOL_INFO.
            Assert.Equal(new[] { "DEVICE_INFO", "TOOL_INFO" }, pattern.deviceMessageTypes.Select(m => m.name));
        }

        class ControllerHeaders : IControllerHeaderTypeProvider
        {
            /// <summary>
            /// A static counter starting at 0x40. Each property initializer takes the next code in
            /// declaration order, so one instance's twelve headers get 0x40 through 0x4B, and later
            /// instances continue counting from there.
            /// </summary>
            static byte s_Code = 0x40;
            static HeaderType H(string name) => new HeaderType(name, s_Code++, s_None);
            public HeaderType deviceWakeup { get; } = H("DEVICE_WAKEUP");
            public HeaderType deviceInfo { get; } = H("DEVICE_ID");
            public HeaderType deviceOrientation { get; } = H("ORIENTATION");
            public HeaderType statusCurrent { get; } = H("CURRENT");
            public HeaderType statusTemperature { get; } = H("TEMPERATURE");
            public HeaderType statusPower { get; } = H("POWER");
            public HeaderType sim1Torque { get; } = H("SIM1_TORQUE");
            public HeaderType sim1Angle { get; } = H("SIM1_ANGLE");
            public HeaderType sim1State { get; } = H("SIM1_STATE");
            public HeaderType sim2Force { get; } = H("SIM2_FORCE");
            public HeaderType sim2Position { get; } = H("SIM2_POSITION");
            public HeaderType sim2State { get; } = H("SIM2_STATE");
        }

        [Theory]
        [InlineData(TemperatureSensorLayout.PER_MOTOR, true, "MOTOR_TEMPERATURES", "MOTOR1_TEMPERATURE,MOTOR2_TEMPERATURE")]
        [InlineData(TemperatureSensorLayout.PER_DEVICE, false, "DEVICE_TEMPERATURE", "TEMPERATURE")]
        public void ControllerMessagesFollowParameters(TemperatureSensorLayout layout, bool errorByte, string temperatureName, string temperatureFields)
        {
            var headers = new ControllerHeaders();
            var builder = new ProtocolDefinitionBuilder();
            // Every public property is a header, registered by reflection so none is missed.
            foreach (var property in typeof(ControllerHeaders).GetProperties())
                builder.AddHeaderType((HeaderType)property.GetValue(headers));
            // Two motors and two encoders with elements A and B; the theory varies only the error
            // byte and the temperature layout.
            var parameters = new ControllerParameters { errorByte = errorByte, temperatureSensorLayout = layout, motorCount = 2, encoderCount = 2, encoderElements = new[] { "A", "B" } };

            new ControllerMessageTypeGenerator(headers, parameters).Generate(builder);

            // The temperature request and reply share one header and one name, both chosen by the
            // layout.
            Assert.True(builder.TryGetHostMessageTypeForHeader(headers.statusTemperature, out var request));
            Assert.True(builder.TryGetDeviceMessageTypeForHeader(headers.statusTemperature, out var temperature));
            Assert.Equal(temperatureName, request.name);
            Assert.Equal(temperatureName, temperature.name);
            Assert.Equal(temperatureFields, Names(temperature));
            var error = errorByte ? "ERROR_BYTE," : "";
            builder.TryGetDeviceMessageTypeForHeader(headers.sim1State, out var joints);
            // Encoder fields run element by element, both encoders' A and then both encoders' B,
            // after the error byte when there is one.
            Assert.Equal(error + "ENCODER1_A,ENCODER2_A,ENCODER1_B,ENCODER2_B", Names(joints));
            builder.TryGetDeviceMessageTypeForHeader(headers.sim2State, out var endEffector);
            Assert.StartsWith(error + "POSITION_X,", Names(endEffector));
        }

        [Fact]
        public void ControllerGeneratorNamesUnsetParameter()
        {
            // The parameterless constructor leaves temperatureSensorLayout unset while the test
            // fills in the rest, so Generate must fail and name that one.
            var generator = new ControllerMessageTypeGenerator(new ControllerHeaders());
            generator.parameters.motorCount = 1;
            generator.parameters.encoderCount = 1;
            generator.parameters.encoderElements = s_None;
            generator.parameters.errorByte = false;

            var e = Assert.Throws<InvalidOperationException>(() => generator.Generate(new ProtocolDefinitionBuilder()));
            Assert.Contains("parameters.temperatureSensorLayout", e.Message);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WriteThenReadGivesSameDefinition(bool xml)
        {
            // The tool protocol plus a tag, a payload type and messages in nested groups.
            var builder = ToolProtocol(out _);
            // Three extra headers for groups and a nested message, with GROUP_B carrying tags X
            // and Y.
            var groupA = new HeaderType("GROUP_A", 0x40, s_None);
            var groupB = new HeaderType("GROUP_B", 0x41, new[] { "X", "Y" });
            var nested = new HeaderType("NESTED", 0x42, s_None);
            foreach (var header in new[] { groupA, groupB, nested })
                builder.AddHeaderType(header);
            builder.AddTag(new Tag("BUFFERED", CommunicationType.VARIABLE, 64));
            // PAIR has a discarded RESERVED field, so the round trip must keep the discard flag.
            var payload = new PayloadType("PAIR", new[] { new PayloadField("A", MessageDataType.UINT_16), new PayloadField("RESERVED", MessageDataType.UINT_8, true) });
            builder.AddPayloadType(payload);
            var a = new MessageTypeGroup(groupA);
            // The request sits in group B within group A, and the reply sits in group A alone, so
            // their full header paths differ.
            var request = new MessageType(new MessageTypeGroup(a, groupB), "NESTED_REQUEST", nested, new[] { "X" }, payload);
            var reply = new MessageType(a, "NESTED_REPLY", nested, s_None, 2u, (Name: "V", Type: MessageDataType.FLOAT_32));
            builder.AddHostMessageType(request);
            builder.AddDeviceMessageType(reply);
            builder.AddUsagePattern(UsagePattern.SendReceive(request, reply, new[] { "X" }));
            var protocol = builder.GetProtocolDefinition();

            var stream = new MemoryStream();
            if (xml)
                new XmlProtocolDefinitionWriter().Write(protocol, stream);
            else
                new JsonProtocolDefinitionWriter().Write(protocol, stream);
            IProtocolDefinitionReader reader = xml ? new XmlProtocolDefinitionReader() : new JsonProtocolDefinitionReader();
            // The second read checks that the reader holds no state between reads.
            var read = reader.Read(new MemoryStream(stream.ToArray()));
            // The same reader reads a second time as if new.
            var again = reader.Read(new MemoryStream(stream.ToArray()));

            // Payload types are compared only for XML; the JSON comparison leaves them out.
            Assert.Equal(Dump(protocol, xml), Dump(read, xml));
            Assert.Equal(Dump(protocol, xml), Dump(again, xml));
            // The full header path joins the groups and the header with slashes.
            Assert.Contains("pattern GROUP_A/GROUP_B/NESTED > GROUP_A/NESTED X", Dump(read, xml));
        }

        [Fact]
        public void ToStringListsProperties()
        {
            var protocol = ToolProtocol(out _).GetProtocolDefinition();

            // The default form joins "Name: value" pairs with commas, writes the code in decimal
            // (10 here) and writes a dash when there is no payload.
            Assert.Equal("Name: DEVICE_WAKEUP, Header Type Name: DEVICE_WAKEUP, Header Type Code: 10, Payload Type Name: -", protocol.hostMessageTypes[0].ToString());
            // The overload takes the separator, a pair formatter, a prefix and a suffix; 208 is
            // 0xD0.
            Assert.Equal("[Name=TOOL_INFO; Header Type Name=TOOL_ID; Header Type Code=208; Payload Type Name=TOOL_INFO]",
                protocol.deviceMessageTypes[0].ToString("; ", p => $"{p.Key}={p.Value}", "[", "]"));
            Assert.Equal("Host Message Type: TOOL_STATE, Device Message Types: -, Tags: TOOL", protocol.usagePatterns[2].ToString());
            Assert.Equal("Host Message Type: -|Device Message Types: TOOL_STATUS|Tags: TOOL", protocol.usagePatterns[3].ToString("|"));
        }

        [Fact]
        public void BuilderRejectsDuplicatesAndOutOfOrderEntries()
        {
            var builder = new ProtocolDefinitionBuilder();
            // REQUEST and OTHER share the header FIRST, while REPLY uses SECOND.
            var first = new HeaderType("FIRST", 1, s_None);
            var second = new HeaderType("SECOND", 2, s_None);
            var request = new MessageType("REQUEST", first, s_None);
            var reply = new MessageType("REPLY", second, s_None);
            var other = new MessageType("OTHER", first, s_None);

            // A message type added before its header throws and leaves the builder empty.
            Assert.Throws<InvalidOperationException>(() => builder.AddHostMessageType(request));
            Assert.Empty(builder.GetProtocolDefinition().headerTypes);
            builder.AddHeaderType(first);
            builder.AddHeaderType(second);
            // A second header named FIRST is refused even with a new code.
            Assert.Throws<InvalidOperationException>(() => builder.AddHeaderType(new HeaderType("FIRST", 3, s_None)));
            builder.AddHostMessageType(request);
            // A clashing name undoes the header path already registered.
            Assert.Throws<InvalidOperationException>(() => builder.AddHostMessageType(new MessageType("REQUEST", second, s_None)));
            Assert.False(builder.TryGetHostMessageTypeForHeader(second, out _));

            // A pattern needs its reply registered first.
            Assert.Throws<InvalidOperationException>(() => builder.AddUsagePattern(UsagePattern.SendReceive(request, reply, s_None)));
            builder.AddDeviceMessageType(reply);
            builder.AddDeviceMessageType(other);
            builder.AddUsagePattern(UsagePattern.SendReceive(request, reply, s_None));
            // Once REQUEST has a pattern with these tags, the send-only and indeterminate patterns
            // that follow are both refused, leaving one.
            Assert.Throws<InvalidOperationException>(() => builder.AddUsagePattern(UsagePattern.SendOnly(request, s_None)));
            Assert.Throws<InvalidOperationException>(() => builder.AddUsagePattern(UsagePattern.IndeterminateSendReceive(null, new[] { reply, other }, s_None)));
            Assert.Single(builder.usagePatterns);
            // An add after a definition was taken shows in the next one.
            Assert.Equal(2, builder.GetProtocolDefinition().headerTypes.Count);

            // Clear forgets every name and path, so the same entries go in again.
            builder.Clear();
            Assert.False(builder.TryGetHostMessageTypeForHeader(first, out _));
            builder.AddHeaderType(first);
            builder.AddHostMessageType(request);
            Assert.Equal(new[] { request }, builder.GetProtocolDefinition().hostMessageTypes);
        }

        [Theory]
        [InlineData("<Protocol><HeaderTypes><HeaderType name=\"H\" code=\"1\"/></HeaderTypes><DeviceMessageTypes><MessageType name=\"M\" header=\"H\" dataBytes=\"1\"><MessageField name=\"F\" type=\"UINT_16\"/></MessageType></DeviceMessageTypes></Protocol>")]
        [InlineData("{\"tags\":[],\"headerTypes\":[{\"name\":\"H\",\"code\":1}],\"responseTypes\":[{\"name\":\"M\",\"header\":\"H\",\"dataBytes\":1,\"fields\":[{\"name\":\"F\",\"type\":\"UINT_16\"}]}]}")]
        public void TooSmallDataBytesFailsRead(string text)
        {
            // Chooses the reader by the first character: XML for '<', JSON otherwise.
            ProtocolDefinition Read(string s) => (s[0] == '<' ? (IProtocolDefinitionReader)new XmlProtocolDefinitionReader() : new JsonProtocolDefinitionReader())
                .Read(new MemoryStream(Encoding.UTF8.GetBytes(s)));

            // Each text declares one data byte for a UINT_16 field, which needs two. Assert.Throws
            // matches the exact type, so the readers throw Exception itself.
            var e = Assert.Throws<Exception>(() => Read(text));
            Assert.Contains("need 2", e.Message);
        }

        [Fact]
        public void DataLengthFieldMustBeInteger()
        {
            // A data length specifier must be an integer type: combining it with FLOAT_32 throws,
            // while the UINT_8 form is one byte long.
            Assert.Throws<ArgumentException>(() => new PayloadField("LENGTH", MessageDataType.FLOAT_32 | MessageDataType.DATA_LENGTH_SPECIFIER));
            Assert.Equal(1u, new PayloadField("LENGTH", MessageDataType.UINT_8_DATA_LENGTH_SPECIFIER).type.ByteLength());
        }
    }
}
