using System;

namespace PhoneNetTools.Utilities
{
    /// <summary>
    /// Converts to and from network byte order, most significant byte first, as the DNS wire format
    /// requires.
    /// </summary>
    public static class BigEndianBitConverter
    {
        /// <summary>
        /// Returns the specified Boolean value as an array of bytes.
        /// </summary>
        public static byte[] GetBytes(bool value)
        {
            // A bool is one byte, so reversing it changes nothing.
            byte[] result = BitConverter.GetBytes(value);
            return CorrectByteOrder(result);
        }

        /// <summary>
        /// Returns the specified short value as an array of bytes.
        /// </summary>
        public static byte[] GetBytes(ushort value)
        {
            byte[] result = BitConverter.GetBytes(value);
            return CorrectByteOrder(result);
        }

        /// <summary>
        /// Returns the specified integer value as an array of bytes.
        /// </summary>
        public static byte[] GetBytes(uint value)
        {
            byte[] result = BitConverter.GetBytes(value);
            return CorrectByteOrder(result);
        }

        private static byte[] CorrectByteOrder(byte[] result)
        {
            // Example: GetBytes((ushort)0x1234) yields 12 34 on a little-endian host.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(result);
            }

            return result;
        }

        /// <summary>
        /// Returns a 16-bit unsigned integer converted from two bytes at a specified position in a byte array.
        /// </summary>
        /// <param name="rawData">The rawdata.</param>
        /// <param name="offset">The offset where the integer is stored.</param>
        public static ushort ToUInt16(byte[] rawData, int offset)
        {
            // Example: the bytes 12 34 read back as 0x1234 on a little-endian host. Reading past
            // the end of the array makes Array.Copy throw.
            var temp = new byte[2];
            Array.Copy(rawData, offset, temp, 0, 2);
            Array.Reverse(temp);
            return BitConverter.ToUInt16(temp, 0);
        }

        /// <summary>
        /// Returns a 32-bit unsigned integer converted from two bytes at a specified position in a byte array.
        /// </summary>
        /// <param name="rawData">The rawdata.</param>
        /// <param name="offset">The offset where the integer is stored.</param>
        public static uint ToUInt32(byte[] rawData, int offset)
        {
            var temp = new byte[4];
            Array.Copy(rawData, offset, temp, 0, 4);
            Array.Reverse(temp);
            return BitConverter.ToUInt32(temp, 0);
        }
    }
}
