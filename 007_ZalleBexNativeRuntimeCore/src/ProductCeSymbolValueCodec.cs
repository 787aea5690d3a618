/*
 * Converts values to and from raw bytes for a fixed set of numeric and boolean types named by a
 * string. Every entry point first maps aliases such as i32 or f64 to a canonical name and then
 * switches on it, and unknown names throw InvalidOperationException. Multi-byte types go through
 * BitConverter, so byte order is the machine's (little-endian on x86 and x64), and Decode always
 * reads from offset 0.
 */
using System;
using System.Globalization;

namespace ZalleBex.Native.RuntimeCore
{
    public static class ProductCeSymbolValueCodec
    {
        /// <summary>
        /// These sizes match what Encode writes and Decode reads for each type, so a buffer of
        /// GetSize bytes is enough for any supported type.
        /// </summary>
        public static int GetSize(string valueType)
        {
            switch (Normalize(valueType))
            {
                case "bool":
                case "int8":
                case "uint8":
                    return 1;
                case "int16":
                case "uint16":
                    return 2;
                case "int32":
                case "uint32":
                case "float":
                    return 4;
                case "int64":
                case "uint64":
                case "double":
                    return 8;
                default:
                    throw new InvalidOperationException("CE symbol 不支持 valueType: " + valueType);
            }
        }

        public static byte[] Encode(string valueType, object value)
        {
            switch (Normalize(valueType))
            {
                case "bool":
                    // A boolean is stored as one byte, 1 for true and 0 for false.
                    return new[] { ConvertToBoolean(value) ? (byte)1 : (byte)0 };
                case "int8":
                    // Converts to sbyte with range checking and then reinterprets the bits, so -1
                    // becomes 0xFF; a value outside -128..127 throws OverflowException from
                    // Convert.
                    return new[] { unchecked((byte)Convert.ToSByte(value, CultureInfo.InvariantCulture)) };
                case "uint8":
                    return new[] { Convert.ToByte(value, CultureInfo.InvariantCulture) };
                case "int16":
                    // Example: int16 300 gives the bytes 2C 01 on a little-endian machine.
                    return BitConverter.GetBytes(Convert.ToInt16(value, CultureInfo.InvariantCulture));
                case "uint16":
                    return BitConverter.GetBytes(Convert.ToUInt16(value, CultureInfo.InvariantCulture));
                case "int32":
                    return BitConverter.GetBytes(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                case "uint32":
                    return BitConverter.GetBytes(Convert.ToUInt32(value, CultureInfo.InvariantCulture));
                case "int64":
                    return BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                case "uint64":
                    return BitConverter.GetBytes(Convert.ToUInt64(value, CultureInfo.InvariantCulture));
                case "float":
                    return BitConverter.GetBytes(Convert.ToSingle(value, CultureInfo.InvariantCulture));
                case "double":
                    return BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                default:
                    throw new InvalidOperationException("CE symbol 不支持 valueType: " + valueType);
            }
        }

        public static object Decode(string valueType, byte[] bytes)
        {
            // A null buffer throws ArgumentException whatever the type; otherwise GetSize runs
            // first, so an unknown type throws there before the switch. A longer buffer is
            // accepted and only its leading bytes are read.
            if (bytes == null || bytes.Length < GetSize(valueType))
            {
                throw new ArgumentException("CE symbol read buffer 长度不足。", nameof(bytes));
            }

            switch (Normalize(valueType))
            {
                case "bool":
                    return bytes[0] != 0;
                case "int8":
                    // Reads the byte back as signed, reversing Encode, so 0xFF decodes to -1.
                    return unchecked((sbyte)bytes[0]);
                case "uint8":
                    return bytes[0];
                case "int16":
                    return BitConverter.ToInt16(bytes, 0);
                case "uint16":
                    return BitConverter.ToUInt16(bytes, 0);
                case "int32":
                    return BitConverter.ToInt32(bytes, 0);
                case "uint32":
                    return BitConverter.ToUInt32(bytes, 0);
                case "int64":
                    return BitConverter.ToInt64(bytes, 0);
                case "uint64":
                    return BitConverter.ToUInt64(bytes, 0);
                case "float":
                    return BitConverter.ToSingle(bytes, 0);
                case "double":
                    return BitConverter.ToDouble(bytes, 0);
                default:
                    throw new InvalidOperationException("CE symbol 不支持 valueType: " + valueType);
            }
        }

        /// <summary>
        /// Trims and lower-cases, then maps short aliases to canonical names; any other text,
        /// including an unknown name, passes through unchanged for the caller's switch to reject.
        /// </summary>
        private static string Normalize(string valueType)
        {
            var value = (valueType ?? string.Empty).Trim().ToLowerInvariant();
            switch (value)
            {
                case "boolean":
                    return "bool";
                case "i8":
                    return "int8";
                case "u8":
                    return "uint8";
                case "i16":
                    return "int16";
                case "u16":
                    return "uint16";
                case "i32":
                case "int":
                    return "int32";
                case "u32":
                case "uint":
                    return "uint32";
                case "i64":
                    return "int64";
                case "u64":
                    return "uint64";
                case "f32":
                    return "float";
                case "f64":
                    return "double";
                default:
                    return value;
            }
        }

        /// <summary>
        /// Accepts a bool, a string that bool.TryParse understands such as "True", or anything
        /// Convert.ToInt32 can turn into a number, where non-zero means true. So "1" fails
        /// TryParse, converts to 1 and gives true, while "yes" throws FormatException. A null value
        /// gives false, because both conversions treat null as empty or zero.
        /// </summary>
        private static bool ConvertToBoolean(object value)
        {
            if (value is bool boolValue)
            {
                return boolValue;
            }

            if (bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var parsed))
            {
                return parsed;
            }

            return Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0;
        }
    }
}
