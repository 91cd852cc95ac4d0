/*
 * Describes one message type: its name, header type, optional group and payload, unique tags, a
 * fixed data byte count and padding. Every public constructor chains into one private constructor,
 * which rejects duplicate tags and copies them into a read-only list. Constructors that take a
 * payload type or fields then overwrite fixedDataBytes with the sum of the fields' ByteLength
 * values. Padding is stored as given and kept apart from that sum. The two ToString forms render
 * name, header name and code, and payload name through PropertyListFormatter.
 */
using System.Collections.Generic;
using System.Linq;

using Valvalix.IO.Formatting;

namespace Valvalix.HardwareAPI.Protocol
{
    public class MessageType : IQualified, ITagged
    {
        /// <summary>
        /// Adds each field's ByteLength; variable-length fields add 0, so only fixed-size bytes are
        /// counted. For example, UINT_8, UINT_16 and FLOAT_32 fields give 1 + 2 + 4 = 7.
        /// </summary>
        private static int CountDataBytes(PayloadFieldCollection fields)
        {
            int byteCount = 0;

            for (int i = 0; i < fields.Count; ++i)
            {
                byteCount += (int) fields[i].type.ByteLength();
            }

            return byteCount;
        }

        /// <summary>
        /// group stays null when a constructor without a group argument is used.
        /// </summary>
        public MessageTypeGroup group { get; }
        public string name { get; }
        public HeaderType headerType { get; }
        /// <summary>
        /// Holds either the value passed in or, when a payload is supplied, the computed field sum;
        /// padding is not included.
        /// </summary>
        public int fixedDataBytes { get; }
        public int padding { get; }
        /// <summary>
        /// Null for the constructors that take only byte counts; ToString then shows "-".
        /// </summary>
        public PayloadType payloadType { get; }
        public IReadOnlyList<string> tags { get; }

        private MessageType(MessageTypeGroup group, string name, HeaderType headerType, uint fixedDataBytes, uint padding, IEnumerable<string> tags)
        {
            // Compares the distinct count with the total. ["a", "b", "a"] gives 2 against 3 and
            // throws ArgumentException.
            if (tags.Distinct().Count() != tags.Count())
            {
                throw new System.ArgumentException("Tags must be unique.");
            }

            this.group = group;
            this.name = name;
            this.headerType = headerType;
            this.fixedDataBytes = (int) fixedDataBytes;
            this.padding = (int) padding;
            // Copies the tags into a new list, so later changes to the caller's collection do not
            // reach this instance.
            this.tags = new List<string>(tags).AsReadOnly();
        }

        /// <summary>
        /// The chained constructor first sets fixedDataBytes to 0; it is then recomputed from the
        /// prebuilt payload's fields.
        /// </summary>
        public MessageType(MessageTypeGroup group, string name, HeaderType headerType, IEnumerable<string> tags, PayloadType payloadType)
            : this(group, name, headerType, 0, 0, tags)
        {
            this.payloadType = payloadType;
            this.fixedDataBytes = CountDataBytes(payloadType.fields);
        }

        /// <summary>
        /// Both byte-count forms take fixedDataBytes as given; only the form without a group leaves
        /// group null.
        /// </summary>
        public MessageType(string name, HeaderType headerType, IEnumerable<string> tags, uint fixedDataBytes = 0, uint padding = 0)
            : this(null, name, headerType, fixedDataBytes, padding, tags) { }

        public MessageType(MessageTypeGroup group, string name, HeaderType headerType, IEnumerable<string> tags, uint fixedDataBytes = 0, uint padding = 0)
            : this(group, name, headerType, fixedDataBytes, padding, tags) { }

        /// <summary>
        /// Wraps the fields in a new PayloadType named after the message, or "" when name is null.
        /// The tuple overloads hand (Name, Type) pairs straight to PayloadFieldCollection.
        /// </summary>
        public MessageType(string name, HeaderType headerType, IEnumerable<string> tags, params PayloadField[] fields)
            : this(name, headerType, tags, 0, 0)
        {
            this.payloadType = new PayloadType(name ?? "", new PayloadFieldCollection(fields));
            this.fixedDataBytes = CountDataBytes(payloadType.fields);
        }

        public MessageType(string name, HeaderType headerType, IEnumerable<string> tags, params (string Name, MessageDataType Type)[] fields)
            : this(name, headerType, tags, 0, 0)
        {
            this.payloadType = new PayloadType(name ?? "", new PayloadFieldCollection(fields));
            this.fixedDataBytes = CountDataBytes(payloadType.fields);
        }

        public MessageType(MessageTypeGroup group, string name, HeaderType headerType, IEnumerable<string> tags, params PayloadField[] fields)
            : this(group, name, headerType, tags, 0, 0)
        {
            this.payloadType = new PayloadType(name ?? "", new PayloadFieldCollection(fields));
            this.fixedDataBytes = CountDataBytes(payloadType.fields);
        }

        public MessageType(MessageTypeGroup group, string name, HeaderType headerType, IEnumerable<string> tags, params (string Name, MessageDataType Type)[] fields)
            : this(group, name, headerType, tags, 0, 0)
        {
            this.payloadType = new PayloadType(name ?? "", new PayloadFieldCollection(fields));
            this.fixedDataBytes = CountDataBytes(payloadType.fields);
        }

        /// <summary>
        /// The padding overloads keep padding and still derive fixedDataBytes from the fields
        /// alone.
        /// </summary>
        public MessageType(string name, HeaderType headerType, IEnumerable<string> tags, uint padding, params PayloadField[] fields)
            : this(name, headerType, tags, 0, padding)
        {
            this.payloadType = new PayloadType(name ?? "", new PayloadFieldCollection(fields));
            this.fixedDataBytes = CountDataBytes(payloadType.fields);
        }

        public MessageType(string name, HeaderType headerType, IEnumerable<string> tags, uint padding, params (string Name, MessageDataType Type)[] fields)
            : this(name, headerType, tags, 0, padding)
        {
            this.payloadType = new PayloadType(name ?? "", new PayloadFieldCollection(fields));
            this.fixedDataBytes = CountDataBytes(payloadType.fields);
        }

        public MessageType(MessageTypeGroup group, string name, HeaderType headerType, IEnumerable<string> tags, uint padding, params PayloadField[] fields)
            : this(group, name, headerType, tags, 0, padding)
        {
            this.payloadType = new PayloadType(name ?? "", new PayloadFieldCollection(fields));
            this.fixedDataBytes = CountDataBytes(payloadType.fields);
        }

        public MessageType(MessageTypeGroup group, string name, HeaderType headerType, IEnumerable<string> tags, uint padding, params (string Name, MessageDataType Type)[] fields)
            : this(group, name, headerType, tags, 0, padding)
        {
            this.payloadType = new PayloadType(name ?? "", new PayloadFieldCollection(fields));
            this.fixedDataBytes = CountDataBytes(payloadType.fields);
        }

        /// <summary>
        /// Renders the same four entries as ToString(), with a caller-chosen separator, formatter,
        /// prefix and suffix. headerType must be non-null, since its name and code are read
        /// directly.
        /// </summary>
        public string ToString(string separator = ", ", System.Func<(string Key, object Value), string> formatter = null, string prefix = "", string suffix = "")
            => PropertyListFormatter.Format(
                separator,
                formatter,
                prefix,
                suffix,
                ("Name", name),
                ("Header Type Name", headerType.name),
                ("Header Type Code", headerType.code),
                ("Payload Type Name", payloadType?.name ?? "-")
            );

        public override string ToString()
            => PropertyListFormatter.Format(
                ("Name", name),
                ("Header Type Name", headerType.name),
                ("Header Type Code", headerType.code),
                ("Payload Type Name", payloadType?.name ?? "-")
            );
    }
}
