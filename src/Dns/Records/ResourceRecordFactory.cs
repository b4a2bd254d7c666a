/*
 * Builds question and resource records from raw message bytes, advancing a shared index by
 * reference. Name, type and class are read in that order, then the record parses the rest from
 * where they stopped.
 */
using PhoneNetTools.Utilities;

namespace PhoneNetTools.Dns.Records
{
    public static class ResourceRecordFactory
    {
        public static Question CreateQuestionFromRaw(byte[] rawData, ref int startIndex)
        {
            string name = DnsStringBuilder.ExtractString(rawData, ref startIndex);
            QType qType = ExtractQType(rawData, ref startIndex);
            QClass qClass = ExtractQClass(rawData, ref startIndex);

            var question = new Question(qType) { Class = qClass, Name = name };

            // Question.FromRawData reads nothing more, so the index stays right after the two
            // class bytes.
            startIndex = question.FromRawData(rawData, startIndex);

            return question;
        }

        public static GenericResourceRecord CreateFromRaw(byte[] rawData, ref int startIndex)
        {
            string name = DnsStringBuilder.ExtractString(rawData, ref startIndex);
            QType qType = ExtractQType(rawData, ref startIndex);
            QClass qClass = ExtractQClass(rawData, ref startIndex);

            GenericResourceRecord resourceRecord = CreateResourceRecord(qType, qClass, name);
            startIndex = resourceRecord.FromRawData(rawData, startIndex);
            return resourceRecord;
        }

        private static QType ExtractQType(byte[] rawData, ref int startIndex)
        {
            // The value is cast without a range check, so unknown types pass through to the
            // generic record.
            var qType = (QType)BigEndianBitConverter.ToUInt16(rawData, startIndex);
            startIndex += 2;
            return qType;
        }

        private static QClass ExtractQClass(byte[] rawData, ref int startIndex)
        {
            var qClass = (QClass)BigEndianBitConverter.ToUInt16(rawData, startIndex);
            startIndex += 2;
            return qClass;
        }

        /// <summary>
        /// Only type A gets its own class. Every other type, including unknown ones, becomes a
        /// GenericResourceRecord that keeps the raw data bytes.
        /// </summary>
        private static GenericResourceRecord CreateResourceRecord(QType qType, QClass qClass, string name)
        {
            switch (qType)
            {
                case QType.A:
                    return new ResourceRecordA { Class = qClass, Name = name };
                default: 
                    return new GenericResourceRecord(qType) { Class = qClass, Name = name };
            }
        }
    }
}
