using System;
using System.Linq;
using PhoneNetTools.Utilities;

namespace PhoneNetTools.Dns.Records
{
    public class Question : ResourceRecordBase
    {
        public override int Length
        {
            get
            {
                int dotCount = Name.Count(o => o == '.');
                int nameLength = Name.Length + (dotCount > 0 ? 1 : 0) + 1;
                nameLength += 2 + 2; // add type and class length
                return nameLength;
            }
        }

        public Question(QType type)
        {
            Type = type;
        }
    }
}
