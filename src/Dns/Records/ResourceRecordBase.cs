using System;
using PhoneNetTools.Utilities;

namespace PhoneNetTools.Dns.Records
{
    public abstract class ResourceRecordBase
    {
        public string Name { get; set; }
        public QType Type { get; protected set; }
        public QClass Class { get; set; }
        public abstract int Length { get; }

        /// <summary>
        /// Class defaults to IN. Type keeps its default unless a constructor or subclass sets it.
        /// </summary>
        protected ResourceRecordBase()
        {
            Class = QClass.IN;
        }

        protected ResourceRecordBase(QType type) : this()
        {
            Type = type;
        }

        /// <summary>
        /// Gets the raw bytes which represent the query.
        /// </summary>
        /// <param name="rawData">The raw data were the raw array will be stored to.</param>
        /// <param name="startIndex">Thes tart index to write the data.</param>
        public virtual int ToRawData(byte[] rawData, int startIndex)
        {
            string[] labels = Name.Split('.');
            foreach (string label in labels)
            {
                byte[] labelAsBytes = System.Text.Encoding.UTF8.GetBytes(label);
                rawData[startIndex] = (byte)labelAsBytes.Length;
                Array.Copy(labelAsBytes, 0, rawData, startIndex + 1, labelAsBytes.Length);
                startIndex += labelAsBytes.Length + 1;
            }

            // The zero-length label ends the name.
            rawData[startIndex] = 0;
            startIndex++;

            byte[] temp = BigEndianBitConverter.GetBytes((ushort)Type);
            Array.Copy(temp, 0, rawData, startIndex, temp.Length);
            startIndex += temp.Length;

            temp = BigEndianBitConverter.GetBytes((ushort)Class);
            Array.Copy(temp, 0, rawData, startIndex, temp.Length);
            startIndex += temp.Length;

            return startIndex;
        }

        /// <summary>
        /// Sets the content of an array aof raw bytes.
        /// </summary>
        /// <param name="rawData">The raw data.</param>
        /// <param name="startIndex">The start index.</param>
        public virtual int FromRawData(byte[] rawData, int startIndex)
        {
            // The factory reads the name, type and class, so the base reads nothing and leaves the
            // index unchanged.
            return startIndex;
        }
    }
}
