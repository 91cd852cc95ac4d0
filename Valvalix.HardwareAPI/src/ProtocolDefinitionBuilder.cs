/*
 * Collects tags, header types, payload types, host and device message types and usage patterns.
 * Each kind is kept unique under several keys, and header types and message types must be
 * registered before anything that references them. Every Add goes through AddAtomic, which rolls
 * back earlier inserts when a later key clashes, so the indexes stay consistent. Lookups by header
 * sequence, or by tags with a message type, read those indexes. GetProtocolDefinition builds from
 * the sets and caches the result until the next successful add or Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvalix.HardwareAPI.Protocol
{
    public class ProtocolDefinitionBuilder
    {
        /// <summary>
        /// The hash folds elements with 17 and 31. For headers with hashes a and b it gives (17*31
        /// + a)*31 + b, and a null element counts as 0.
        /// </summary>
        private sealed class HeaderTypeSequenceComparer : IEqualityComparer<HeaderType[]>
        {
            public static readonly HeaderTypeSequenceComparer Instance = new HeaderTypeSequenceComparer();

            /// <summary>
            /// Arrays are equal when they are the same array, or both non-null with equal elements
            /// in the same order; [A, B] differs from [B, A].
            /// </summary>
            public bool Equals(HeaderType[] x, HeaderType[] y)
                => ReferenceEquals(x, y) || (x != null && y != null && x.SequenceEqual(y));

            public int GetHashCode(HeaderType[] obj)
            {
                int hash = 17;
                foreach (var headerType in obj)
                {
                    hash = hash * 31 + (headerType == null ? 0 : headerType.GetHashCode());
                }
                return hash;
            }
        }

        /// <summary>
        /// Tags are unique by name and communication type together, so one name may appear once as
        /// FIXED and once as VARIABLE.
        /// </summary>
        private Dictionary<(string Name, CommunicationType Type), Tag> m_TagNamesTypes;
        private HashSet<Tag> m_Tags;

        /// <summary>
        /// Header types are unique by name and by a one-byte code, so at most 256 can be
        /// registered.
        /// </summary>
        private Dictionary<string, HeaderType> m_HeaderTypeNames;
        private Dictionary<byte, HeaderType> m_HeaderTypeCodes;
        private HashSet<HeaderType> m_HeaderTypes;

        private Dictionary<string, PayloadType> m_PayloadTypeNames;
        private HashSet<PayloadType> m_PayloadTypes;

        /// <summary>
        /// Host and device messages have separate indexes, so one name or header sequence may be
        /// used once on each side.
        /// </summary>
        private Dictionary<string, MessageType> m_HostMessageNames;
        /// <summary>
        /// Keyed by the array GetFullHeaderTypeArray returns, compared by content.
        /// </summary>
        private Dictionary<HeaderType[], MessageType> m_HostMessageHeaderTypes;
        private HashSet<MessageType> m_HostMessageTypes;

        private Dictionary<string, MessageType> m_DeviceMessageNames;
        private Dictionary<HeaderType[], MessageType> m_DeviceMessageHeaderTypes;
        private HashSet<MessageType> m_DeviceMessageTypes;

        /// <summary>
        /// Keyed by the tags joined with commas plus one message type: the host type for request
        /// patterns, or the single device type for receive-only ones. Tag order matters, so ["a",
        /// "b"] gives "a,b" and ["b", "a"] gives "b,a".
        /// </summary>
        private Dictionary<(string Tags, MessageType MessageType), UsagePattern> m_UsagePatternMessageTypes;
        private HashSet<UsagePattern> m_UsagePatterns;

        /// <summary>
        /// Cached definition; null means it must be rebuilt.
        /// </summary>
        private ProtocolDefinition m_Protocol;

        /// <summary>
        /// Runs each check-and-add in order; on the first failure it undoes every earlier step in
        /// reverse and throws, so the builder's maps and sets never hold a partly registered entry.
        /// The failing step itself added nothing, so it is not undone. A full success marks the
        /// cached definition dirty.
        /// </summary>
        private void AddAtomic(params (Func<bool> Operation, Action Disposal, string ErrorMessage)[] operations)
        {
            for (int i = 0; i < operations.Length; ++i)
            {
                var op = operations[i];

                if (!op.Operation())
                {
                    // Example: AddHeaderType with a new name but a used code adds the name at step
                    // 0 and fails at step 1. Only the name entry is removed before the throw.
                    for (int j = i - 1; j >= 0; --j)
                    {
                        operations[j].Disposal();
                    }

                    throw new InvalidOperationException(op.ErrorMessage);
                }
            }

            SetDirty();
        }

        /// <summary>
        /// HashSet.Add returns false on a duplicate, which makes AddAtomic fail. The undo runs only
        /// after this step succeeded, so Remove never drops an entry that existed before the call.
        /// </summary>
        private static (Func<bool>, Action, string) AddUnique<T>(HashSet<T> set, T value, string message)
            => (() => set.Add(value), () => set.Remove(value), message);

        /// <summary>
        /// Checks ContainsKey first, so a duplicate key returns false instead of letting
        /// Dictionary.Add throw, which would skip the rollback.
        /// </summary>
        private static (Func<bool>, Action, string) AddUnique<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key, TValue value, string message)
            => (() =>
            {
                if (dictionary.ContainsKey(key)) return false;
                dictionary.Add(key, value);
                return true;
            },
            () => dictionary.Remove(key),
            message);

        /// <summary>
        /// These return the live sets rather than copies, so an add made while enumerating them
        /// invalidates the enumeration.
        /// </summary>
        public IEnumerable<HeaderType> headerTypes => m_HeaderTypes;

        public IEnumerable<MessageType> requestTypes => m_HostMessageTypes;
        public IEnumerable<MessageType> responseTypes => m_DeviceMessageTypes;

        public IEnumerable<UsagePattern> usagePatterns => m_UsagePatterns;

        public ProtocolDefinitionBuilder()
        {
            m_TagNamesTypes = new Dictionary<(string, CommunicationType), Tag>();
            m_Tags = new HashSet<Tag>();

            m_HeaderTypeCodes = new Dictionary<byte, HeaderType>();
            m_HeaderTypeNames = new Dictionary<string, HeaderType>();
            m_HeaderTypes = new HashSet<HeaderType>();

            m_PayloadTypeNames = new Dictionary<string, PayloadType>();
            m_PayloadTypes = new HashSet<PayloadType>();

            // Both header-sequence maps need the content comparer. With reference equality, the
            // new arrays built in the TryGet methods would never match.
            m_HostMessageHeaderTypes = new Dictionary<HeaderType[], MessageType>(HeaderTypeSequenceComparer.Instance);
            m_HostMessageNames = new Dictionary<string, MessageType>();
            m_HostMessageTypes = new HashSet<MessageType>();

            m_DeviceMessageHeaderTypes = new Dictionary<HeaderType[], MessageType>(HeaderTypeSequenceComparer.Instance);
            m_DeviceMessageNames = new Dictionary<string, MessageType>();
            m_DeviceMessageTypes = new HashSet<MessageType>();

            m_UsagePatternMessageTypes = new Dictionary<(string, MessageType), UsagePattern>();
            m_UsagePatterns = new HashSet<UsagePattern>();
        }

        /// <summary>
        /// Builds a one-element array, which matches a message whose full header sequence is
        /// exactly that header.
        /// </summary>
        public bool TryGetDeviceMessageTypeForHeader(HeaderType headerType, out MessageType responseType)
            => m_DeviceMessageHeaderTypes.TryGetValue(new [] { headerType }, out responseType);

        public bool TryGetDeviceMessageTypeForHeaders(HeaderType[] headerTypes, out MessageType responseType)
            => m_DeviceMessageHeaderTypes.TryGetValue(headerTypes, out responseType);

        public bool TryGetHostMessageTypeForHeader(HeaderType headerType, out MessageType requestType)
            => m_HostMessageHeaderTypes.TryGetValue(new [] { headerType }, out requestType);

        public bool TryGetHostMessageTypeForHeaders(HeaderType[] headerTypes, out MessageType requestType)
            => m_HostMessageHeaderTypes.TryGetValue(headerTypes, out requestType);

        /// <summary>
        /// Tags are joined in the order given, so they must come in the same order used when the
        /// pattern was added.
        /// </summary>
        public bool TryGetUsagePatternForMessageAndTags(MessageType messageType, IEnumerable<string> tags, out UsagePattern usagePattern)
            => m_UsagePatternMessageTypes.TryGetValue((string.Join(",", tags), messageType), out usagePattern);

        /// <summary>
        /// The (name, type) key is checked before the tag object itself.
        /// </summary>
        public void AddTag(Tag tag)
        {
            AddAtomic(
                AddUnique(m_TagNamesTypes, (tag.name, tag.communicationType), tag, "Tag name/type already in use."),
                AddUnique(m_Tags, tag, "Tag already defined.")
            );
        }

        /// <summary>
        /// Rejects the header type if its name, its code or the instance itself is already
        /// registered.
        /// </summary>
        public void AddHeaderType(HeaderType headerType)
        {
            AddAtomic(
                AddUnique(m_HeaderTypeNames, headerType.name, headerType, "Header name already in use."),
                AddUnique(m_HeaderTypeCodes, headerType.code, headerType, "Header code already in use."),
                AddUnique(m_HeaderTypes, headerType, "Header type already defined.")
            );
        }

        public void AddPayloadType(PayloadType payloadType)
        {
            AddAtomic(
                AddUnique(m_PayloadTypeNames, payloadType.name, payloadType, "Payload name already in use."),
                AddUnique(m_PayloadTypes, payloadType, "Payload type already defined.")
            );
        }

        public void AddHostMessageType(MessageType messageType)
        {
            // Only the message's own headerType is checked, and before any insert, so a failure
            // here leaves nothing to undo.
            if (!m_HeaderTypes.Contains(messageType.headerType))
            {
                throw new InvalidOperationException("Header type must be defined before its request type.");
            }

            AddAtomic(
                AddUnique(m_HostMessageHeaderTypes, messageType.GetFullHeaderTypeArray(), messageType, "Host message header sequence already in use."),
                AddUnique(m_HostMessageNames, messageType.name, messageType, "Host message name already in use."),
                AddUnique(m_HostMessageTypes, messageType, "Host message type already defined.")
            );
        }

        public void AddDeviceMessageType(MessageType messageType)
        {
            // Mirrors the host check, but registers into the device indexes.
            if (!m_HeaderTypes.Contains(messageType.headerType))
            {
                throw new InvalidOperationException("Header type must be defined before its response type.");
            }

            AddAtomic(
                AddUnique(m_DeviceMessageHeaderTypes, messageType.GetFullHeaderTypeArray(), messageType, "Device message header sequence already in use."),
                AddUnique(m_DeviceMessageNames, messageType.name, messageType, "Device message name already in use."),
                AddUnique(m_DeviceMessageTypes, messageType, "Device message type already defined.")
            );
        }

        public void AddUsagePattern(UsagePattern usagePattern)
        {
            // With a host message, every listed device message must already be a registered device
            // type, and the key uses the host type. A send-only pattern has no device types, so
            // the loop checks nothing.
            if (usagePattern.hostMessageType != null)
            {
                if (!m_HostMessageTypes.Contains(usagePattern.hostMessageType))
                {
                    throw new InvalidOperationException("Host message type must be defined before its usage pattern.");
                }

                foreach (var deviceMessageType in usagePattern.deviceMessageTypes)
                {
                    if (!m_DeviceMessageTypes.Contains(deviceMessageType))
                    {
                        throw new InvalidOperationException("Device message type must be defined before its usage pattern.");
                    }
                }

                var usagePatternMessageType = (
                    Tags: string.Join(",", usagePattern.tags),
                    MessageType: usagePattern.hostMessageType
                );

                AddAtomic(
                    AddUnique(m_UsagePatternMessageTypes, usagePatternMessageType, usagePattern, "Host message header already in use for given tag set."),
                    AddUnique(m_UsagePatterns, usagePattern, "Usage pattern already defined.")
                );
            }
            else
            {
                // Without a host message, exactly one device type is allowed, and it becomes the
                // key; a pattern with zero device types throws here with the count 0.
                if (usagePattern.deviceMessageTypes.Count != 1)
                {
                    throw new InvalidOperationException($"Receive-only usage patterns must define exactly one device message type, {usagePattern.deviceMessageTypes.Count} provided.");
                }

                if (!m_DeviceMessageTypes.Contains(usagePattern.deviceMessageTypes[0]))
                {
                    throw new InvalidOperationException("Device message type must be defined before its usage pattern.");
                }

                var usagePatternMessageType = (
                    Tags: string.Join(",", usagePattern.tags),
                    MessageType: usagePattern.deviceMessageTypes[0]
                );

                AddAtomic(
                    AddUnique(m_UsagePatternMessageTypes, usagePatternMessageType, usagePattern, "Device message header already in use for given tag set."),
                    AddUnique(m_UsagePatterns, usagePattern, "Usage pattern already defined.")
                );
            }
        }

        /// <summary>
        /// Dirty is encoded as a null cache, so there is no separate flag to keep in sync.
        /// </summary>
        private void SetDirty() => m_Protocol = null;
        private bool CheckDirty() => m_Protocol == null;

        /// <summary>
        /// The definition is built once and cached; later calls return the same instance until an
        /// add or Clear marks it dirty.
        /// </summary>
        public ProtocolDefinition GetProtocolDefinition()
        {
            // m_Protocol starts null, so the first call builds too.
            if (CheckDirty())
            {
                var deviceMessageTypeTree = new MessageTypeTree(m_DeviceMessageTypes);
                var hostMessageTypeTree = new MessageTypeTree(m_HostMessageTypes);
                m_Protocol = new ProtocolDefinition(m_Tags, m_HeaderTypes, m_PayloadTypes, m_HostMessageTypes, m_DeviceMessageTypes, m_UsagePatterns);
            }

            return m_Protocol;
        }

        /// <summary>
        /// Empties every map and set, so the builder can be filled again as if new.
        /// </summary>
        public void Clear()
        {
            m_TagNamesTypes.Clear();
            m_Tags.Clear();
            m_HeaderTypeNames.Clear();
            m_HeaderTypeCodes.Clear();
            m_HeaderTypes.Clear();
            m_PayloadTypeNames.Clear();
            m_PayloadTypes.Clear();
            m_HostMessageNames.Clear();
            m_HostMessageHeaderTypes.Clear();
            m_HostMessageTypes.Clear();
            m_DeviceMessageNames.Clear();
            m_DeviceMessageHeaderTypes.Clear();
            m_DeviceMessageTypes.Clear();
            m_UsagePatternMessageTypes.Clear();
            m_UsagePatterns.Clear();

            // Clearing also drops the cache, so the next GetProtocolDefinition builds from empty
            // sets.
            SetDirty();
        }
    }
}
