/*
 * Builds a ProtocolDefinition from a JSON document through a ProtocolDefinitionBuilder that the
 * reader owns. Read handles the sections in a fixed order: tags, headerTypes, requestTypes,
 * responseTypes, then usagePatterns. That order matters because each section resolves names
 * registered by the sections before it. Header types are looked up by name, and request and
 * response message types are stored under their full header path, which is how usage patterns
 * refer to them. All lookup state lives in fields and is cleared at the start of each Read, so one
 * instance can be reused, but only for one read at a time.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Valvalix.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Valvalix.HardwareAPI.Protocol
{
	public class JsonProtocolDefinitionReader : IProtocolDefinitionReader, IStreamReader<ProtocolDefinition>
	{
		private ProtocolDefinitionBuilder m_Builder;

		/// <summary>
		/// A scratch list reused by every call to ReadMessageFields; ToArray gives each message
		/// type its own copy.
		/// </summary>
		private List<PayloadField> m_MessageArgs;
		/// <summary>
		/// Keyed by tag name together with its communication type, so the same name with two
		/// different types is allowed.
		/// </summary>
		private Dictionary<(string, CommunicationType), Tag> m_Tags;
		private Dictionary<string, HeaderType> m_HeaderTypes;
		/// <summary>
		/// Keyed by header-path arrays. The comparer is needed because GetMessageType looks entries
		/// up with freshly built arrays, and default reference equality would never match those.
		/// </summary>
		private Dictionary<HeaderType[], MessageType> m_RequestTypes;
		private Dictionary<HeaderType[], MessageType> m_ResponseTypes;

		public JsonProtocolDefinitionReader()
		{
			m_Builder = new ProtocolDefinitionBuilder();
			m_MessageArgs = new List<PayloadField>();
			m_Tags = new Dictionary<(string, CommunicationType), Tag>();
			m_HeaderTypes = new Dictionary<string, HeaderType>();
			m_RequestTypes = new Dictionary<HeaderType[], MessageType>(new HeaderTypeArrayComparer());
			m_ResponseTypes = new Dictionary<HeaderType[], MessageType>(new HeaderTypeArrayComparer());
		}

		private PayloadField[] ReadMessageFields(JObject scopeJObject)
		{
			// A message type with no "fields" key gets an empty array instead of null.
			if (!scopeJObject.ContainsKey("fields")) return new PayloadField[0];
			var jArgs = (JArray)scopeJObject["fields"];
			m_MessageArgs.Clear();
			foreach (var t in jArgs)
			{
				var jsonMessageArg = (JObject)t;
				var jName = (JValue)jsonMessageArg["name"];
				var jType = (JValue)jsonMessageArg["type"];
				var argName = (string)jName.Value;
				// Enum.Parse throws if the type string is not a MessageDataType member name.
				var argType = (MessageDataType)System.Enum.Parse(typeof(MessageDataType), (string)jType.Value);
				var discard = false;
				if (jsonMessageArg.ContainsKey("discard"))
				{
					// Discard defaults to false when the key is absent, which is why the writer
					// only emits it when it is true.
					discard = (bool)(JValue)jsonMessageArg["discard"];
				}
				var arg = new PayloadField(argName, argType, discard);
				m_MessageArgs.Add(arg);
			}
			return m_MessageArgs.ToArray();
		}

		private List<string> ReadTagsArray(JObject parentObject)
		{
			var tags = new List<string>();
			if (parentObject.ContainsKey("tags"))
			{
				var jTags = (JArray)parentObject["tags"];
				tags.AddRange(jTags.Select(x => (string)((JValue)x).Value));
			}
			return tags;
		}

		private void ReadTag(JObject tagObject, System.Action<Tag> add)
		{
			var jName = (JValue)tagObject["name"];
			var jType = (JValue)tagObject["type"];
			var jBuffer = (JValue)tagObject["buffer"];
			var tagName = (string)jName.Value;
			// A tag is added only if its type parses as a CommunicationType and its buffer parses
			// as an int. Otherwise it is dropped without an error.
			if (System.Enum.TryParse((string)jType.Value, out CommunicationType tagType) && int.TryParse((string)jBuffer, out int tagBuffer))
			{
				var tag = new Tag(tagName, tagType, tagBuffer);
				// Dictionary.Add throws on a duplicate (name, type) pair, and it does so before
				// the tag reaches the builder.
				m_Tags.Add((tagName, tagType), tag);
				add(tag);
			}
		}

		private void ReadHeaderType(JObject headerTypeObject, System.Action<HeaderType> add)
		{
			var nameJValue = (JValue)headerTypeObject["name"];
			var codeJValue = (JValue)headerTypeObject["code"];
			var name = (string)nameJValue.Value;
			// A JSON integer outside 0–255, such as 300, makes Convert.ToByte throw an
			// OverflowException.
			var code = System.Convert.ToByte(codeJValue.Value);
			var tags = ReadTagsArray(headerTypeObject); 
			var headerType = new HeaderType(name, code, tags);
			// A duplicate header name throws here. This map is what message types and usage
			// patterns use later to resolve "header" strings.
			m_HeaderTypes.Add(name, headerType);
			add(headerType);
		}

		private void ReadUsagePattern(JObject usagePatternObject, System.Action<UsagePattern> add)
		{
			// Sends
			MessageType GetMessageType(JArray headerTypeJArray, Dictionary<HeaderType[], MessageType> dictionary)
			{
				List<string> headerNameArray = new();
				foreach (JValue jHeader in headerTypeJArray)
				{
					headerNameArray.Add((string)jHeader);
				}
				IEnumerable<HeaderType> headerTypes = headerNameArray.Select(n => m_HeaderTypes[n]);
				return dictionary[headerTypes.ToArray()];
			}

			MessageType sendMessageType;
			if (usagePatternObject.ContainsKey("sends"))
			{
				sendMessageType = GetMessageType((JArray)usagePatternObject["sends"], m_RequestTypes);
			}
			else
			{
				sendMessageType = null;
			}

			// Receives
			List<MessageType> receiveMessageTypes = new();
			if (usagePatternObject.ContainsKey("receives"))
			{
				foreach (JToken jToken in usagePatternObject["receives"])
				{
					receiveMessageTypes.Add(GetMessageType((JArray)jToken, m_ResponseTypes));
				}
			}

			// Tags
			var tags = ReadTagsArray(usagePatternObject);

			// Determine Exchange Style
			UsagePattern toAdd;
			// With no "sends", only the first receive becomes an arbitrary receive, and an empty
			// "receives" throws on index 0. Otherwise the receive count picks the style: zero
			// gives SendOnly, one gives SendReceive, and two or more, such as sends plus two
			// receives, give IndeterminateSendReceive.
			if (sendMessageType == null)
			{
				toAdd = UsagePattern.ArbitraryReceive(receiveMessageTypes[0], tags);
			}
			else if (receiveMessageTypes.Count == 0)
			{
				toAdd = UsagePattern.SendOnly(sendMessageType, tags);
			}
			else if (receiveMessageTypes.Count == 1)
			{
				toAdd = UsagePattern.SendReceive(sendMessageType, receiveMessageTypes[0], tags);
			}
			else // > 1
			{
				toAdd = UsagePattern.IndeterminateSendReceive(sendMessageType, receiveMessageTypes.ToArray(), tags);
			}

			// Add
			add(toAdd);
		}

		private void ReadMessageTypeGroup(JObject messageTypeGroupObject, System.Action<MessageType> add,
			MessageTypeGroup group)
		{
			var jHeader = (JValue)messageTypeGroupObject["header"];
			var header = (string)jHeader.Value;
			// If the header name is unknown, the whole group and everything nested in it are
			// skipped without an error.
			if (m_HeaderTypes.TryGetValue(header, out var headerType))
			{
				// The new group wraps the enclosing one, so the elements read inside it carry the
				// full header path, from outer to inner.
				group = new MessageTypeGroup(group, headerType);
				var jMessages = (JArray)messageTypeGroupObject["elements"];
				ReadMessageTypes(jMessages, add, group);
			}
		}

		private void ReadMessageType(JObject messageTypeObject, System.Action<MessageType> add, MessageTypeGroup group)
		{
			var jName = (JValue)messageTypeObject["name"];
			var jHeader = (JValue)messageTypeObject["header"];
			var paddingBytes = messageTypeObject.ContainsKey("padding")
				? (JValue)messageTypeObject["padding"]
				: null;
			var dataBytes = messageTypeObject.ContainsKey("dataBytes") ? (JValue)messageTypeObject["dataBytes"] : null;
			List<string> tags = ReadTagsArray(messageTypeObject);

			var name = (string)jName.Value;
			var header = (string)jHeader.Value;
			var dataBytesFixed = dataBytes == null ? null : (uint?)System.Convert.ToUInt32(dataBytes.Value);
			// Padding defaults to 0 when absent. dataBytes stays null when absent.
			var padding = paddingBytes == null ? 0 : System.Convert.ToUInt32(paddingBytes.Value);
			// A message type whose header name is unknown is skipped without an error.
			if (m_HeaderTypes.TryGetValue(header, out var headerType))
			{
				var payloadFields = ReadMessageFields(messageTypeObject);
				MessageType messageType;
				// Both branches build the same MessageType. A declared dataBytes value is only
				// checked against the computed fixedDataBytes and is not stored.
				if (dataBytesFixed.HasValue) // Initialize a message type with a defined data length
				{
					messageType = new MessageType(group, name, headerType, tags, padding, payloadFields);
					Assert.MessageLengthIsSufficient(messageType.fixedDataBytes, (int)dataBytesFixed.Value, "Message");
				}
				else // Message may contain variable size data payload
				{
					messageType = new MessageType(group, name, headerType, tags, padding, payloadFields);
				}
				add(messageType);
			}
		}

		private void ReadMessageTypes(JArray jArray, System.Action<MessageType> add, MessageTypeGroup group)
		{
			foreach (var messageTypeObject in jArray)
			{
				var jsonObject = (JObject)messageTypeObject;
				// An object with a "name" is a message type. Any other object is treated as a
				// group holding "header" and "elements".
				if (jsonObject.ContainsKey("name"))
				{
					ReadMessageType(jsonObject, add, group);
				}
				else
				{
					ReadMessageTypeGroup(jsonObject, add, group);
				}
			}
		}

		public ProtocolDefinition Read(in Stream stream)
		{
			// Clearing the builder and every lookup map makes each Read start fresh, so names from
			// an earlier document cannot resolve here.
			m_Builder.Clear();
			m_Tags.Clear();
			m_HeaderTypes.Clear();
			m_RequestTypes.Clear();
			m_ResponseTypes.Clear();

			// Disposing the JsonTextReader also closes the StreamReader and the caller's stream,
			// given Json.NET's default CloseInput.
			using (var jsonReader = new JsonTextReader(new StreamReader(stream)))
			{
				var jsonObject = (JObject)JObject.ReadFrom(jsonReader);
				var tags = (JArray)jsonObject["tags"];
				var headerTypes = (JArray)jsonObject["headerTypes"];
				var requestTypes = (JArray)jsonObject["requestTypes"];
				var responseTypes = (JArray)jsonObject["responseTypes"];
				var usagePatterns = (JArray)jsonObject["usagePatterns"];

				// Tags
				foreach (var tag in tags)
				{
					ReadTag((JObject)tag, m_Builder.AddTag);
				}

				// HeaderTypes
				foreach (var headerType in headerTypes)
				{
					ReadHeaderType((JObject)headerType, m_Builder.AddHeaderType);
				}

				// RequestTypes
				if (requestTypes != null)
				{
					// Each request type is indexed by its full header path for usage-pattern
					// lookup; a duplicate path throws. Top-level elements start with no enclosing
					// group.
					ReadMessageTypes(requestTypes, m =>
					{
						m_RequestTypes.Add(m.GetFullHeaderTypeArray(), m);
						m_Builder.AddHostMessageType(m);
					}, null);
				}

				// ResponseTypes
				ReadMessageTypes(responseTypes, m =>
				{
					// Response types are indexed the same way, but in a separate map, so the same
					// header path can name both a request and a response.
					m_ResponseTypes.Add(m.GetFullHeaderTypeArray(), m);
					m_Builder.AddDeviceMessageType(m);
				}, null);


				// UsagePatterns
				if (usagePatterns != null)
				{
					foreach (var usagePattern in usagePatterns)
					{
						ReadUsagePattern((JObject)usagePattern, m_Builder.AddUsagePattern);
					}
				}

			}
			

			return m_Builder.GetProtocolDefinition();
		}

		ProtocolDefinition IStreamReader<ProtocolDefinition>.Read(in Stream stream) => Read(in stream);
	}
}
