/*
 * Checks a DNS routing resolver end to end against hand-built DNS wire messages and reports each
 * outcome through a caller-supplied check callback. Helpers build queries and answers byte by
 * byte, so tests can flip single header or length bytes and see whether parsing fails. The UDP and
 * TCP groups run the resolver against a throwaway loopback upstream. Socket-factory counters then
 * show whether the resolver used the tunnel path or the direct path, and callbacks record which
 * addresses it learned. Run calls the three groups in a fixed order, and each group builds its own
 * fixtures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ZaldeVia {
    /// <summary>
    /// All messages use the fixed transaction ID 0x1234 from Query, so answers built by Answer
    /// match their query's ID unless a test corrupts it.
    /// </summary>
    internal static class RoutingDnsTests {
        /// <summary>
        /// Filled in by Udp: the resolver's reply plus how many sockets each factory created during
        /// one HandleUdp call.
        /// </summary>
        private sealed class UdpResult { internal byte[] Response; internal int TunnelCalls; internal int DirectCalls; }
        /// <summary>
        /// Binds to loopback port 0 so the OS picks a free port; a stream socket gets TCP and any
        /// other type gets UDP.
        /// </summary>
        private static Socket Bound(SocketType type) { var s = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp); s.Bind(new IPEndPoint(IPAddress.Loopback, 0)); return s; }
        /// <summary>
        /// Writes the low 16 bits big-endian (network order), which is what DNS counts, types,
        /// classes and lengths need, and also the TCP length prefix.
        /// </summary>
        private static void Put16(Stream stream, int value) { stream.WriteByte((byte)(value >> 8)); stream.WriteByte((byte)value); }
        private static void Put32(Stream stream, uint value) { stream.WriteByte((byte)(value >> 24)); stream.WriteByte((byte)(value >> 16)); stream.WriteByte((byte)(value >> 8)); stream.WriteByte((byte)value); }
        /// <summary>
        /// Encodes a dotted name as length-prefixed labels ending in a zero byte, with no
        /// compression and no checks on label or total length, so tests can build oversized names.
        /// </summary>
        private static byte[] Name(string name) {
            var stream = new MemoryStream();
            foreach (var label in name.Split('.')) { var b = Encoding.ASCII.GetBytes(label); stream.WriteByte((byte)b.Length); stream.Write(b, 0, b.Length); }
            stream.WriteByte(0); return stream.ToArray();
        }
        /// <summary>
        /// Returns header plus one question; the class is always 1 (IN), and type defaults to 1
        /// (A).
        /// </summary>
        private static byte[] Query(string name, int type = 1, bool edns = false) {
            var stream = new MemoryStream();
            // Header: ID 0x1234, flags 0x01 00 (recursion desired), QDCOUNT 1, ANCOUNT and NSCOUNT
            // 0, ARCOUNT 1 only when an EDNS OPT record follows.
            byte[] header = new byte[] { 0x12, 0x34, 0x01, 0, 0, 1, 0, 0, 0, 0, 0, (byte)(edns ? 1 : 0) };
            stream.Write(header, 0, 12); var n = Name(name); stream.Write(n, 0, n.Length); Put16(stream, type); Put16(stream, 1);
            // OPT pseudo-record: root owner name, type 41, the class field carrying the advertised
            // UDP payload size 4096, zero TTL and empty data.
            if (edns) { stream.WriteByte(0); Put16(stream, 41); Put16(stream, 4096); Put32(stream, 0); Put16(stream, 0); }
            return stream.ToArray();
        }
        /// <summary>
        /// Builds one resource record; class is fixed at 1, and RDLENGTH is written from
        /// data.Length, so truncating it later needs the length bytes patched by hand.
        /// </summary>
        private static byte[] Record(string owner, int type, uint ttl, byte[] data) {
            // A null owner becomes the compression pointer 0xC00C, which points at offset 12,
            // where the question name starts.
            var stream = new MemoryStream(); var n = owner == null ? new byte[] { 0xc0, 0x0c } : Name(owner);
            stream.Write(n, 0, n.Length); Put16(stream, type); Put16(stream, 1); Put32(stream, ttl); Put16(stream, data.Length); stream.Write(data, 0, data.Length); return stream.ToArray();
        }
        /// <summary>
        /// Builds a response to a parsed query by reusing Query's header and question, then
        /// appending the given records as the answer section.
        /// </summary>
        private static byte[] Answer(byte[] query, params byte[][] records) {
            DnsPolicyResolver.DnsMessage request; if (!DnsPolicyResolver.DnsMessage.TryParseQuery(query, out request)) throw new Exception("invalid test query");
            // The header array also holds the question. Bytes 2–3 become 0x81 0x80 (response,
            // recursion desired and available, RCODE 0), and bytes 6–7 hold the big-endian answer
            // count.
            var stream = new MemoryStream(); var header = Query(request.Question.Name, request.Question.Type, false); header[2] = 0x81; header[3] = 0x80; header[6] = (byte)(records.Length >> 8); header[7] = (byte)records.Length; stream.Write(header, 0, header.Length);
            foreach (var record in records) stream.Write(record, 0, record.Length); return stream.ToArray();
        }
        /// <summary>
        /// A single A record whose owner points back at the question name, with a given TTL and
        /// IPv4 address.
        /// </summary>
        private static byte[] A(byte[] query, uint ttl = 300, string ip = "203.0.113.42") { return Answer(query, Record(null, 1, ttl, IPAddress.Parse(ip).GetAddressBytes())); }
        /// <summary>
        /// Parses the query first because TryParseResponse checks the answer against that request;
        /// false if either parse fails.
        /// </summary>
        private static bool TryParseAnswer(byte[] query, byte[] answer, out DnsPolicyResolver.DnsMessage parsed) {
            parsed = null; DnsPolicyResolver.DnsMessage request;
            return DnsPolicyResolver.DnsMessage.TryParseQuery(query, out request) && DnsPolicyResolver.DnsMessage.TryParseResponse(answer, request, out parsed);
        }
        /// <summary>
        /// True only for a response (QR bit 0x80 set) whose RCODE, the low four bits of byte 3, is
        /// 2, i.e. SERVFAIL.
        /// </summary>
        private static bool IsFailure(byte[] response) { return response != null && response.Length >= 12 && (response[2] & 0x80) != 0 && (response[3] & 0x0f) == 2; }

        /// <summary>
        /// The check delegate receives a pass flag and a description; the groups run parser checks
        /// first, then UDP policy, then TCP.
        /// </summary>
        public static void Run(Action<bool, string> check) {
            ParserTests(check); PolicyAndUdpTests(check); TcpTests(check);
        }

        /// <summary>
        /// Parser-only checks with no sockets, covering query normalization, bounds, compression
        /// pointers, answer validation and domain classification.
        /// </summary>
        private static void ParserTests(Action<bool, string> check) {
            DnsPolicyResolver.DnsMessage message;
            var query = Query("LineageClassic.PlayNC.com");
            check(DnsPolicyResolver.DnsMessage.TryParseQuery(query, out message) && message.Question.Name == "lineageclassic.plaync.com" && message.Question.Type == 1, "DNS question normalizes labels without using system DNS cache");
            // Tries every prefix length from 0 to query.Length - 1, so each cut point inside the
            // header, labels and question fields must fail.
            check(Enumerable.Range(0, query.Length).All(length => !DnsPolicyResolver.DnsMessage.TryParseQuery(query.Take(length).ToArray(), out message)), "every truncated DNS question is rejected without an out-of-bounds read");
            // Byte 5 is the low byte of QDCOUNT, so this claims two questions while only one is
            // present.
            var corrupt = (byte[])query.Clone(); corrupt[5] = 2;
            check(!DnsPolicyResolver.DnsMessage.TryParseQuery(corrupt, out message), "multi-question DNS requests are rejected instead of mixing routing policies");
            // The question name starts at offset 12, so a pointer to 12 placed there points at
            // itself.
            corrupt = (byte[])query.Clone(); corrupt[12] = 0xc0; corrupt[13] = 12;
            check(!DnsPolicyResolver.DnsMessage.TryParseQuery(corrupt, out message), "self-referencing DNS compression pointer is rejected");
            // Offset 14 lies after the pointer's own position, so this tests a pointer that jumps
            // forward.
            corrupt = (byte[])query.Clone(); corrupt[12] = 0xc0; corrupt[13] = 14;
            check(!DnsPolicyResolver.DnsMessage.TryParseQuery(corrupt, out message), "forward DNS compression pointer is rejected");
            // Label "a" at offset 12, then a pointer back to 12, forms a loop that would expand
            // without end if the walk were unbounded.
            corrupt = (byte[])query.Clone(); corrupt[12] = 1; corrupt[13] = (byte)'a'; corrupt[14] = 0xc0; corrupt[15] = 12;
            check(!DnsPolicyResolver.DnsMessage.TryParseQuery(corrupt, out message), "backward DNS compression cycle is rejected within a bounded walk");
            // Four 63-byte labels encode to 4 × 64 + 1 = 257 bytes, just over 255.
            var longName = Query(new string('a', 63) + "." + new string('b', 63) + "." + new string('c', 63) + "." + new string('d', 63));
            check(!DnsPolicyResolver.DnsMessage.TryParseQuery(longName, out message), "expanded DNS names exceeding the 255-byte wire limit are rejected");
            var valid = A(query, 300, "203.0.113.42");
            DnsPolicyResolver.DnsMessage parsed;
            check(TryParseAnswer(query, valid, out parsed) && parsed.LearnedAddresses().Length == 1 && parsed.LearnedAddresses()[0].TtlSeconds == 300, "compressed DNS A answer retains public IPv4 and TTL");
            // Flipping the low bit of byte 1 changes the ID from 0x1234 to 0x1235.
            corrupt = (byte[])valid.Clone(); corrupt[1] ^= 1;
            check(!TryParseAnswer(query, corrupt, out parsed), "DNS response must match request transaction ID");
            // Clearing bit 0x80 of byte 2 turns the QR flag off, so the answer claims to be a
            // query.
            corrupt = (byte[])valid.Clone(); corrupt[2] &= 0x7f;
            check(!TryParseAnswer(query, corrupt, out parsed), "DNS upstream query cannot masquerade as an answer");
            // 0x8F sets RCODE to 15 while keeping the RA bit.
            corrupt = (byte[])valid.Clone(); corrupt[3] = 0x8f;
            check(!TryParseAnswer(query, corrupt, out parsed), "invalid DNS query response code is rejected");
            check(!TryParseAnswer(Query("other.plaync.com"), valid, out parsed), "DNS answer must echo the exact question and type");
            // In an A answer the last six bytes are RDLENGTH plus four address bytes; setting
            // RDLENGTH to 8 claims four bytes past the end.
            corrupt = (byte[])valid.Clone(); corrupt[corrupt.Length - 6] = 0; corrupt[corrupt.Length - 5] = 8;
            check(!TryParseAnswer(query, corrupt, out parsed), "DNS resource data length cannot exceed the packet");
            // The CNAME (TTL 30) leads to an A record (TTL 300), and the expected learned TTL is
            // the smaller one, 30; the unrelated A record is off the chain and must be ignored.
            var chain = Answer(query, Record(null, 5, 30, Name("edge.game.example")), Record("edge.game.example", 1, 300, IPAddress.Parse("203.0.113.55").GetAddressBytes()), Record("unrelated.example", 1, 5, IPAddress.Parse("198.51.100.9").GetAddressBytes()));
            check(TryParseAnswer(query, chain, out parsed) && parsed.LearnedAddresses().Length == 1 && parsed.LearnedAddresses()[0].Address.ToString() == "203.0.113.55" && parsed.LearnedAddresses()[0].TtlSeconds == 30, "DNS learning follows only the question CNAME chain and shortest TTL");
            // The alias CNAME points back at the question name, so the chain never reaches an
            // address record.
            var loop = Answer(query, Record(null, 5, 30, Name("alias.example")), Record("alias.example", 5, 60, Name("lineageclassic.plaync.com")));
            check(TryParseAnswer(query, loop, out parsed) && parsed.LearnedAddresses().Length == 0, "CNAME loops cannot create a learned route");
            // 2147483649 is 0x80000001, a 32-bit TTL with the top bit set, which the check expects
            // to read as 0.
            check(TryParseAnswer(query, A(query, 2147483649), out parsed) && parsed.LearnedAddresses()[0].TtlSeconds == 0, "DNS TTL high bit is treated as zero rather than a negative or permanent lease");
            check(TryParseAnswer(query, A(query, 30, "192.168.2.1"), out parsed) && parsed.LearnedAddresses().Length == 0, "game DNS private addresses do not create broad tunnel routes");
            // TryParseQuery also reports the advertised EDNS payload size as UdpLimit.
            var edns = Query("example.com", 1, true);
            check(DnsPolicyResolver.DnsMessage.TryParseQuery(edns, out parsed) && parsed.UdpLimit == 4096, "EDNS UDP payload size is parsed with the relay limit");
            // The second and third names contain the game suffix text but not at a label boundary,
            // so matching must compare whole labels.
            check(DnsPolicyResolver.DefaultGameDomain("login.plaync.com") && !DnsPolicyResolver.DefaultGameDomain("plaync.com.evil.example") && !DnsPolicyResolver.DefaultGameDomain("notplaync.com"), "game-domain matching uses DNS label boundaries");
            check(DnsPolicyResolver.IsDirectDomain("www.example.cn") && DnsPolicyResolver.IsDirectDomain("printer.lan") && DnsPolicyResolver.IsDirectDomain("2.1.168.192.in-addr.arpa") && !DnsPolicyResolver.IsDirectDomain("www.example.cn.evil.com"), "direct DNS suffix and private reverse rules use complete labels");
        }

        /// <summary>
        /// Starts a loopback UDP server that answers exactly one datagram through the answer
        /// function. It runs one HandleUdp call with optional learned and game-domain callbacks,
        /// and returns the reply with the factory call counts.
        /// </summary>
        private static UdpResult Udp(byte[] query, Func<byte[], byte[]> answer, Action<DnsLearnedAddress> learned = null, Func<string, bool> gameDomain = null) {
            var result = new UdpResult();
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
                // A 2000 ms receive timeout makes the server task fault instead of hanging if the
                // resolver never sends anything.
                server.Client.ReceiveTimeout = 2000; var endpoint = (IPEndPoint)server.Client.LocalEndPoint;
                // Serves one request only; a second datagram in the same call would go unanswered.
                var task = Task.Run(() => { IPEndPoint remote = null; var request = server.Receive(ref remote); var response = answer(request); server.Send(response, response.Length, remote); });
                // Both factories return loopback-bound sockets and both endpoint lists name the
                // same server, so only the counters show which route the resolver took.
                var resolver = new DnsPolicyResolver(type => { result.TunnelCalls++; return Bound(type); }, type => { result.DirectCalls++; return Bound(type); }, new[] { endpoint }, new[] { endpoint }, learned, gameDomain, 1000);
                // Wait throws if the server task faulted, for example on a receive timeout, so
                // every caller must expect exactly one upstream exchange.
                result.Response = resolver.HandleUdp(query); if (!task.Wait(3000)) throw new Exception("loopback DNS upstream did not complete");
            }
            return result;
        }
        /// <summary>
        /// Routing-policy checks through Udp plus resolvers built directly, covering tunnel versus
        /// direct choice, fail-closed behaviour and truncation.
        /// </summary>
        private static void PolicyAndUdpTests(Action<bool, string> check) {
            var lineage = Query("lineageclassic.plaync.com");
            var learned = new List<DnsLearnedAddress>(); bool callbackCommitted = false;
            // The flag is set inside the callback and read only after HandleUdp returns, so a true
            // value shows the callback ran before the response came back.
            var udp = Udp(lineage, q => A(q), a => { learned.Add(a); callbackCommitted = true; });
            check(udp.TunnelCalls == 1 && udp.DirectCalls == 0 && !IsFailure(udp.Response), "game DNS uses explicitly supplied tunnel socket on loopback transport");
            check(callbackCommitted && learned.Count == 1 && learned[0].Domain == "lineageclassic.plaync.com" && learned[0].RouteViaTunnel, "game A policy callback commits synchronously before DNS response returns");
            learned.Clear();
            // learned.Add fails the check if the resolver reports any address for a domain that is
            // not a game domain.
            udp = Udp(Query("unclassified.example.com"), q => A(q), learned.Add);
            check(udp.TunnelCalls == 1 && udp.DirectCalls == 0 && learned.Count == 0, "unknown public domain uses tunnel DNS without forcing its destination into tunnel policy");
            udp = Udp(Query("www.example.cn"), q => A(q), null);
            check(udp.TunnelCalls == 0 && udp.DirectCalls == 1 && !IsFailure(udp.Response), "explicit CN DNS query uses supplied physical-network resolver socket");
            udp = Udp(Query("www.baidu.com"), q => A(q), null);
            check(udp.DirectCalls == 1 && udp.TunnelCalls == 0 && !IsFailure(udp.Response) && !DnsPolicyResolver.IsDirectDomain("www.baidu.com.example.net"), "reviewed domestic dot-com DNS domains remain direct with exact suffix boundaries");
            // The predicate marks only this name as a game domain, so a tunnel call shows it
            // overrides the direct country-suffix rule.
            udp = Udp(Query("game.example.cn"), q => A(q), _ => { }, domain => domain == "game.example.cn");
            check(udp.TunnelCalls == 1 && udp.DirectCalls == 0, "explicit game-domain policy takes precedence over a direct country suffix");
            // The reply's ID byte is changed, so the resolver must return SERVFAIL, and
            // DirectCalls must stay 0.
            udp = Udp(lineage, q => { var r = A(q); r[0] ^= 1; return r; });
            check(IsFailure(udp.Response) && udp.DirectCalls == 0, "mismatched upstream ID fails closed without retrying over direct network");
            udp = Udp(lineage, q => A(q), _ => { throw new InvalidOperationException("native policy failed"); });
            check(IsFailure(udp.Response), "failed synchronous game-IP policy submission returns SERVFAIL rather than leaking usable answer");
            learned.Clear();
            // Setting 0x02 in byte 2 marks the upstream reply as truncated (TC).
            udp = Udp(lineage, q => { var r = A(q); r[2] |= 0x02; return r; }, learned.Add);
            check(!IsFailure(udp.Response) && (udp.Response[2] & 0x02) != 0 && learned.Count == 0, "truncated UDP answers are forwarded without premature learned routes");
            learned.Clear();
            // Two A records with TTLs 60 and 90 must produce two learned entries, in answer order.
            udp = Udp(lineage, q => Answer(q, Record(null, 1, 60, IPAddress.Parse("203.0.113.1").GetAddressBytes()), Record(null, 1, 90, IPAddress.Parse("203.0.113.2").GetAddressBytes())), learned.Add);
            check(learned.Count == 2 && learned[0].TtlSeconds == 60 && learned[1].TtlSeconds == 90, "all game A answers commit with their individual TTLs before release");
            // Tunnel failure must not silently bypass the tunnel.
            int directCalls = 0, tunnelCalls = 0;
            // The tunnel factory throws on every call, and port 53535 is never opened; with the
            // tunnel failing, the direct factory must stay unused.
            var failingTunnel = new DnsPolicyResolver(_ => { tunnelCalls++; throw new SocketException(10051); }, type => { directCalls++; return Bound(type); }, new[] { new IPEndPoint(IPAddress.Loopback, 53535) }, new[] { new IPEndPoint(IPAddress.Loopback, 53535) }, null, null, 100);
            check(IsFailure(failingTunnel.HandleUdp(lineage)) && tunnelCalls == 1 && directCalls == 0, "tunnel DNS failure never falls back to direct sockets");
            // A 4097-byte request is one byte over the 4096 limit, and tunnelCalls staying at 1
            // shows no socket was asked for.
            check(IsFailure(failingTunnel.HandleUdp(new byte[4097])) && tunnelCalls == 1, "oversized UDP DNS requests are rejected before any upstream socket");
            // A prior direct resolver configured on loopback would otherwise form an recursive local relay.
            var loopbackResolver = new DnsPolicyResolver(_ => { throw new Exception("unexpected tunnel socket"); }, type => { directCalls++; return Bound(type); }, new[] { IPAddress.Loopback }, null, null);
            check(IsFailure(loopbackResolver.HandleUdp(Query("printer.local"))) && directCalls == 0, "loopback system DNS cannot create a recursive local DNS relay");
            // A 600-byte TXT record (type 16) exceeds the 512-byte limit a query without EDNS
            // allows, so a truncated reply under 512 bytes is expected.
            udp = Udp(lineage, q => Answer(q, Record(null, 16, 60, new byte[600])));
            check((udp.Response[2] & 0x02) != 0 && !IsFailure(udp.Response) && udp.Response.Length < 512, "UDP answers beyond caller advertised capacity return bounded TC response for TCP retry");
        }

        /// <summary>
        /// Loops because a stream read may return fewer bytes than asked; a zero-byte read before
        /// count bytes arrive raises EndOfStreamException.
        /// </summary>
        private static byte[] Read(Stream stream, int count) { var bytes = new byte[count]; int offset = 0; while (offset < count) { int n = stream.Read(bytes, offset, count - offset); if (n == 0) throw new EndOfStreamException(); offset += n; } return bytes; }
        /// <summary>
        /// Adds the two-byte big-endian length prefix DNS over TCP uses.
        /// </summary>
        private static byte[] Framed(byte[] bytes) { var stream = new MemoryStream(); Put16(stream, bytes.Length); stream.Write(bytes, 0, bytes.Length); return stream.ToArray(); }
        /// <summary>
        /// TCP checks: two pipelined framed queries on one client stream, then an incomplete frame
        /// and a frame too short to parse.
        /// </summary>
        private static void TcpTests(Action<bool, string> check) {
            var query = Query("login.plaync.com"); var answer = A(query, 45);
            int tunnel = 0, direct = 0, learned = 0;
            // Port 0 lets the OS pick the listening port; the finally block stops the listener
            // even if a check throws.
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            try {
                var endpoint = (IPEndPoint)listener.LocalEndpoint;
                var task = Task.Run(() => {
                    // Accepts exactly two connections and serves one framed query on each, so the
                    // tunnel counter is expected to reach 2.
                    for (int expected = 0; expected < 2; expected++) using (var client = listener.AcceptTcpClient()) using (var upstream = client.GetStream()) {
                        client.ReceiveTimeout = 2000; client.SendTimeout = 2000;
                        var length = Read(upstream, 2);
                        var request = Read(upstream, (length[0] << 8) | length[1]);
                        if (!request.SequenceEqual(query)) throw new Exception("TCP upstream lost query");
                        // Writes the framed answer one byte per call, which can make the resolver
                        // see the reply in several small reads.
                        foreach (var b in Framed(A(request, 45))) upstream.WriteByte(b); upstream.Flush();
                    }
                });
                // Tunnel DNS must go through tunnel-bound sockets only.
                var resolver = new DnsPolicyResolver(type => { tunnel++; return Bound(type); }, type => { direct++; return Bound(type); }, new[] { endpoint }, new[] { endpoint }, a => { if (a.TtlSeconds != 45) throw new Exception("incorrect TTL"); learned++; }, null, 1500);
                // Both queries sit back to back in one input buffer, as pipelined requests on a
                // single connection.
                var clientBytes = Framed(query).Concat(Framed(query)).ToArray();
                var clientStream = new DuplexMemoryStream(clientBytes);
                // task.Wait also shows that the upstream saw two well-formed requests, since a
                // mismatched query makes the task throw.
                resolver.HandleTcp(clientStream); check(task.Wait(3000) && tunnel == 2 && direct == 0, "DNS TCP reuse uses explicitly bound tunnel sockets and handles fragmented upstream frames");
                check(clientStream.Output.ToArray().SequenceEqual(Framed(answer).Concat(Framed(answer))) && learned == 2, "DNS TCP frames preserve answers and apply game policies before both responses");
                var before = tunnel;
                // The prefix announces 20 bytes but only two follow, so the read ends at end of
                // input.
                var incomplete = new DuplexMemoryStream(new byte[] { 0, 20, 1, 2 }); resolver.HandleTcp(incomplete);
                check(incomplete.Output.Length == 0 && tunnel == before, "incomplete TCP query frame closes cleanly without upstream traffic");
                // The prefix announces two bytes, which hold only the ID, far shorter than a
                // 12-byte header.
                var malformed = new DuplexMemoryStream(new byte[] { 0, 2, 0x12, 0x34 }); resolver.HandleTcp(malformed);
                // Drops the two-byte length prefix so IsFailure sees the DNS header.
                var response = malformed.Output.ToArray().Skip(2).ToArray();
                check(IsFailure(response) && tunnel == before, "short TCP DNS message receives framed SERVFAIL without upstream traffic");
            } finally { listener.Stop(); }
        }
        private sealed class DuplexMemoryStream : Stream {
            private readonly MemoryStream input; internal readonly MemoryStream Output = new MemoryStream();
            internal DuplexMemoryStream(byte[] bytes) { input = new MemoryStream(bytes); }
            public override bool CanRead { get { return true; } } public override bool CanWrite { get { return true; } } public override bool CanSeek { get { return false; } }
            /// <summary>
            /// Length and Position report the input side only; Output's size is read directly from
            /// Output.
            /// </summary>
            public override long Length { get { return input.Length; } } public override long Position { get { return input.Position; } set { throw new NotSupportedException(); } }
            public override void Flush() {}
            /// <summary>
            /// Returns 0 once input is used up, which the resolver sees as the peer closing.
            /// </summary>
            public override int Read(byte[] b, int o, int n) { return input.Read(b, o, n); }
            public override void Write(byte[] b, int o, int n) { Output.Write(b, o, n); }
            public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
        }
    }
}
