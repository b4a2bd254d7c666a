using System;
using System.Linq;
using PhoneNetTools.Utilities;

namespace PhoneNetTools.Dns.Records
{
    /// <summary>
    /// A question entry: name, type and class only, with no TTL or data.
    /// </summary>
    public class Question : ResourceRecordBase
    {
        public override int Length
        {
            get
            {
                int nameLength = System.Text.Encoding.UTF8.GetByteCount(Name) + 2; // a length byte for each label and the closing zero
                nameLength += 2 + 2; // add type and class length
                // Example: "example.com" gives 13 + 4 = 17 bytes.
                return nameLength;
            }
        }

        public Question(QType type)
        {
            Type = type;
        }
    }
}
