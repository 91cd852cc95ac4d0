/*
 * Packs a data type into a uint. Bits 0-7 hold a size bit whose value equals the width in bits.
 * Bits 8-11 hold the sign, bits 12-15 hold a class number, and bits 28 and 29 are flags.
 * ByteLength reads only the size byte, so flags and class never change the length. FLOAT_32, for
 * example, is 512 | 8192 | 32, and its low byte 32 gives 4 bytes.
 */
namespace Valvalix.HardwareAPI.Protocol
{
    public enum MessageDataType : uint
    {
        /// <summary>
        /// BOOLEAN's class number is 0, so this member equals SIZE_8 alone, which is 8.
        /// </summary>
        BOOLEAN                  = MessageDataTypeGroup.BOOLEAN        | MessageDataTypeGroup.SIZE_8,

        UINT_8                   = MessageDataTypeGroup.UNSIGNED       | MessageDataTypeGroup.INTEGER   | MessageDataTypeGroup.SIZE_8,
        UINT_16                  = MessageDataTypeGroup.UNSIGNED       | MessageDataTypeGroup.INTEGER   | MessageDataTypeGroup.SIZE_16,

        FLOAT_32                 = MessageDataTypeGroup.SIGNED         | MessageDataTypeGroup.FLOATING_POINT | MessageDataTypeGroup.SIZE_32,
        
        /// <summary>
        /// Has the same format bits as UINT_8 with bit 28 added, so ByteLength still gives 1.
        /// </summary>
        UINT_8_DATA_LENGTH_SPECIFIER
                                 = UINT_8 | MessageDataTypeFlags.DATA_LENGTH_SPECIFIER,

        /// <summary>
        /// Sets no size bit, so ByteLength gives 0 and the length must come from elsewhere.
        /// </summary>
        VARIABLE_LENGTH_DATA     = MessageDataTypeGroup.DATA           | MessageDataTypeGroup.VARIABLE_LENGTH,

        HANDEDNESS               = UINT_8 | MessageDataTypeFlags.ENUM,

        UUID_128                 = MessageDataTypeGroup.UUID           | MessageDataTypeGroup.SIZE_128,

        /// <summary>
        /// These bare flag and mask members carry no size bits, so their ByteLength is 0. (type
        /// &amp; CLASS_MASK) == CLASS_INT holds for UINT_8, UINT_16, HANDEDNESS and
        /// UINT_8_DATA_LENGTH_SPECIFIER.
        /// </summary>
        DATA_LENGTH_SPECIFIER    = MessageDataTypeFlags.DATA_LENGTH_SPECIFIER,
        CLASS_MASK               = MessageDataTypeMask.FORMAT_CLASS,
        CLASS_INT                = MessageDataTypeGroup.INTEGER
    }

    public static class MessageDataTypeExtensions
    {
        /// <summary>
        /// The size bits in bytes; a variable-length type gives 0.
        /// </summary>
        public static uint ByteLength(this MessageDataType type) => ((uint)type & MessageDataTypeMask.FORMAT_SIZE) / 8;
    }

    public static class MessageDataTypeFlags
    {
        public const uint DATA_LENGTH_SPECIFIER = 1u << 28;
        public const uint ENUM = 1u << 29;
    }

    public static class MessageDataTypeGroup
    {
        public const uint UNSIGNED = 1 << 8;
        public const uint SIGNED = 1 << 9;

        public const uint VARIABLE_LENGTH = 0;
        /// <summary>
        /// Because each size bit's value is its width in bits, dividing by 8 yields bytes directly.
        /// VARIABLE_LENGTH is 0 and sets no bit.
        /// </summary>
        public const uint SIZE_8 = 1 << 3;
        public const uint SIZE_16 = 1 << 4;
        public const uint SIZE_32 = 1 << 5;
        public const uint SIZE_64 = 1 << 6;
        public const uint SIZE_128 = 1 << 7;
        /// <summary>
        /// The class is a 4-bit number in bits 12-15, not a single bit, so compare it as a value
        /// under FORMAT_CLASS. For example, UUID is 0x4000 and DATA is 0x3000.
        /// </summary>
        public const uint BOOLEAN        = 0 << 12;
        public const uint INTEGER        = 1 << 12;
        public const uint FLOATING_POINT = 2 << 12;
        public const uint DATA           = 3 << 12;
        public const uint UUID           = 4 << 12;
    }

    public static class MessageDataTypeMask
    {
        /// <summary>
        /// FORMAT covers bits 0-15 and FLAGS every bit above them. FORMAT_SIGN is 0xFFF ^ 0xFF =
        /// 0xF00, and FORMAT_CLASS is 0xFFFF ^ 0xFFF = 0xF000.
        /// </summary>
        public const uint FORMAT = (1u << 16) - 1;
        public const uint FORMAT_SIZE = (1u << 8) - 1;
        public const uint FORMAT_SIGN = ((1u << 12) - 1) ^ ((1u << 8) - 1);
        public const uint FORMAT_CLASS = ((1u << 16) - 1) ^ ((1u << 12) - 1);
        public const uint FLAGS = ~((1u << 16) - 1);
    }
}
