using System;
using System.Linq;
using PhoneNetTools.Utilities;

namespace PhoneNetTools.Dns.Records
{
    /// <summary>
    /// A record of any type, with its RDATA kept as raw bytes.
    /// </summary>
    public class GenericResourceRecord : ResourceRecordBase
    {
        /// <summary>
        /// a 32 bit unsigned integer that specifies the time interval that the resource record may be cached before it should be discarded. 
        /// Zero values are interpreted to mean that the RR can only be used for the transaction in progress, and should not be cached.
        /// </summary>
        public uint Ttl { get; set; }

        /// <summary>
        /// an unsigned 16 bit integer that specifies the length in octets of the RDATA field.
        /// </summary>
        public ushort DataLength { get; set; }

        /// <summary>
        /// a variable length string of octets that describes the resource. The format of this information varies according to the TYPE and CLASS of the resource record. For example, the if the TYPE is A and the CLASS is IN, the RDATA field is a 4 octet ARPA Internet address.
        /// </summary>
        public byte[] Data { get; set; }

        public override int Length
        {
            get
            {
                // Example: "example.com" is 11 bytes and encodes as 07 example 03 com 00, which is
                // 13 bytes. The +2 covers the first length byte and the closing zero.
                int nameLength = System.Text.Encoding.UTF8.GetByteCount(Name) + 2; // a length byte for each label and the closing zero
                nameLength += 2 + 2; // add type and class length
                // An A record for that name takes 13 + 4 + 4 + 2 + 4 = 27 bytes. DataLength must
                // equal Data.Length, since ToRawData writes Data.Length bytes.
                return nameLength + 4 + 2 + DataLength; // add ttl, data length and data
            }
        }

        public GenericResourceRecord() { }

        public GenericResourceRecord(QType type) : base(type){ }

        public override int ToRawData(byte[] rawData, int startIndex)
        {
            startIndex = base.ToRawData(rawData, startIndex);

            byte[] ttlAsBytes = BigEndianBitConverter.GetBytes(Ttl);
            Array.Copy(ttlAsBytes, 0, rawData, startIndex, ttlAsBytes.Length);
            startIndex += ttlAsBytes.Length;

            byte[] dataLengthAsBytes = BigEndianBitConverter.GetBytes(DataLength);
            Array.Copy(dataLengthAsBytes, 0, rawData, startIndex, dataLengthAsBytes.Length);
            startIndex += dataLengthAsBytes.Length;

            Array.Copy(Data, 0, rawData, startIndex, Data.Length);
            startIndex += Data.Length;

            return startIndex;
        }

        /// <summary>
        /// Called after the name, type and class have been read. Reads the TTL, the RDATA length
        /// and the RDATA, and returns the index after them.
        /// </summary>
        public override int FromRawData(byte[] rawData, int startIndex)
        {
            Ttl = BigEndianBitConverter.ToUInt32(rawData, startIndex);
            startIndex += 4;

            DataLength = BigEndianBitConverter.ToUInt16(rawData, startIndex);
            startIndex += 2;

            Data = new byte[DataLength];
            Array.Copy(rawData, startIndex, Data, 0, DataLength);
            startIndex += DataLength;

            return startIndex;
        }
    }
}
