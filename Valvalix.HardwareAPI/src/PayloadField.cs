/*
 * Describes one named, typed field of a message payload, optionally marked discard; the
 * constructor rejects the length-specifier flag on any type outside the integer class.
 */
using System;

namespace Valvalix.HardwareAPI.Protocol
{
    public class PayloadField
    {
        public string name;
        public MessageDataType type;
        public bool discard { get; }

        public PayloadField(string name, MessageDataType type, bool discard)
        {
            // Both the flag and the class are tested by masking, so other bits in type do not
            // affect the check.
            if ((type & MessageDataType.DATA_LENGTH_SPECIFIER) == MessageDataType.DATA_LENGTH_SPECIFIER &&
                (type & MessageDataType.CLASS_MASK) != MessageDataType.CLASS_INT)
            { 
                throw new ArgumentException("type must be an integer-class MessageDataType when the DATA_LENGTH_SPECIFIER type flag is set.");
            }
            
            this.name = name;
            this.type = type;
            this.discard = discard;
        }

        public PayloadField(string name, MessageDataType type) : this(name, type, false)
        {
        }

        /// <summary>
        /// Fields built through this overload are unnamed and always discard fields.
        /// </summary>
        public PayloadField(MessageDataType type) : this(null, type, true)
        {
        }
    }
}
