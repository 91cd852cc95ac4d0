/*
 * Serializes a ProtocolDefinition to two-space indented JSON in the layout
 * JsonProtocolDefinitionReader parses. Message types are written through a MessageTypeTree: each
 * group opens a header/elements object, its messages are written inside it, and the object is
 * closed afterwards, so the nesting in the JSON mirrors each message's header path. Usage patterns
 * refer to their messages by header-name path rather than by message name, which is the key the
 * reader resolves them with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Valvalix.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Valvalix.HardwareAPI.Protocol
{
	/// <summary>
	/// Empty collections and zero values are left out of the output rather than written as empty
	/// properties, except the tags, headerTypes and responseTypes sections, which the reader needs.
	/// </summary>
	public class JsonProtocolDefinitionWriter : IProtocolDefinitionWriter, IStreamWriter<ProtocolDefinition>
	{
		private void WriteTags(JsonWriter jsonWriter, IReadOnlyList<string> tags)
		{
			// An empty tag list writes nothing, and the reader treats a missing "tags" key as
			// empty.
			if (tags.Count <= 0)
				return;

			jsonWriter.WritePropertyName("tags");
			jsonWriter.WriteStartArray();

			foreach (string tag in tags)
				jsonWriter.WriteValue(tag);

			jsonWriter.WriteEndArray();
		}

		private void WriteTag(JsonWriter jsonWriter, Tag tag)
		{
			jsonWriter.WriteStartObject();

			jsonWriter.WritePropertyName("name");
			jsonWriter.WriteValue(tag.name);

			jsonWriter.WritePropertyName("type");
			// The enum member name is written so that the reader's Enum.TryParse can map it back.
			jsonWriter.WriteValue(tag.communicationType.ToString());

			jsonWriter.WritePropertyName("buffer");
			jsonWriter.WriteValue(tag.bufferLength);

			jsonWriter.WriteEndObject();
		}

		private void WriteHeaderType(JsonWriter jsonWriter, HeaderType headerType)
		{
			jsonWriter.WriteStartObject();

			jsonWriter.WritePropertyName("name");
			jsonWriter.WriteValue(headerType.name);

			jsonWriter.WritePropertyName("code");
			jsonWriter.WriteValue(headerType.code);

			WriteTags(jsonWriter, headerType.tags);

			jsonWriter.WriteEndObject();
		}

		private void WriteUsagePattern(JsonWriter jsonWriter, UsagePattern usagePattern)
		{
			jsonWriter.WriteStartObject();

			if (usagePattern.hostMessageType != null)
			{
				jsonWriter.WritePropertyName("sends");
				// The path is written outer to inner, for example ["A","B"] for message B inside
				// group A.
				new JArray(usagePattern.hostMessageType.GetFullHeaderTypeArray().Select(x => x.name)).WriteTo(jsonWriter);
			}

			if (usagePattern.deviceMessageTypes.Count > 0)
			{
				// Each receive is written as its header path, an array of header names.
				jsonWriter.WritePropertyName("receives");
				new JArray(usagePattern.deviceMessageTypes.Select(m => new JArray(m.GetFullHeaderTypeArray().Select(x => x.name)))).WriteTo(jsonWriter);
			}

			WriteTags(jsonWriter, usagePattern.tags);

			jsonWriter.WriteEndObject();
		}

		private void WriteFieldsArrayProperty(JsonWriter jsonWriter, PayloadFieldCollection fields)
		{
			jsonWriter.WritePropertyName("fields");
			jsonWriter.WriteStartArray();
			foreach (var arg in fields)
			{
				jsonWriter.WriteStartObject();

				jsonWriter.WritePropertyName("name");
				jsonWriter.WriteValue(arg.name);

				jsonWriter.WritePropertyName("type");
				// MessageDataType is written by name to match the reader's Enum.Parse.
				jsonWriter.WriteValue(arg.type.ToString());

				if (arg.discard)
				{
					jsonWriter.WritePropertyName("discard");
					jsonWriter.WriteValue(true);
				}

				jsonWriter.WriteEndObject();
			}

			jsonWriter.WriteEndArray();
		}
		
		private void WritePayloadType(JsonWriter jsonWriter, PayloadType payloadType)
		{
			jsonWriter.WriteStartObject();

			jsonWriter.WritePropertyName("name");
			jsonWriter.WriteValue(payloadType.name);

			if (payloadType.fields.Count > 0)
				WriteFieldsArrayProperty(jsonWriter, payloadType.fields);

			jsonWriter.WriteEndObject();
		}

		private void WriteMessageType(JsonWriter jsonWriter, MessageType messageType)
		{
			jsonWriter.WriteStartObject();

			jsonWriter.WritePropertyName("name");
			jsonWriter.WriteValue(messageType.name);

			jsonWriter.WritePropertyName("header");
			jsonWriter.WriteValue(messageType.headerType.name);

			WriteTags(jsonWriter, messageType.tags);

			// Zero is left out. The reader only checks a written dataBytes value against the
			// length it recomputes from the fields.
			if (messageType.fixedDataBytes > 0)
			{
				jsonWriter.WritePropertyName("dataBytes");
				jsonWriter.WriteValue(messageType.fixedDataBytes);
			}

			if (messageType.padding > 0)
			{
				jsonWriter.WritePropertyName("padding");
				jsonWriter.WriteValue(messageType.padding);
			}

			// If payloadType is null, the lifted comparison null > 0 is false and no fields are
			// written.
			if (messageType.payloadType?.fields.Count > 0)
				WriteFieldsArrayProperty(jsonWriter, messageType.payloadType.fields);

			jsonWriter.WriteEndObject();
		}

		private void WriteMessageTypeTree(JsonWriter jsonWriter, MessageTypeTree messageTypeTree)
		{
			// Traverse takes three callbacks: entering a group opens an object and its elements
			// array, each message is written in place, and leaving a group closes both.
			messageTypeTree.Traverse(messageTypeGroup =>
				{
					jsonWriter.WriteStartObject();

					jsonWriter.WritePropertyName("header");
					jsonWriter.WriteValue(messageTypeGroup.headerType.name);

					jsonWriter.WritePropertyName("elements");
					jsonWriter.WriteStartArray();
				},
				messageType => { WriteMessageType(jsonWriter, messageType); },
				() =>
				{
					jsonWriter.WriteEndArray();
					jsonWriter.WriteEndObject();
				});
		}

		public void Write(in ProtocolDefinition protocol, in System.IO.Stream stream)
		{
			// Disposing the writer flushes the output and also closes the caller's stream.
			using (var jsonWriter = new JsonTextWriter(new StreamWriter(stream)))
			{
				jsonWriter.Indentation = 2;
				jsonWriter.IndentChar = ' ';
				jsonWriter.Formatting = Formatting.Indented;

				jsonWriter.WriteStartObject();

				{
					jsonWriter.WritePropertyName("tags");
					jsonWriter.WriteStartArray();

					foreach (var tag in protocol.tags)
					{
						WriteTag(jsonWriter, tag);
					}

					jsonWriter.WriteEndArray();
				}

				{
					jsonWriter.WritePropertyName("headerTypes");
					jsonWriter.WriteStartArray();

					foreach (var headerType in protocol.headerTypes)
					{
						WriteHeaderType(jsonWriter, headerType);
					}

					jsonWriter.WriteEndArray();
				}

				// requestTypes is omitted when there are no host messages, which the reader's null
				// check allows.
				if (protocol.hostMessageTypes.Count > 0)
				{
					var messageTypeTree = new MessageTypeTree(protocol.hostMessageTypes);

					jsonWriter.WritePropertyName("requestTypes");
					jsonWriter.WriteStartArray();

					WriteMessageTypeTree(jsonWriter, messageTypeTree);

					jsonWriter.WriteEndArray();
				}

				{
					// responseTypes is always written, even when empty, because the reader
					// iterates it without a null check.
					var messageTypeTree = new MessageTypeTree(protocol.deviceMessageTypes);

					jsonWriter.WritePropertyName("responseTypes");
					jsonWriter.WriteStartArray();

					WriteMessageTypeTree(jsonWriter, messageTypeTree);

					jsonWriter.WriteEndArray();
				}

				// usagePatterns is optional on both sides, so it is left out when empty.
				if (protocol.usagePatterns.Count > 0)
				{
					jsonWriter.WritePropertyName("usagePatterns");
					jsonWriter.WriteStartArray();

					foreach (var usagePattern in protocol.usagePatterns) 
						WriteUsagePattern(jsonWriter, usagePattern);

					jsonWriter.WriteEndArray();
				}

				jsonWriter.WriteEndObject();
			}
		}

		void IStreamWriter<ProtocolDefinition>.Write(in ProtocolDefinition data, in System.IO.Stream stream) => Write(in data, in stream);
	}
}
