/*
 * An A-type record that exposes its data as an IP address.
 */
using System;
using System.Net;

namespace PhoneNetTools.Dns.Records
{
    public sealed class ResourceRecordA : GenericResourceRecord
    {
        public IPAddress IPAddress
        {
            get
            {
                // Returns null rather than throwing when fewer than four data bytes are present.
                if (Data == null || DataLength < 4)
                    return null;
                return new IPAddress(Data);
            }
        }

        public ResourceRecordA()
        {
            Type = QType.A;
        }
    }
}
