/*
 * Resolves IPv4 addresses to host names over multicast DNS by sending reverse-lookup PTR queries
 * and caching the replies. MdnsMessage encodes outgoing queries into the DNS wire format and
 * decodes incoming datagrams, following name compression pointers. MdnsNameResolver owns one
 * non-blocking UDP socket. GetHostEntry answers from the ipToName cache and, on a miss, sends a
 * query and returns null. A timer drains the socket every three seconds and fills the cache from
 * matching answers. A name is therefore only returned by a call made after its reply has been
 * processed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Beet
{
    
    /// <summary>
    /// One question entry: the queried name in dotted form, with its record type and class as read
    /// from or written to the wire.
    /// </summary>
    class MdnsQuery
    {
        public string Name { get; set; }
        public UInt16 Type { get; set; }
        public UInt16 Class { get; set; }
    }
    
    /// <summary>
    /// One answer record. DomainName is set only for PTR records, and for other types only the
    /// header fields are kept while the data is skipped.
    /// </summary>
    class MdnsAnswer
    {
        public string Name { get; set; }
        public UInt16 Type { get; set; }
        public UInt16 Class { get; set; }
        public Int32 Ttl { get; set; }
        public UInt16 Length { get; set; }
        public string DomainName { get; set; }
    }

    /// <summary>
    /// Header and record lists of a DNS message. The query and answer counts are not stored but are
    /// taken from the list sizes when encoding.
    /// </summary>
    class MdnsMessage
    {
        public UInt16 TransactionId { get; set; }
        public UInt16 Flags { get; set; }
        public UInt16 AuthorityRrs { get; set; }
        public UInt16 AdditionalRrs { get; set; }

        public List<MdnsQuery> Queries { get; set; }
        public List<MdnsAnswer> Answers { get; set; }

        public MdnsMessage()
        {
            Queries = new List<MdnsQuery>();
            Answers = new List<MdnsAnswer>();
        }

        public bool IsResponse()
        {
            // The top flag bit is the QR bit, which is set in responses.
            return 0x8000 == (Flags & 0x8000);
        }

        public bool IsTruncated()
        {
            // The TC bit marks a message cut short, whose records may be incomplete.
            return 0x0200 == (Flags & 0x0200);
        }

        public int GetOpcode()
        {
            // Returns the opcode bits in place, not shifted down, so the result is only meaningful
            // when compared with zero, the standard query, as the resolver does.
            return Flags & 0x7800;
        }

        public int GetResponseCode()
        {
            return Flags & 0x000F;
        }

        /// <summary>
        /// Reads the 12-byte header and then each query and answer in order, moving offset through
        /// the buffer. Any read past the end throws InvalidDataException. Authority and additional
        /// records are counted but not parsed.
        /// </summary>
        public static MdnsMessage FromByteArray(byte[] bytes)
        {
            MdnsMessage message = new MdnsMessage();
            int offset = 0;

            message.TransactionId = GetUShort(bytes, ref offset);
            message.Flags = GetUShort(bytes, ref offset);
            UInt16 queryRrs = GetUShort(bytes, ref offset);
            UInt16 answerRrs = GetUShort(bytes, ref offset);
            message.AuthorityRrs = GetUShort(bytes, ref offset);
            message.AdditionalRrs = GetUShort(bytes, ref offset);

            // Get queries records
            for (int i = 0; i < queryRrs; i++)
            {
                MdnsQuery query = new MdnsQuery();

                query.Name = GetString(bytes, ref offset);
                query.Type = GetUShort(bytes, ref offset);
                query.Class = GetUShort(bytes, ref offset);

                message.Queries.Add(query);
            }

            // Get answer records
            for (int i = 0; i < answerRrs; i++)
            {
                MdnsAnswer answer = new MdnsAnswer();

                answer.Name = GetString(bytes, ref offset);
                answer.Type = GetUShort(bytes, ref offset);
                answer.Class = GetUShort(bytes, ref offset);
                answer.Ttl = GetInt(bytes, ref offset);
                answer.Length = GetUShort(bytes, ref offset);

                // Only PTR data is decoded; the data of other record types is skipped.
                if (12 == answer.Type) // The type 12 is a Domain Name
                {
                    answer.DomainName = GetString(bytes, ref offset);
                }
                else
                {
                    // Skips the data by its declared length so that the next record starts at the
                    // right offset.
                    offset += answer.Length;
                }

                message.Answers.Add(answer);
            }

            return message;
        }

        /// <summary>
        /// Encodes the header and the queries only; answers are counted in the header but never
        /// written. Each label goes through BinaryWriter.Write(string), whose length prefix is a
        /// single byte for strings under 128 bytes. This gives the DNS form of a length byte
        /// followed by the text, and the zero byte that follows ends the name.
        /// </summary>
        public byte[] ToByteArray()
        {
            MemoryStream ms = new MemoryStream();

            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(GetBytes(TransactionId));
                writer.Write(GetBytes(Flags));
                writer.Write(GetBytes((UInt16)Queries.Count));
                writer.Write(GetBytes((UInt16)Answers.Count));
                writer.Write(GetBytes(AuthorityRrs));
                writer.Write(GetBytes(AdditionalRrs));

                foreach (MdnsQuery query in Queries)
                {
                    string[] parts = query.Name.Split('.');
                    foreach (var part in parts)
                    {
                        writer.Write(part);
                    }
                    writer.Write((byte)0x00);
                    writer.Write(GetBytes(query.Type));
                    writer.Write(GetBytes(query.Class));
                }
            }

            return ms.ToArray();
        }

        public static byte[] GetBytes(UInt16 value)
        {
            // Goes through a 32-bit network-order value and keeps its last two bytes, which hold
            // the 16-bit value big-endian on either host byte order. For example, 0x0100 becomes
            // 00 00 01 00 and yields the bytes 01 00.
            byte[] bytes = BitConverter.GetBytes(
                IPAddress.HostToNetworkOrder((Int32)value));

            byte[] ushortInBytes = new byte[2];
            Array.Copy(bytes, 2, ushortInBytes, 0, 2);

            return ushortInBytes;
        }

        public static UInt16 GetUShort(byte[] networkBytes, ref int offset)
        {
            EnsureAvailable(networkBytes, offset, 2);
            // Reads two bytes in host order, swaps the whole 32-bit value and takes its upper
            // half, which decodes the pair big-endian. The bytes 01 00 give 256.
            int networkInt = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt16(networkBytes, offset));
            byte[] hostBytes = BitConverter.GetBytes(networkInt);
            offset = offset + 2;
            return BitConverter.ToUInt16(hostBytes, 2);
        }

        public static int GetInt(byte[] networkBytes, ref int offset)
        {
            EnsureAvailable(networkBytes, offset, 4);
            int networkInt = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(networkBytes, offset));
            offset = offset + 4;
            return networkInt;
        }

        /// <summary>
        /// Decodes a name that may be compressed, starting at offset. Afterwards offset sits past
        /// the name's own bytes: past the terminating zero, or, for a compressed name, past its
        /// first two-byte pointer, not past the bytes that pointer leads to.
        /// </summary>
        public static string GetString(byte[] bytes, ref int offset)
        {
            // See this: http://www.zytrax.com/books/dns/ch15/#name
            bool isOffset = false;
            int start = offset;
            int limit = offset;
            ASCIIEncoding encoding = new ASCIIEncoding();
            List<string> array = new List<string>();
            byte length = 0x00;

            do
            {
                EnsureAvailable(bytes, start, 1);
                length = bytes[start++];

                // Both top bits set mark a pointer. Its other 6 bits together with the next byte
                // form a 14-bit absolute offset into the message, so C0 0C points to offset 12,
                // the first byte after the header.
                if (0xC0 == (length & 0xC0))
                {
                    EnsureAvailable(bytes, start, 1);
                    int pointer = ((length & 0x3F) << 8) | bytes[start++];
                    // Each pointer must land strictly before the name's start or the previous
                    // pointer's target. Successive jumps therefore move backward, and a cycle of
                    // pointers cannot loop forever.
                    if (pointer >= limit)
                    {
                        throw new InvalidDataException("Invalid name compression pointer.");
                    }
                    // Only the first pointer decides where the caller resumes reading.
                    if (!isOffset)
                    {
                        offset = start;
                    }
                    limit = pointer;
                    start = pointer;
                    isOffset = true;
                    continue;
                }

                // A zero length byte adds no label and ends the loop.
                if (0 < length)
                {
                    EnsureAvailable(bytes, start, length);
                    byte[] part = new byte[length];
                    Array.Copy(bytes, start, part, 0, length);
                    string item = encoding.GetString(part);

                    array.Add(item);

                    start = start + length;
                }
            }
            while (0 < length);

            if (!isOffset)
            {
                offset = start;
            }

            // Labels are joined with dots, so 3 "foo" 5 "local" 0 yields foo.local.
            return String.Join(".", array.ToArray());
        }

        private static void EnsureAvailable(byte[] bytes, int offset, int count)
        {
            // Written as offset > Length - count so that, with count checked non-negative, the sum
            // cannot overflow for large offsets.
            if (null == bytes || offset < 0 || count < 0 || offset > bytes.Length - count)
            {
                throw new InvalidDataException("Unexpected end of message.");
            }
        }
    }
    
    /// <summary>
    /// Changing LocalAddress after construction does not rebind the socket, which stays on the
    /// address given to the constructor.
    /// </summary>
    public class MdnsNameResolver
    {
        static NLog.Logger logger = NLog.LogManager.GetLogger("MdnsNameResolver");

        private System.Threading.Timer timer;
        /// <summary>
        /// Keyed by the dotted IPv4 text as passed to GetHostEntry. It is written from the timer
        /// thread and read by callers, and newer replies overwrite older entries while nothing is
        /// ever removed.
        /// </summary>
        private ConcurrentDictionary<string, string> ipToName;

        public IPAddress LocalAddress { get; set; }

        private Socket socket;

        public MdnsNameResolver(IPAddress localAddress)
        {
            int capacity = 101; // Should be a prime number
            int cores = Environment.ProcessorCount;
            int concurrencyLevel = 2 * cores;

            ipToName = new ConcurrentDictionary<string,string>(concurrencyLevel, capacity);

            CreateSockets(localAddress);
            // Polls for replies every 3 seconds, starting immediately. The timer holds the resolver
            // only weakly, so a dropped resolver is finalized, which stops the timer.
            timer = new Timer(state => {
                var resolver = (MdnsNameResolver)((WeakReference)state).Target;
                if (resolver != null) resolver.CheckForNames(null);
            }, new WeakReference(this), 0, 3000);
            LocalAddress = localAddress;
        }

        ~MdnsNameResolver()
        {
            if (timer != null)
            {
                timer.Dispose();
            }

            socket.Close();
        }

        /// <summary>
        /// Returns the cached name for ip, or null. On a miss it sends one PTR query to the mDNS
        /// group and still returns null, and every later miss sends another. A reply is stored by
        /// CheckForNames on a later tick, so callers must ask again.
        /// </summary>
        public string GetHostEntry(string ip)
        {
            string hostName;

            ipToName.TryGetValue(ip, out hostName);

            if (null == hostName && null != socket)
            {
                MdnsMessage message = new MdnsMessage();
                Random random = new Random();
                IPEndPoint remote = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);
                byte[] bytes;

                message.TransactionId = (ushort)random.Next(32767);
                // 0x0100 sets only the recursion-desired bit of a standard query.
                message.Flags = 0x0100;
                MdnsQuery query = new MdnsQuery();
                query.Name = ReverseStringItems(ip, '.') + ".in-addr.arpa";
                query.Type = 12;
                // Class IN (1) with the top bit set, which in multicast DNS asks for a unicast
                // reply, so the answer comes back to this socket's own port.
                query.Class = 0x8001;
                message.Queries.Add(query);

                bytes = message.ToByteArray();

                try
                {
                    // Send failures are swallowed, and the caller gets null just as on any other
                    // miss.
                    socket.SendTo(bytes, remote);
                }
                catch (Exception)
                {
                    // Do nothing, but ignore...
                }
            }

            return hostName;
        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread rather than the caller's.
        /// </summary>
        private void CheckForNames(Object stateInfo)
        {
            if (null != socket)
            {
                byte[] bytes;
                // The socket is non-blocking, so the tick returns once nothing is queued.
                int available;
                while ((available = socket.Available) > 0)
                {
                    bytes = new byte[available];
                    SocketError error;
                    // A UDP receive returns one datagram, so each tick loops over the queued replies.
                    int received = socket.Receive(bytes, 0, available, SocketFlags.None, out error);
                    if (SocketError.Success == error)
                    {
                        MdnsMessage message;
                        try
                        {
                            message = MdnsMessage.FromByteArray(bytes);
                        }
                        catch (InvalidDataException)
                        {
                            // Malformed messages are ignored
                            continue;
                        }

                        // Accepts only complete, successful standard-query responses whose answers
                        // pair one to one with the echoed queries. Any other reply is dropped.
                        if (message.IsResponse()
                            && !message.IsTruncated()
                            && 0x0000 == message.GetResponseCode()
                            && 0x0000 == message.GetOpcode()
                            && message.Queries.Count == message.Answers.Count)
                        {
                            for (int i = 0; i < message.Queries.Count; i++)
                            {
                                MdnsQuery query = message.Queries[i];
                                MdnsAnswer answer = message.Answers[i];

                                // The class test looks only at the low bit, so class IN is
                                // accepted with or without the cache-flush top bit.
                                if (query.Name.Equals(answer.Name)
                                    && 12 == answer.Type // The type 12 is a Domain Name
                                    && 1 == (answer.Class & 1)) // The class Inet
                                {
                                    String ip = Regex.Replace(answer.Name, "\\.in-addr\\.arpa", "");
                                    ip = ReverseStringItems(ip, '.');
                                    ipToName[ip] = answer.DomainName;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Port 0 lets the system pick a free port, which is where unicast replies arrive.
        /// </summary>
        private void CreateSockets(IPAddress localAddress)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(localAddress, 0));
            socket.Blocking = false;
        }

        private String ReverseStringItems(String str, char sep)
        {
            // Create a list from the string items
            var splitted = str.Split(sep).ToList();
            // Reverse items order
            splitted.Reverse();
            // Create a string array from the list
            var rs = splitted.ToArray();
            // Build the reversed string and return it
            return String.Join(sep + "", rs);
        }
    }
}
