/*
 * Runs every resolver test against the dnsmasq fixture through Resolve, which sends an A query
 * with Id 42 and waits up to ten seconds for the callback. It then checks that the callback saw
 * the state object and returns EndDnsRequest's result. Tests that replace the static name-server
 * list put loopback back in finally blocks, so later tests still reach dnsmasq.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PhoneNetTools.Dns;
using PhoneNetTools.Dns.Records;
using Xunit;

namespace PhoneNetTools.Tests
{
    /// <summary>
    /// Requests to dnsmasq with the zone of dnsmasq.conf. One class, as the name-server list is static.
    /// </summary>
    public class DnsResolverTests : IClassFixture<DnsmasqFixture>
    {
        [Fact]
        public void KnownNameGivesItsAddresses()
        {
            Message response = Resolve("multi.phonenet.test");

            // IsResponse is the header's QR bit, which is set on replies and clear on queries.
            Assert.True(response.IsResponse);
            Assert.Equal(ResponseCode.NoError, response.ResponseCode);
            // The addresses are sorted before comparing, so the check passes whatever order the
            // server lists the two A records in.
            Assert.Equal(new[] { "192.0.2.20", "192.0.2.21" },
                response.AnswerRecords.Select(record => Assert.IsType<ResourceRecordA>(record).IPAddress.ToString()).OrderBy(address => address));
        }

        [Fact]
        public void AliasGivesCnameAndTargetAddress()
        {
            Message response = Resolve("alias.phonenet.test");

            // Assert.Collection checks the count and the order: the CNAME for the asked name comes
            // first, then the A record of its target.
            Assert.Collection(response.AnswerRecords,
                cname =>
                {
                    Assert.Equal("alias.phonenet.test", cname.Name);
                    Assert.Equal(QType.CNAME, cname.Type);
                },
                target =>
                {
                    Assert.Equal("www.phonenet.test", target.Name);
                    Assert.Equal(IPAddress.Parse("192.0.2.10"), Assert.IsType<ResourceRecordA>(target).IPAddress);
                });
        }

        [Fact]
        public void UnknownNameGivesNameError()
        {
            Message response = Resolve("nothere.phonenet.test");

            Assert.Equal(ResponseCode.NameError, response.ResponseCode);
            // A name error carries no answers, not even an empty A record.
            Assert.Empty(response.AnswerRecords);
        }

        [Fact]
        public void RequestWithoutQuestionOrNameServerFails()
        {
            // A Message with no question is rejected with ArgumentException while the name-server
            // list still holds loopback.
            Assert.Throws<ArgumentException>(() => new DnsResolver().BeginDnsRequest(new Message(), null, null));

            // With an empty list, the same kind of request fails with InvalidOperationException
            // instead.
            DnsResolver.ClearNameServers();
            try
            {
                Assert.Throws<InvalidOperationException>(() => Resolve("www.phonenet.test"));
            }
            finally
            {
                // The fixture left loopback as the only server, so adding it back restores that
                // state.
                DnsResolver.AddNameServer(IPAddress.Loopback);
            }
        }

        [Fact]
        public void OnlyTheNameServersReplyToTheQueryIsTakenAndSilenceTimesOut()
        {
            // Using another loopback address lets this test bind the DNS port itself without
            // clashing with dnsmasq.
            var serverAddress = IPAddress.Parse("127.0.0.2"); // dnsmasq listens on 127.0.0.1 alone
            DnsResolver.ClearNameServers();
            DnsResolver.AddNameServer(serverAddress);
            try
            {
                // otherSender shares the server's address but gets a free port from port 0, so its
                // replies come from an endpoint that is not the name server.
                using (var nameServer = new UdpClient(new IPEndPoint(serverAddress, DnsResolver.DnsPort)))
                using (var otherSender = new UdpClient(new IPEndPoint(serverAddress, 0)))
                {
                    // The fake server sends three replies in turn. The first, with .99, comes from
                    // the wrong port. The second, with .98, comes from the right endpoint but with
                    // the wrong Id. Only the third, with .10, matches both, and the single-answer
                    // assertion needs the first two to be ignored.
                    Task.Run(() =>
                    {
                        IPEndPoint client = null;
                        var reply = new Message();
                        // Decoding the received query gives the reply the query's Id and question.
                        reply.InitializeFrom(nameServer.Receive(ref client));
                        reply.IsResponse = true;
                        // The answer is written as raw data, yet the client decodes it as a
                        // ResourceRecordA.
                        var answer = new GenericResourceRecord(QType.A) { Name = reply.Questions[0].Name, DataLength = 4, Data = new byte[] { 192, 0, 2, 99 } };
                        reply.AnswerRecords.Add(answer);
                        otherSender.Send(reply.ToRawData(), client);
                        reply.Id++;
                        answer.Data = new byte[] { 192, 0, 2, 98 };
                        nameServer.Send(reply.ToRawData(), client);
                        // Id-- undoes the Id++ above, so the last reply carries the query's Id
                        // again.
                        reply.Id--;
                        answer.Data = new byte[] { 192, 0, 2, 10 };
                        nameServer.Send(reply.ToRawData(), client);
                    });

                    Message response = Resolve("www.phonenet.test");
                    Assert.Equal(IPAddress.Parse("192.0.2.10"), Assert.IsType<ResourceRecordA>(Assert.Single(response.AnswerRecords)).IPAddress);
                }

                var timeout = Assert.Throws<SocketException>(() => Resolve("www.phonenet.test"));
                Assert.Equal(SocketError.TimedOut, timeout.SocketErrorCode);
            }
            finally
            {
                DnsResolver.ClearNameServers();
                DnsResolver.AddNameServer(IPAddress.Loopback);
            }
        }

        private static Message Resolve(string name)
        {
            var query = new Message { Id = 42, IsRecursionDesired = true };
            query.Questions.Add(new Question(QType.A) { Name = name });
            var resolver = new DnsResolver();
            // A fresh object lets Assert.Same prove that the callback's AsyncState is the very
            // object passed in.
            var state = new object();
            var completed = new ManualResetEventSlim();
            object callbackState = null;

            IAsyncResult asyncResult = resolver.BeginDnsRequest(query, result =>
            {
                callbackState = result.AsyncState;
                completed.Set();
            }, state);

            // The bounded wait turns a request that never completes into a test failure instead of
            // a hang.
            Assert.True(completed.Wait(TimeSpan.FromSeconds(10)), "The request did not complete.");
            Assert.Same(state, callbackState);
            return resolver.EndDnsRequest(asyncResult);
        }
    }
}
