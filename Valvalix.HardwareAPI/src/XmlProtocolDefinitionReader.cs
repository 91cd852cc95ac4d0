/*
 * Parses a protocol definition from XML into a ProtocolDefinition. Read walks the Protocol root's
 * sections in document order and hands each parsed item to a ProtocolDefinitionBuilder, while
 * keeping name-keyed lookups of header types, payload types and message types so later sections
 * can refer back to earlier ones. Because lookups only see what has been read so far, header types
 * must precede the message types and payloads that use them, and message types must precede the
 * usage patterns that name them. All lookups are reset at the start of each Read, so one instance
 * can read several streams in turn.
 */
using System.Collections.Generic;
using Valvalix.IO;
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace Valvalix.HardwareAPI.Protocol
{
    public class XmlProtocolDefinitionReader : IProtocolDefinitionReader
    {
        /// <summary>
        /// Collects items as they are parsed; Read asks it for the finished definition.
        /// </summary>
        private ProtocolDefinitionBuilder m_Builder;
        /// <summary>
        /// Scratch buffer reused by ReadMessageFields; its contents are copied out before each
        /// return.
        /// </summary>
        private List<PayloadField> m_MessageFields;
        private Dictionary<(string, CommunicationType), Tag> m_Tags;
        private Dictionary<string, HeaderType> m_HeaderTypes;
        private Dictionary<string, PayloadType> m_PayloadTypes;
        /// <summary>
        /// Maps a message's full header path, outermost group first, to the message; usage patterns
        /// look messages up here.
        /// </summary>
        private Dictionary<HeaderType[], MessageType> m_HostMessageTypes;
        private Dictionary<HeaderType[], MessageType> m_DeviceMessageTypes;

        public XmlProtocolDefinitionReader()
        {
            // Usage pattern lookups build fresh header arrays, so both message dictionaries rely
            // on this comparer to match keys.
            var comparer = new HeaderTypeArrayComparer();
            m_Builder = new ProtocolDefinitionBuilder();
            m_MessageFields = new List<PayloadField>();
            m_Tags = new Dictionary<(string, CommunicationType), Tag>();
            m_HeaderTypes = new Dictionary<string, HeaderType>();
            m_PayloadTypes = new Dictionary<string, PayloadType>();
            m_HostMessageTypes = new Dictionary<HeaderType[], MessageType>(comparer);
            m_DeviceMessageTypes = new Dictionary<HeaderType[], MessageType>(comparer);
        }

        /// <summary>
        /// Reads MessageField children of element. A child needs both name and type to count; any
        /// other child is skipped. A type name Enum.Parse does not know, or a discard value that is
        /// not a boolean, throws. Because the loop casts every child node to XmlElement, a comment
        /// or text node among the children throws InvalidCastException.
        /// </summary>
        private PayloadField[] ReadMessageFields(XmlElement element)
        {
            if (element.ChildNodes.Count > 0)
            {
                m_MessageFields.Clear();
                
                foreach (XmlElement childNode in element.ChildNodes)
                {
                    if (childNode.Name == "MessageField" && childNode.HasAttribute("name"))
                    {
                        var fieldName = childNode.GetAttribute("name");
                        if (childNode.HasAttribute("type"))
                        {
                            var dataType = (MessageDataType)Enum.Parse(typeof(MessageDataType), childNode.GetAttribute("type"));
                            var discard = false;
                            if (childNode.HasAttribute("discard"))
                            {
                                discard = bool.Parse(childNode.GetAttribute("discard"));
                            }
                            var messageField = new PayloadField(fieldName, dataType, discard);
                            m_MessageFields.Add(messageField);
                        }
                    }
                }

                // ToArray copies the buffer, so the next call's Clear cannot alter the returned
                // fields.
                return m_MessageFields.ToArray();
            }
                

            return new PayloadField[0];
        }

        /// <summary>
        /// Splits the tags attribute on commas and trims each part, so tags="a, b" gives [a, b]; a
        /// missing attribute gives an empty list.
        /// </summary>
        private List<string> ReadTags(XmlElement element)
        {
            var tags = new List<string>();
            if (element.HasAttribute("tags"))
            {
                tags.AddRange(element.GetAttribute("tags").Split(',').Select(x => x.Trim()));
            }

            return tags;
        }

        /// <summary>
        /// Builds one usage pattern from sends, a single slash-separated header path, and receives,
        /// a comma-separated list of such paths. Each path segment is a header type name, resolved
        /// and then matched to a message read earlier; an unknown name or path throws
        /// KeyNotFoundException.
        /// </summary>
        private void ReadUsagePattern(XmlElement usagePatternElement, Action<UsagePattern> add)
        {
            MessageType hostMessageType;
            if (usagePatternElement.HasAttribute("sends"))
            {
                // For sends="A/B" this looks up header types A and B, then the host message whose
                // group has header A and whose own header is B.
                var fullHeaderArray = usagePatternElement
                    .GetAttribute("sends")
                    .Split('/')
                    .Select(x => m_HeaderTypes[x])
                    .ToArray();

                hostMessageType = m_HostMessageTypes[fullHeaderArray];
            }
            else
            {
                hostMessageType = null;
            }

            var deviceMessageTypes = new List<MessageType>();
            if (usagePatternElement.HasAttribute("receives"))
            {
                // Each path is trimmed before splitting, so the writer's ", " separator reads
                // back.
                foreach (var deviceFullHeaderPath in usagePatternElement.GetAttribute("receives").Split(','))
                {
                    var fullHeaderArray = deviceFullHeaderPath
                        .Trim()
                        .Split('/')
                        .Select(x => m_HeaderTypes[x])
                        .ToArray();
                    deviceMessageTypes.Add(m_DeviceMessageTypes[fullHeaderArray]);
                }
            }

            var tags = ReadTags(usagePatternElement);

            UsagePattern usagePattern;
            // Without sends only the first received message type is used, and an element with
            // neither attribute makes deviceMessageTypes[0] throw ArgumentOutOfRangeException.
            if (hostMessageType == null)
            {
                usagePattern = UsagePattern.ArbitraryReceive(deviceMessageTypes[0], tags);
            }
            else
            {
                // The number of received types picks the pattern: none gives SendOnly, one
                // SendReceive, two or more IndeterminateSendReceive over all of them.
                switch (deviceMessageTypes.Count)
                {
                    case 0:
                        usagePattern = UsagePattern.SendOnly(hostMessageType, tags);
                        break;
                    case 1:
                        usagePattern = UsagePattern.SendReceive(hostMessageType, deviceMessageTypes[0], tags);
                        break;
                    default:
                        usagePattern = UsagePattern.IndeterminateSendReceive(hostMessageType, deviceMessageTypes.ToArray(), tags);
                        break;
                }
            }

            add(usagePattern);
        }

        /// <summary>
        /// A Tag element is kept only when name is present, type parses as a CommunicationType and
        /// buffer parses as an int; otherwise it is skipped silently. A missing buffer attribute
        /// reads as an empty string, which fails the parse.
        /// </summary>
        private void ReadTag(XmlElement headerTypeElement, Action<Tag> add)
        {
            if (headerTypeElement.HasAttribute("name"))
            {
                var name = headerTypeElement.GetAttribute("name");
                if (headerTypeElement.HasAttribute("type") && Enum.TryParse(headerTypeElement.GetAttribute("type"), out CommunicationType type) &&
                    int.TryParse(headerTypeElement.GetAttribute("buffer"), out var bufferLength))
                {
                    var tag = new Tag(name, type, bufferLength);
                    // Two tags with the same name and communication type make Dictionary.Add
                    // throw.
                    m_Tags.Add((name, type), tag);
                    add(tag);
                }
            }
        }

        /// <summary>
        /// Requires name and code attributes; an element lacking either is skipped. A duplicate
        /// name makes Dictionary.Add throw, since later lookups are by name.
        /// </summary>
        private void ReadHeaderType(XmlElement headerTypeElement, Action<HeaderType> add)
        {
            if (headerTypeElement.HasAttribute("name"))
            {
                var name = headerTypeElement.GetAttribute("name");
                if (headerTypeElement.HasAttribute("code"))
                {
                    var codeStr = headerTypeElement.GetAttribute("code");
                    byte code;
                    // The code may be hex, binary or decimal. Any x means hex, where
                    // Convert.ToByte accepts a 0x prefix: "0x1F" gives 31, and the writer's
                    // "0x001F" reads back the same. Otherwise any b means binary after removing
                    // "0b": "0b101" gives 5. Else "200" parses as decimal 200. A value above 255
                    // throws OverflowException.
                    if (codeStr.Contains('x'))
                    {
                        code = Convert.ToByte(codeStr, 16);
                    } else if (codeStr.Contains('b'))
                    {
                        code = Convert.ToByte(codeStr.Replace("0b", string.Empty), 2);
                    }
                    else
                    {
                        code = byte.Parse(codeStr);
                    }

                    var tags = ReadTags(headerTypeElement);

                    var headerType = new HeaderType(name, code, tags);
                    m_HeaderTypes.Add(name, headerType);
                    add(headerType);
                }
            }
        }

        /// <summary>
        /// A PayloadType element needs only a name; its MessageField children become the fields,
        /// and a duplicate name throws.
        /// </summary>
        private void ReadPayloadType(XmlElement payloadTypeElement, Action<PayloadType> add)
        {
            if (payloadTypeElement.HasAttribute("name"))
            {
                var payloadName = payloadTypeElement.GetAttribute("name");
                var messageFields = ReadMessageFields(payloadTypeElement);
                    

                var payload = new PayloadType(payloadName, new PayloadFieldCollection(messageFields));
                m_PayloadTypes.Add(payloadName, payload);
                add(payload);
            }
        }

        /// <summary>
        /// Parses one message type under the given group, or under none at top level. Elements
        /// without name or header are skipped, but a header name not yet read throws. The message
        /// gets either a payload defined earlier or its own inline fields with padding, never both;
        /// padding is read in both cases but only passed on for inline fields.
        /// </summary>
        private void ReadMessageType(XmlElement messageTypeElement, Action<MessageType> add, MessageTypeGroup group)
        {
            if (messageTypeElement.HasAttribute("name"))
            {
                var messageName = messageTypeElement.GetAttribute("name");
                if (messageTypeElement.HasAttribute("header"))
                {
                    var headerName = messageTypeElement.GetAttribute("header");
                    if (m_HeaderTypes.TryGetValue(headerName, out var headerType))
                    {
                        var checkLength = false;
                        // dataBytes is optional; when given it is checked against the message's
                        // fixed data size once the message is built.
                        var messageLength = 0u;
                        if (messageTypeElement.HasAttribute("dataBytes"))
                        {
                            checkLength = true;
                            messageLength = uint.Parse(messageTypeElement.GetAttribute("dataBytes"));
                        }

                        var padding = 0u;
                        if (messageTypeElement.HasAttribute("padding"))
                        {
                            padding = uint.Parse(messageTypeElement.GetAttribute("padding"));
                        }

                        var tags = ReadTags(messageTypeElement);
                        var messageFields = ReadMessageFields(messageTypeElement);

                        MessageType messageType;
                        if (messageTypeElement.HasAttribute("payload"))
                        {

                            if (messageFields.Length > 0)
                            {
                                throw new NotSupportedException("A message type cannot define both a payload and custom fields.");
                            }
                            
                            var payloadName = messageTypeElement.GetAttribute("payload");

                            if (m_PayloadTypes.TryGetValue(payloadName, out var payloadType))
                            {
                                messageType = new MessageType(group, messageName, headerType, tags, payloadType);
                            }
                            else
                            {
                                throw new Exception($"Payload '{payloadName}' not defined.");
                            }
                        }
                        else
                        {
                            messageType = new MessageType(
                                group, 
                                messageName, 
                                headerType, 
                                tags,
                                padding, 
                                messageFields);
                        }

                        if (checkLength)
                        {
                            // The check runs after construction because fixedDataBytes comes from
                            // the built MessageType.
                            Assert.MessageLengthIsSufficient(messageType.fixedDataBytes, (int)messageLength, "Message");
                        }
                        add(messageType);
                        return;
                    }
                    else
                    {
                        throw new Exception($"Header '{headerName}' not defined.");
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches each child by element name; groups recurse with the current group as parent,
        /// and any other name is ignored.
        /// </summary>
        private void ReadMessageTypes(XmlElement element, Action<MessageType> add, MessageTypeGroup group)
        {
            foreach (XmlElement childNode in element.ChildNodes)
            {
                switch (childNode.Name)
                {
                    case "MessageType":
                        ReadMessageType(childNode, add, group);
                        break;
                    case "MessageTypeGroup":
                        ReadMessageTypeGroup(childNode, add, group);
                        break;
                            
                }
            }
        }

        /// <summary>
        /// Opens a nested group chained to the enclosing one. A group whose header is missing or
        /// not yet defined is skipped together with every message inside it, without error.
        /// </summary>
        private void ReadMessageTypeGroup(XmlElement groupElement, Action<MessageType> add, MessageTypeGroup group)
        {
            if (groupElement.HasAttribute("header"))
            {
                var headerLabel = groupElement.GetAttribute("header");
                if (m_HeaderTypes.TryGetValue(headerLabel, out var headerType))
                {
                    group = new MessageTypeGroup(group, headerType);
                    ReadMessageTypes(groupElement, add, group);
                }
            }
        }

        /// <summary>
        /// Only Tag children count here; this overload differs from ReadTags(XmlElement), which
        /// reads a tags attribute.
        /// </summary>
        private void ReadTags(XmlElement element, Action<Tag> add)
        {
            foreach (XmlElement child in element.ChildNodes)
            {
                if (child.Name == "Tag")
                {
                    ReadTag(child, add);
                }
            }
        }

        private void ReadHeaderTypes(XmlElement element, Action<HeaderType> add)
        {
            foreach (XmlElement child in element.ChildNodes)
            {
                if (child.Name == "HeaderType")
                {
                    ReadHeaderType(child, add);
                }
            }
        }

        private void ReadPayloadTypes(XmlElement element, Action<PayloadType> add)
        {
            foreach (XmlElement child in element.ChildNodes)
            {
                if (child.Name == "PayloadType")
                {
                    ReadPayloadType(child, add);
                }
            }
        }

        private void ReadUsagePatterns(XmlElement element, Action<UsagePattern> add)
        {
            foreach (XmlElement child in element.ChildNodes)
            {
                if (child.Name == "UsagePattern")
                {
                    ReadUsagePattern(child, add);
                }
            }
        }

        public ProtocolDefinition Read(in Stream stream)
        {
            // Clears the lookups from any earlier Read so names from a previous stream cannot
            // resolve here; m_MessageFields is cleared by ReadMessageFields itself.
            m_Builder.Clear();
            m_Tags.Clear();
            m_HeaderTypes.Clear();
            m_PayloadTypes.Clear();
            m_HostMessageTypes.Clear();
            m_DeviceMessageTypes.Clear();
            var xmlDocument = new XmlDocument();
            // With no resolver, external entities and DTDs referenced by the document are not
            // fetched.
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(stream);
            // A root other than Protocol passes nothing to the builder before its result is
            // returned.
            if (xmlDocument.DocumentElement is XmlElement rootElement && rootElement.Name == "Protocol")
            {
                // Sections are handled in document order and any section may repeat; unknown
                // section names are ignored.
                foreach (XmlElement child in rootElement.ChildNodes)
                {
                    switch (child.Name)
                    {
                        case "Tags":
                            ReadTags(child, m_Builder.AddTag);
                            break;
                        case "HeaderTypes":
                            ReadHeaderTypes(child, m_Builder.AddHeaderType);
                            break;
                        case "PayloadTypes":
                            ReadPayloadTypes(child, m_Builder.AddPayloadType);
                            break;
                        case "HostMessageTypes":
                            // Top-level messages start with a null group. Each message is indexed
                            // by its full header path before going to the builder; two messages
                            // with the same path make Add throw.
                            ReadMessageTypes(child, m => { m_HostMessageTypes.Add(m.GetFullHeaderTypeArray(), m); m_Builder.AddHostMessageType(m);}, null);
                            break;
                        case "DeviceMessageTypes":
                            ReadMessageTypes(child, m => { m_DeviceMessageTypes.Add(m.GetFullHeaderTypeArray(), m); m_Builder.AddDeviceMessageType(m);}, null);
                            break;
                        case "UsagePatterns":
                            ReadUsagePatterns(child, m_Builder.AddUsagePattern);
                            break;
                    }
                }
            }
            
            return m_Builder.GetProtocolDefinition();
        }

    }
}
