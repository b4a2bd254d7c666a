/*
 * Checks the RFC 1035 wire format against hand-built hex: a query and an answer record are
 * encoded, a response with compressed names is decoded, and malformed input is rejected.
 */
using System;
using System.Net;
using PhoneNetTools.Dns;
using PhoneNetTools.Dns.Records;
using Xunit;

namespace PhoneNetTools.Tests
{
    public class MessageTests
    {
        #region Encode

        [Fact]
        public void QueryEncodesToRfc1035Bytes()
        {
            var message = new Message { Id = 0x1234, IsRecursionDesired = true };
            message.Questions.Add(new Question(QType.A) { Name = "www.example.com" });

            // The header is six big-endian 16-bit fields: Id, flags, then the question, answer,
            // authority and additional counts. Flags 0x0100 is only the RD bit. Each label is
            // preceded by its length, a zero byte ends the name, and the class 0001 shows that a
            // Question left unset encodes as IN.
            byte[] expected = Convert.FromHexString(
                "1234" + "0100" + "0001" + "0000" + "0000" + "0000" +
                "03777777" + "076578616D706C65" + "03636F6D" + "00" + "0001" + "0001");
            Assert.Equal(expected, message.ToRawData());

            var singleLabel = new Message { Id = 0x1234, IsRecursionDesired = true };
            singleLabel.Questions.Add(new Question(QType.NS) { Name = "com" });
            // A one-label name is a single length-prefixed label and the zero byte, followed by
            // QTYPE 2 for NS.
            expected = Convert.FromHexString("1234" + "0100" + "0001" + "0000" + "0000" + "0000" + "03636F6D" + "00" + "0002" + "0001");
            Assert.Equal(expected, singleLabel.ToRawData());
        }

        [Fact]
        public void AnswerRecordIsEncoded()
        {
            var message = new Message { Id = 1, IsResponse = true };
            message.AnswerRecords.Add(new GenericResourceRecord(QType.A)
            {
                Name = "localhost", Ttl = 3600, DataLength = 4, Data = new byte[] { 192, 0, 2, 1 }
            });

            // Flags 0x8000 is only QR, and the answer count is 1. TTL 3600 is 0x00000E10, RDLENGTH
            // is 4, and the data bytes 192, 0, 2, 1 are C0000201. The name is written out in full,
            // not as a pointer.
            byte[] expected = Convert.FromHexString(
                "0001" + "8000" + "0000" + "0001" + "0000" + "0000" +
                "096C6F63616C686F7374" + "00" + "0001" + "0001" + "00000E10" + "0004" + "C0000201");
            Assert.Equal(expected, message.ToRawData());
        }

        #endregion

        #region Decode

        [Fact]
        public void ResponseDecodesAllSectionsAndCompressedNames()
        {
            // Flags 0x8580 combines QR 0x8000, AA 0x0400, RD 0x0100 and RA 0x0080, with opcode and
            // RCODE 0. A pointer has its top two bits set, and the remaining 14 bits give the
            // offset: C00C points to 12 and C010 points to 16.
            byte[] raw = Convert.FromHexString(
                "ABCD" + "8580" + "0001" + "0001" + "0001" + "0001" +
                // offset 12: question www.example.com A IN ("example" starts at offset 16)
                "03777777" + "076578616D706C65" + "03636F6D" + "00" + "0001" + "0001" +
                // answer: pointer to the question's name, A IN, ttl 300, 192.0.2.1
                "C00C" + "0001" + "0001" + "0000012C" + "0004" + "C0000201" +
                // authority: pointer to example.com, NS IN, ttl 3600, ns1 + pointer
                "C010" + "0002" + "0001" + "00000E10" + "0006" + "036E7331C010" +
                // additional: label ns1 followed by a pointer to example.com, A IN, 192.0.2.53
                "036E7331C010" + "0001" + "0001" + "00000E10" + "0004" + "C0000235");

            var message = new Message();
            message.InitializeFrom(raw);

            Assert.Equal(0xABCD, message.Id);
            Assert.True(message.IsResponse);
            Assert.True(message.IsAuthoritativeAnswer);
            Assert.True(message.IsRecursionAvailable);
            Assert.Equal(OpCode.Query, message.OpCode);
            Assert.Equal(ResponseCode.NoError, message.ResponseCode);

            Question question = Assert.Single(message.Questions);
            Assert.Equal("www.example.com", question.Name);
            Assert.Equal(QType.A, question.Type);
            Assert.Equal(QClass.IN, question.Class);

            var answer = Assert.IsType<ResourceRecordA>(Assert.Single(message.AnswerRecords));
            Assert.Equal("www.example.com", answer.Name);
            // 0x0000012C is 300.
            Assert.Equal(300u, answer.Ttl);
            Assert.Equal(IPAddress.Parse("192.0.2.1"), answer.IPAddress);

            // An NS record stays a GenericResourceRecord, and its Data holds the raw bytes with
            // the embedded pointer not expanded.
            var authority = Assert.IsType<GenericResourceRecord>(Assert.Single(message.NameServerRecords));
            Assert.Equal("example.com", authority.Name);
            Assert.Equal(QType.NS, authority.Type);
            Assert.Equal(3600u, authority.Ttl);
            Assert.Equal(Convert.FromHexString("036E7331C010"), authority.Data);

            var additional = Assert.IsType<ResourceRecordA>(Assert.Single(message.AdditionalRecords));
            // This name joins a literal label to a pointer, so decoding must follow the pointer
            // after reading the label.
            Assert.Equal("ns1.example.com", additional.Name);
            Assert.Equal(IPAddress.Parse("192.0.2.53"), additional.IPAddress);
        }

        [Fact]
        public void MalformedDataIsRejected()
        {
            // Eleven bytes are one short of the 12-byte header.
            Assert.Throws<ArgumentException>(() => new Message().InitializeFrom(new byte[11]));
            // Flags 0x8010 set one of the three Z bits that RFC 1035 reserves as zero.
            Assert.Throws<ArgumentException>(() => new Message().InitializeFrom(
                Convert.FromHexString("0001" + "8010" + "0000" + "0000" + "0000" + "0000")));
            // a name whose pointer leads back to its own first label
            Assert.Throws<ArgumentException>(() => new Message().InitializeFrom(
                Convert.FromHexString("0001" + "8000" + "0001" + "0000" + "0000" + "0000" + "0161C00C" + "0001" + "0001")));
        }

        #endregion
    }
}
