/*
 * Reads a possibly compressed domain name from a DNS message and moves the caller's index past it.
 * ExtractString loops over length-prefixed labels, lets ExtractPart append each one and follow
 * compression pointers, and joins the labels with dots.
 */
using System;
using System.Text;
using PhoneNetTools.Utilities;

namespace PhoneNetTools.Dns.Records
{
    public static class DnsStringBuilder
    {
        /// <summary>
        /// startIndex ends just past the name as stored. For example, labels of length 3 and 2 at
        /// 12 move it to 16, then 19, and the closing zero moves it to 20. A pointer met at 16
        /// instead ends it at 18.
        /// </summary>
        public static string ExtractString(byte[] rawData, ref int startIndex)
        {
            var sb = new StringBuilder();

            byte val = rawData[startIndex];
            bool startIndexWasSet = false;
            int currentIndex = startIndex;
            int pointerCount = 0;

            while (val > 0)
            {
                bool isCompressed;
                ExtractPart(val, rawData, ref currentIndex, out isCompressed, sb);

                if (isCompressed)
                {
                    pointerCount++;
                    // More pointer jumps than the message has bytes can only come from a cycle.
                    if (pointerCount > rawData.Length)
                    {
                        throw new ArgumentException("Invalid raw data; compression pointers form a loop.");
                    }
                }

                if (!startIndexWasSet)
                {
                    if (isCompressed)
                    {
                        startIndex += 2;
                        startIndexWasSet = true;
                    }
                    else
                    {
                        startIndex = currentIndex;
                    }
                }
                val = rawData[currentIndex];
            }

            if (!startIndexWasSet)
            {
                startIndex++;
            }

            return sb.ToString();
        }

        private static void ExtractPart(byte prefix, byte[] rawData, ref int currentIndex, out bool isCompressed, StringBuilder sb)
        {
            if (sb.Length > 0)
            {
                sb.Append('.');
            }

            isCompressed = false;
            byte count = prefix;

            // When the top two bits are set, the byte starts a pointer: the 16-bit value with
            // those bits cleared is the offset of the label to read.
            if ((prefix & 0xC0) == 0xC0)
            {
                isCompressed = true;
                ushort indexOfStringValue = BigEndianBitConverter.ToUInt16(rawData, currentIndex);
                currentIndex = indexOfStringValue & ~0xC000;
                count = rawData[currentIndex];
            }

            currentIndex++;

            for (int i = currentIndex; i < currentIndex + count; i++)
            {
                sb.Append((char)rawData[i]);
            }

            currentIndex += count;
        }
    }
}
