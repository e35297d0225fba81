/*
 * Tests that an mDNS query turned into bytes and extended into a reply parses back with its
 * header, its question and a compressed answer. They also check that malformed input is rejected
 * with InvalidDataException.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Beet.Tests
{
    public class MdnsMessageTests
    {
        [Fact]
        public void ReplyToReverseQueryIsParsedWithCompressedNames()
        {
            var query = new MdnsMessage { TransactionId = 7, Flags = 0x0100 };
            query.Queries.Add(new MdnsQuery { Name = "4.3.2.1.in-addr.arpa", Type = 12, Class = 0x8001 });
            byte[] sent = query.ToByteArray();

            // The reply repeats the question and answers it; the answer's name points back to it.
            byte[] answer = { 0xC0, 0x0C, 0, 12, 0x80, 1, 0, 0, 0, 120, 0, 14,
                6, (byte)'l', (byte)'a', (byte)'p', (byte)'t', (byte)'o', (byte)'p',
                5, (byte)'l', (byte)'o', (byte)'c', (byte)'a', (byte)'l', 0 };
            byte[] reply = sent.Concat(answer).ToArray();
            // Rewrites the high header flags byte so the parsed message counts as a response.
            reply[2] = 0x84;
            // This is the low byte of the answer count; without it the appended record would not
            // be read as an answer.
            reply[7] = 1;

            MdnsMessage parsed = MdnsMessage.FromByteArray(reply);

            Assert.True(parsed.IsResponse());
            Assert.Equal(7, parsed.TransactionId);
            Assert.Equal("4.3.2.1.in-addr.arpa", parsed.Queries.Single().Name);
            Assert.Equal(parsed.Queries[0].Name, parsed.Answers.Single().Name);
            Assert.Equal(120, parsed.Answers[0].Ttl);
            Assert.Equal("laptop.local", parsed.Answers[0].DomainName);
        }

        [Fact]
        public void ForwardPointersAndShortMessagesAreRefused()
        {
            int offset = 0;
            // The pointer at offset 0 aims ahead to offset 5 instead of back at earlier data,
            // which GetString must refuse.
            Assert.Throws<InvalidDataException>(() => MdnsMessage.GetString(new byte[] { 0xC0, 0x05, 0, 0, 0, 0 }, ref offset));
            // Three bytes cannot hold the 12-byte message header.
            Assert.Throws<InvalidDataException>(() => MdnsMessage.FromByteArray(new byte[] { 0, 1, 0 }));
        }
    }
}
