/*
 * Writes a ProtocolDefinition as XML in the layout XmlProtocolDefinitionReader parses. Write emits
 * one section per non-empty list, in the order the reader needs: tags, header types and payload
 * types first, then host and device message types, then usage patterns. Message types are
 * regrouped through a MessageTypeTree so nested groups become nested MessageTypeGroup elements,
 * and usage patterns name messages by their slash-joined header paths.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Valvalix.HardwareAPI.Protocol
{
    public class XmlProtocolDefinitionWriter : IProtocolDefinitionWriter
    {
        /// <summary>
        /// Tags are joined with ", "; the reader splits on commas and trims, so the list reads back
        /// unchanged. An empty list writes no attribute.
        /// </summary>
        private void AppendTags(XmlElement element, IReadOnlyList<string> tags)
        {
            if (tags.Count > 0)
            {
                element.SetAttribute("tags", string.Join(", ", tags));
            }
        }
        
        private void CreateTagNode(XmlDocument document, Tag tag, XmlElement parentElement)
        {
            var element = document.CreateElement("Tag");
            element.SetAttribute("name", tag.name);
            element.SetAttribute("type", $"{tag.communicationType}");
            element.SetAttribute("buffer", $"{tag.bufferLength}");
            parentElement.AppendChild(element);
        }

        private void CreateHeaderTypeNode(XmlDocument document, HeaderType headerType, XmlElement parentElement)
        {
            var element = document.CreateElement("HeaderType");
            element.SetAttribute("name", headerType.name);
            // The code is written as four-digit hex, so code 31 becomes "0x001F", which the reader
            // parses as hex because it contains an x.
            element.SetAttribute("code", $"0x{headerType.code:X4}");
            AppendTags(element, headerType.tags);
            parentElement.AppendChild(element);
        }

        /// <summary>
        /// Each field becomes a MessageField child; discard is written only when true, since the
        /// reader defaults it to false.
        /// </summary>
        private void CreateFieldNodes(XmlDocument document, PayloadFieldCollection fields, XmlElement parentElement)
        {
            foreach (var field in fields)
            {
                var fieldElement = document.CreateElement("MessageField");
                fieldElement.SetAttribute("name", field.name);
                fieldElement.SetAttribute("type", field.type.ToString());
                if (field.discard)
                {
                    fieldElement.SetAttribute("discard", "true");
                }
                parentElement.AppendChild(fieldElement);
            }
        }
        
        private void CreatePayloadTypeNode(XmlDocument document, PayloadType payloadType, XmlElement parentElement)
        {
            var element = document.CreateElement("PayloadType");
            element.SetAttribute("name", payloadType.name);
            CreateFieldNodes(document, payloadType.fields, element);
            parentElement.AppendChild(element);
        }
        
        /// <summary>
        /// A payload's fields are written inline as MessageField children, not as a payload
        /// attribute naming the PayloadType.
        /// </summary>
        private void CreateMessageTypeNode(XmlDocument document, MessageType messageType, XmlElement parentElement)
        {
            var element = document.CreateElement("MessageType");
            element.SetAttribute("name", messageType.name);
            element.SetAttribute("header", messageType.headerType.name);
            // padding and dataBytes are written only when above zero, both being optional on read.
            if (messageType.padding > 0)
            {
                element.SetAttribute("padding", $"{messageType.padding}");
            }

            if (messageType.fixedDataBytes > 0)
            {
                // Writing fixedDataBytes as dataBytes makes the reader run its length check
                // against the same value.
                element.SetAttribute("dataBytes", $"{messageType.fixedDataBytes}");
            }
            AppendTags(element, messageType.tags);
            // A null payloadType falls back to the default collection, which writes no field
            // children.
            CreateFieldNodes(document, messageType.payloadType?.fields ?? default, element);
            parentElement.AppendChild(element);
        }

        /// <summary>
        /// sends is omitted when no host message type is set, and receives when there are no device
        /// message types; several device types are joined with ", ", which the reader trims after
        /// splitting.
        /// </summary>
        private void CreateUsagePatternNode(XmlDocument document, UsagePattern usagePattern, XmlElement parentElement)
        {
            var element = document.CreateElement("UsagePattern");
            if (usagePattern.hostMessageType != null)
            {
                element.SetAttribute("sends", usagePattern.hostMessageType.GetFullHeaderTypeString());
            }

            if (usagePattern.deviceMessageTypes.Count > 0)
            {
                if (usagePattern.deviceMessageTypes.Count > 1)
                {
                    element.SetAttribute("receives", string.Join(", ", usagePattern.deviceMessageTypes.Select(x => x.GetFullHeaderTypeString())));
                }
                else
                {
                    element.SetAttribute("receives", usagePattern.deviceMessageTypes[0].GetFullHeaderTypeString());
                }
            }
            AppendTags(element, usagePattern.tags);
            parentElement.AppendChild(element);
        }

        /// <summary>
        /// Mirrors the tree in XML using a stack of open elements: beginning a group appends its
        /// element to the current top and pushes it, each message is appended to the top, and
        /// ending a group pops back to the parent. The bottom entry is the section element itself.
        /// </summary>
        private void WriteMessageTypeTree(XmlDocument document, XmlElement parentElement, MessageTypeTree tree)
        {
            var parentElementStack = new Stack<XmlElement>();
            parentElementStack.Push(parentElement);

            tree.Traverse(
                messageTypeGroup =>
                {
                    var childElement = document.CreateElement("MessageTypeGroup");
                    childElement.SetAttribute("header", messageTypeGroup.headerType.name);
                    parentElementStack.Peek().AppendChild(childElement);
                    parentElementStack.Push(childElement);
                },
                messageType =>
                {
                    CreateMessageTypeNode(document, messageType, parentElementStack.Peek());
                },
                () =>
                {
                    parentElementStack.Pop();
                });

        }

        /// <summary>
        /// Sections are appended to the Protocol element only when their list has entries, so an
        /// empty definition saves a bare root.
        /// </summary>
        public void Write(in ProtocolDefinition protocol, in Stream stream)
        {
            var document = new XmlDocument();
            var protocolElement = document.CreateElement("Protocol");

            if (protocol.tags.Count > 0)
            {
                var node = document.CreateElement("Tags");
                foreach(var tag in protocol.tags) CreateTagNode(document, tag, node);
                protocolElement.AppendChild(node);
            }

            if (protocol.headerTypes.Count > 0)
            {
                var node = document.CreateElement("HeaderTypes");
                foreach(var headerType in protocol.headerTypes) CreateHeaderTypeNode(document, headerType, node);
                protocolElement.AppendChild(node);
            }
            
            if (protocol.payloadTypes.Count > 0)
            {
                var node = document.CreateElement("PayloadTypes");
                foreach(var payloadType in protocol.payloadTypes) CreatePayloadTypeNode(document, payloadType, node);
                protocolElement.AppendChild(node);
            }

            if (protocol.hostMessageTypes.Count > 0)
            {
                // Building the tree throws if two messages clash on a header path, so such a
                // definition cannot be written.
                var tree = new MessageTypeTree(protocol.hostMessageTypes);
                var node = document.CreateElement("HostMessageTypes");
                WriteMessageTypeTree(document, node, tree);  
                protocolElement.AppendChild(node);
            }
            
            if (protocol.deviceMessageTypes.Count > 0)
            {
                var tree = new MessageTypeTree(protocol.deviceMessageTypes);
                var node = document.CreateElement("DeviceMessageTypes");
                WriteMessageTypeTree(document, node, tree);  
                protocolElement.AppendChild(node);
            }

            if (protocol.usagePatterns.Count > 0)
            {
                var node = document.CreateElement("UsagePatterns");
                foreach(var usagePattern in protocol.usagePatterns) CreateUsagePatternNode(document, usagePattern, node);
                protocolElement.AppendChild(node);
            }

            document.AppendChild(protocolElement);
            // Nothing is written to the stream until the whole document is built.
            document.Save(stream);
        }
    }
}
