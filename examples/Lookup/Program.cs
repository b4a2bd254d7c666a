/*
 * Sends one recursive A query per name on the command line to the single name server given first,
 * and prints each response code and answer record. The name-server list is static, so it is
 * replaced before the resolver is created. Each request blocks in EndDnsRequest until it
 * completes.
 */
using System;
using System.Net;
using PhoneNetTools.Dns;
using PhoneNetTools.Dns.Records;

namespace PhoneNetTools.Examples
{
    /// <summary>
    /// Asks a name server for the A records of names: Lookup &lt;name server address&gt; &lt;name&gt;...
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // At least a server address and one name are needed; exit code 2 marks a usage error,
            // and 0 is returned otherwise.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Lookup <name server address> <name>...");
                return 2;
            }

            DnsResolver.ClearNameServers();
            DnsResolver.AddNameServer(IPAddress.Parse(args[0]));
            var resolver = new DnsResolver();

            for (int i = 1; i < args.Length; i++)
            {
                // The Id is the argument's index, so each query in one run has its own Id; the
                // ushort cast wraps past 65535 names.
                var query = new Message { Id = (ushort)i, IsRecursionDesired = true };
                query.Questions.Add(new Question(QType.A) { Name = args[i] });

                // With no callback or state, EndDnsRequest is called at once and blocks until the
                // request completes.
                Message response = resolver.EndDnsRequest(resolver.BeginDnsRequest(query, null, null));
                Console.WriteLine("{0}: {1}", args[i], response.ResponseCode);
                foreach (GenericResourceRecord record in response.AnswerRecords)
                {
                    // Answers of other types, such as a CNAME, print with an empty address.
                    var recordA = record as ResourceRecordA;
                    Console.WriteLine("  {0} {1} {2}", record.Name, record.Type, recordA != null ? recordA.IPAddress : null);
                }
            }

            return 0;
        }
    }
}
