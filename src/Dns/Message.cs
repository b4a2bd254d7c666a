using System;
using System.Collections.Generic;
using System.Linq;
using PhoneNetTools.Dns.Records;
using PhoneNetTools.Utilities;

namespace PhoneNetTools.Dns
{
    /// <summary>
    /// A message as defined in chapter 4.1. in RFC 1035.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// Fixed DNS header size: the ID, two flag bytes and four 16-bit section counts.
        /// </summary>
        private const int HeaderLength = 12;

        /// <summary>
        /// 12 bytes.
        /// </summary>
        private byte[] _rawData = new byte[HeaderLength];

        /// <summary>
        /// ToRawData writes the sections in this order and takes the header counts from the sizes
        /// of these lists.
        /// </summary>
        private readonly List<Question> _questions = new List<Question>();
        private readonly List<GenericResourceRecord> _answerRecords = new List<GenericResourceRecord>();
        private readonly List<GenericResourceRecord> _nameServerRecords = new List<GenericResourceRecord>();
        private readonly List<GenericResourceRecord> _additionalRecords = new List<GenericResourceRecord>();

        #region Header

        /// <summary>
        /// A 16 bit identifier assigned by the program that generates any kind of query. This identifier is copied in the corresponding reply and can be used by the requester to match up replies to outstanding queries.
        /// </summary>
        public ushort Id
        {
            get
            {
                GuardHeader();
                // Bytes 0 and 1 of the header, most significant byte first.
                return BigEndianBitConverter.ToUInt16(_rawData, 0);
            }
            set
            {
                GuardHeader();
                byte[] idAsBytes = BigEndianBitConverter.GetBytes(value);
                Array.Copy(idAsBytes, 0, _rawData, 0, 2);
            }
        }

        /// <summary>
        /// A one bit field that specifies whether this message is a query (false), or a response (true).
        /// </summary>
        public bool IsResponse
        {
            get
            {
                GuardHeader();
                return ((_rawData[2] & 0x80) > 0);
            }
            set
            {
                GuardHeader();
                // Byte 2 holds QR in 0x80, the opcode in 0x78, AA in 0x04, TC in 0x02 and RD in
                // 0x01. Each setter changes only its own bits.
                _rawData[2] = (value) ? (byte)(0x80 | _rawData[2]) : (byte)(~0x80 & _rawData[2]);
            }
        }

        /// <summary>
        /// A four bit field that specifies kind of query in this message. This value is set by the originator of a query and copied into the response.
        /// </summary>
        public OpCode OpCode
        {
            get
            {
                GuardHeader();
                return (OpCode)((_rawData[2] >> 3) & 0xF);
            }
            set
            {
                GuardHeader();
                // Example: OpCode 2 gives 2 << 3 = 0x10, and bits outside 0x78 keep their values.
                // Values above 15 are cut to their low 4 bits.
                _rawData[2] = (byte)((_rawData[2] & ~0x78) | (((int)value & 0xF) << 3));
            }
        }

        /// <summary>
        /// Specifies that the responding name server is an authority for the domain name in question section.
        /// Note that the contents of the answer section may have multiple owner names because of aliases.
        /// The AA bit corresponds to the name which matches the query name, or the first owner name in the answer section.
        /// </summary>
        public bool IsAuthoritativeAnswer
        {
            get
            {
                GuardHeader();
                return (((_rawData[2] >> 2) & 0x1) == 1);
            }
            set
            {
                GuardHeader();
                _rawData[2] = (value) ? (byte)(0x04 | _rawData[2]) : (byte)(~0x04 & _rawData[2]);
            }
        }

        /// <summary>
        /// Specifies that this message was truncated due to length greater than that permitted on the transmission channel.
        /// </summary>
        public bool IsTruncated
        {
            get
            {
                GuardHeader();
                return (((_rawData[2] >> 1) & 0x1) == 1);
            }
            set
            {
                GuardHeader();
                _rawData[2] = (value) ? (byte)(0x02 | _rawData[2]) : (byte)(~0x02 & _rawData[2]);
            }
        }

        /// <summary>
        /// This bit may be set in a query and is copied into the response. If RD is set, it directs the name server to pursue the query recursively.
        /// Recursive query support is optional.
        /// </summary>
        public bool IsRecursionDesired
        {
            get
            {
                GuardHeader();
                return ((_rawData[2] & 0x1) == 1);
            }
            set
            {
                GuardHeader();
                _rawData[2] = (value) ? (byte)(0x01 | _rawData[2]) : (byte)(~0x01 & _rawData[2]);
            }
        }

        /// <summary>
        /// Denotes whether recursive query support is available in the name server.
        /// </summary>
        public bool IsRecursionAvailable
        {
            get
            {
                GuardHeader();
                // Byte 3 holds RA in 0x80, the Z bits in 0x70 and the response code in the low
                // nibble.
                return ((_rawData[3] & 0x80) > 0);
            }
            set
            {
                GuardHeader();
                _rawData[3] = (value) ? (byte)(0x80 | _rawData[3]) : (byte)(~0x80 & _rawData[3]);
            }
        }

        /// <summary>
        /// This four bit field is set as part of responses.
        /// </summary>
        public ResponseCode ResponseCode
        {
            get
            {
                GuardHeader();
                return (ResponseCode)(_rawData[3] & 0xF);
            }
            set
            {
                GuardHeader();
                // Example: value 3 with byte 3 at 0x80 gives 0x83.
                _rawData[3] = (byte)((_rawData[3] & ~0xF) | ((int)value & 0xF));
            }
        }

        /// <summary>
        /// Every header accessor calls this. After InitializeFrom, _rawData is the whole received
        /// buffer, not just 12 bytes.
        /// </summary>
        private void GuardHeader()
        {
            if (_rawData == null || _rawData.Length < HeaderLength)
            {
                throw new InvalidOperationException("Not initialized or header has the wrong format/length.");
            }
        }

        #endregion

        /// <summary>
        /// The domain names in the question section are in fact the questions being asked of the name server.
        /// These questions may even be a domain name with QTYPE or QCLASS of "*".
        /// This can happen when a node is requesting data added during dynamic update.
        /// Such name servers should respond NOTIMP because they do not (yet) implement this useful update service.
        /// </summary>
        public IList<Question> Questions
        {
            get { return _questions; }
        }

        /// <summary>
        /// The answers to the questions in the query.
        /// </summary>
        public IList<GenericResourceRecord> AnswerRecords
        {
            get { return _answerRecords; }
        }

        /// <summary>
        /// Also known as Authority Records. A segment containing domain name resource records used to identify the authoritative name servers for the zone.
        /// </summary>
        public IList<GenericResourceRecord> NameServerRecords
        {
            get { return _nameServerRecords; }
        }

        /// <summary>
        /// A segment containing domain name resource records concerning the name servers used to resolve domain names and allow zone delegation.
        /// </summary>
        public IList<GenericResourceRecord> AdditionalRecords
        {
            get { return _additionalRecords; }
        }

        /// <summary>
        /// Initializes this instance from raw bytes.
        /// </summary>
        /// <param name="rawData">The raw data.</param>
        public void InitializeFrom(byte[] rawData)
        {
            // Short input and non-zero Z bits are rejected before any field changes, so a rejected
            // buffer leaves the previous content in place.
            if (rawData.Length < HeaderLength)
            {
                throw new ArgumentException("Invalid raw data; header format insufficient.");
            }

            bool zCodeIsZero = ((rawData[3] >> 4) & 0x7) == 0;
            if (!zCodeIsZero)
            {
                throw new ArgumentException("Z-Code is not zero. Invalid header format.");
            }

            // Keeps the caller's array itself, so later header setters write into it.
            _rawData = rawData;

            _questions.Clear();
            _answerRecords.Clear();
            _nameServerRecords.Clear();
            _additionalRecords.Clear();

            // Records follow the header back to back. Each factory call moves currentIndex past
            // the record it read, so the sections must be read in this order.
            int currentIndex = HeaderLength;

            #region Question Records
            // The section counts sit at offsets 4, 6, 8 and 10.
            ushort questionCount = BigEndianBitConverter.ToUInt16(_rawData, 4);
            for (int i = 0; i < questionCount; i++)
            {
                Question question = ResourceRecordFactory.CreateQuestionFromRaw(_rawData, ref currentIndex);
                Questions.Add(question);
            }
            #endregion

            #region Answer Records
            ushort answerRecordCount = BigEndianBitConverter.ToUInt16(_rawData, 6);
            for (int i = 0; i < answerRecordCount; i++)
            {
                GenericResourceRecord answerRecord = ResourceRecordFactory.CreateFromRaw(_rawData, ref currentIndex);
                AnswerRecords.Add(answerRecord);
            }
            #endregion

            #region Name Server Records
            ushort nameServerRecordCount = BigEndianBitConverter.ToUInt16(_rawData, 8);
            for (int i = 0; i < nameServerRecordCount; i++)
            {
                GenericResourceRecord nameServerRecord = ResourceRecordFactory.CreateFromRaw(_rawData, ref currentIndex);
                NameServerRecords.Add(nameServerRecord);
            }
            #endregion

            #region Additional Records
            ushort additionalRecordCount = BigEndianBitConverter.ToUInt16(_rawData, 10);
            for (int i = 0; i < additionalRecordCount; i++)
            {
                GenericResourceRecord additionalRecord = ResourceRecordFactory.CreateFromRaw(_rawData, ref currentIndex);
                AdditionalRecords.Add(additionalRecord);
            }
            #endregion
        }

        /// <summary>
        /// The result is sized from each record's Length. That must match the bytes its ToRawData
        /// writes, or the writes overrun or leave trailing zeros.
        /// </summary>
        public byte[] ToRawData()
        {
            int totalLength = HeaderLength +
                              Questions.Sum(question => question.Length) +
                              AnswerRecords.Sum(answer => answer.Length) +
                              NameServerRecords.Sum(nameServerRecord => nameServerRecord.Length) +
                              AdditionalRecords.Sum(additionalRecord => additionalRecord.Length);

            // Header counts are rewritten from the list sizes, so callers never set them. Counts
            // above 65535 wrap in the ushort cast.
            byte[] temp = BigEndianBitConverter.GetBytes((ushort)Questions.Count);
            Array.Copy(temp, 0, _rawData, 4, 2);

            temp = BigEndianBitConverter.GetBytes((ushort)AnswerRecords.Count);
            Array.Copy(temp, 0, _rawData, 6, 2);

            temp = BigEndianBitConverter.GetBytes((ushort)NameServerRecords.Count);
            Array.Copy(temp, 0, _rawData, 8, 2);

            temp = BigEndianBitConverter.GetBytes((ushort)AdditionalRecords.Count);
            Array.Copy(temp, 0, _rawData, 10, 2);

            var result = new byte[totalLength];
            // Only the first 12 bytes of _rawData are copied. Records from a parsed buffer are
            // re-encoded from the lists.
            Array.Copy(_rawData, 0, result, 0, HeaderLength);
            int index = HeaderLength;

            foreach (Question question in Questions)
            {
                index = question.ToRawData(result, index);
            }

            foreach (GenericResourceRecord answerRecord in AnswerRecords)
            {
                index = answerRecord.ToRawData(result, index);
            }

            foreach (GenericResourceRecord nameServerRecord in NameServerRecords)
            {
                index = nameServerRecord.ToRawData(result, index);
            }

            foreach (GenericResourceRecord additionalRecord in AdditionalRecords)
            {
                index = additionalRecord.ToRawData(result, index);
            }

            return result;
        }
    }
}
