/*
 * Pairs an optional host message type with the device message types that may answer it, under a
 * list of unique tags. Only the four factories can construct it. Send-only has no responses,
 * send-receive has one, indeterminate has at least two, and arbitrary-receive has one response and
 * no host type. The private constructor rejects duplicate responses or tags and copies both into
 * read-only lists. ProtocolDefinitionBuilder.AddUsagePattern later checks that the referenced
 * types are registered.
 */
using Valvalix.IO.Formatting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvalix.HardwareAPI.Protocol
{
    public class UsagePattern : ITagged
    {
        public IReadOnlyList<string> tags { get; }

        public readonly MessageType hostMessageType;
        public readonly IReadOnlyList<MessageType> deviceMessageTypes;

        public static UsagePattern SendOnly(MessageType requestType, IEnumerable<string> tags)
            => new UsagePattern(requestType, tags, Enumerable.Empty<MessageType>());

        public static UsagePattern SendReceive(MessageType requestType, MessageType responseType, IEnumerable<string> tags)
            => new UsagePattern(requestType, tags, new [] { responseType });

        /// <summary>
        /// Fewer than two responses, one for example, throws ArgumentOutOfRangeException before any
        /// object is made.
        /// </summary>
        public static UsagePattern IndeterminateSendReceive(MessageType requestType, IEnumerable<MessageType> responseTypes, IEnumerable<string> tags)
            => responseTypes.Count() >= 2
                ? new UsagePattern(requestType, tags, responseTypes)
                : throw new ArgumentOutOfRangeException(nameof(responseTypes), "At least two response types must be provided.");

        /// <summary>
        /// A null host marks the pattern as receive-only, which the builder keys by this one
        /// response.
        /// </summary>
        public static UsagePattern ArbitraryReceive(MessageType responseType, IEnumerable<string> tags)
            => new UsagePattern(null, tags, new [] { responseType });

        private UsagePattern(MessageType requestType, IEnumerable<string> tags, IEnumerable<MessageType> responseTypes)
        {
            // Duplicates are found by the types' own equality; [A, A] gives a distinct count of 1
            // against 2 and throws.
            if (responseTypes.Distinct().Count() != responseTypes.Count())
            {
                throw new System.ArgumentException("Response types must be unique.");
            }

            if (tags.Distinct().Count() != tags.Count())
            {
                throw new System.ArgumentException("Tags must be unique.");
            }

            hostMessageType = requestType;
            deviceMessageTypes = new List<MessageType>(responseTypes).AsReadOnly();
            this.tags = new List<string>(tags).AsReadOnly();
        }

        /// <summary>
        /// The device entry shows "-" for none, the bare name for one, or comma-joined names for
        /// more; the host entry shows "-" when null.
        /// </summary>
        public string ToString(string separator = ", ", System.Func<(string Key, object Value), string> formatter = null, string prefix = "", string suffix = "")
            => PropertyListFormatter.Format(
                separator,
                formatter,
                prefix,
                suffix,
                ("Host Message Type", hostMessageType == null ? "-" : hostMessageType.name),
                ("Device Message Types", deviceMessageTypes.Count == 0 ? "-" : deviceMessageTypes.Count == 1 ? deviceMessageTypes[0].name : string.Join(", ", deviceMessageTypes.Select(x => x.name)) ?? ""),
                ("Tags", string.Join(", ", tags) ?? "")
            );

        public override string ToString()
            => PropertyListFormatter.Format(
                ("Host Message Type", hostMessageType == null ? "-" : hostMessageType.name),
                ("Device Message Types", deviceMessageTypes.Count == 0 ? "-" : deviceMessageTypes.Count == 1 ? deviceMessageTypes[0].name : string.Join(", ", deviceMessageTypes.Select(x => x.name)) ?? ""),
                ("Tags", string.Join(", ", tags) ?? "")
            );
    }
}
