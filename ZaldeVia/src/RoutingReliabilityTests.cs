/*
 * Runs loopback-only checks on the relay transport, the DNS policy resolver, the SOCKS proxy's UDP
 * relay, status publishing and recovery validation. Each result goes to a caller-supplied check
 * callback as a pass flag plus a description. Run executes four groups in a fixed order. Each
 * group builds and disposes its own sockets, so no state carries between groups. Query, Answer and
 * Bound are the shared helpers that build DNS packets and loopback sockets.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeVia {
    internal static class RoutingReliabilityTests {
        /// <summary>
        /// Creates an IPv4 socket, TCP for Stream and UDP for anything else, bound to loopback port
        /// 0 so the OS picks a free port. This keeps test sockets off real interfaces and avoids
        /// port clashes.
        /// </summary>
        private static Socket Bound(SocketType type) {
            var s = new Socket(AddressFamily.InterNetwork, type,
                type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
            s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return s;
        }

        /// <summary>
        /// Builds a minimal DNS question for an A record in the IN class, with no answer, authority
        /// or additional records.
        /// </summary>
        internal static byte[] Query(string domain) {
            var m = new MemoryStream();
            // The header is ID 0x1234, flags 0x01 (recursion desired only), QDCOUNT 1 and three
            // zero counts. Answer and the resolver tests rely on this fixed ID.
            m.Write(new byte[] {0x12, 0x34, 0x01, 0, 0, 1, 0, 0, 0, 0, 0, 0}, 0, 12);
            // Each dot-separated label is written as a length byte followed by its ASCII bytes, so
            // "login" becomes 5 followed by five bytes.
            foreach (var label in domain.Split('.')) {
                var raw = Encoding.ASCII.GetBytes(label);
                m.WriteByte((byte)raw.Length);
                m.Write(raw, 0, raw.Length);
            }
            // The zero byte ends the name, then QTYPE 1 and QCLASS 1 follow as two-byte big-endian
            // values.
            m.Write(new byte[] {0, 0, 1, 0, 1}, 0, 5);
            return m.ToArray();
        }

        /// <summary>
        /// Turns a query into a reply by copying it, which keeps the ID and question, and rewriting
        /// only the two flag bytes.
        /// </summary>
        private static byte[] Answer(byte[] query, int rcode = 0) {
            var a = (byte[])query.Clone();
            // 0x81 sets the response bit and keeps recursion desired.
            a[2] = 0x81;
            // Sets recursion available and puts rcode in the low nibble; rcode 2 gives 0x82, and
            // the tests read it back with answer[3] & 0xf.
            a[3] = (byte)(0x80 | rcode);
            return a;
        }

        internal static void Run(Action<bool, string> check) {
            DnsDatagramTests(check);
            DnsDoesNotBlockGame(check);
            StateAndRecoveryTests(check);
            ReadinessTests(check);
        }

        private static void ReadinessTests(Action<bool, string> check) {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try {
                using (var client = new TcpClient(AddressFamily.InterNetwork)) {
                    client.Connect((IPEndPoint)listener.LocalEndpoint);
                    using (var server = listener.AcceptSocket()) {
                        // With no data sent yet, a non-blocking receive must fail with WouldBlock,
                        // which confirms the precondition the later readiness checks depend on.
                        client.Client.Blocking = false;
                        var receiveBuffer = new byte[32];
                        var wouldBlock = false;
                        try { client.Client.Receive(receiveBuffer); }
                        catch (SocketException ex) {
                            wouldBlock = ex.SocketErrorCode == SocketError.WouldBlock;
                        }
                        check(wouldBlock, "readiness regression begins with a real Winsock WouldBlock result on a live TCP socket");

                        // LongRunning gives the sender its own thread, so the 50 ms sleep does not
                        // hold a pool thread. The delay ensures Receive sees an unready socket
                        // before any data arrives.
                        var delayedReply = Task.Factory.StartNew(() => {
                            Thread.Sleep(50);
                            var payload = Encoding.ASCII.GetBytes("delayed-reply");
                            server.Send(payload);
                            server.Shutdown(SocketShutdown.Send);
                        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                        // The last argument is a cancellation predicate that always returns false
                        // here. The test expects the 13 bytes of "delayed-reply" in a single
                        // result.
                        var received = RelaySocketTransport.Receive(client.Client, receiveBuffer, () => false);
                        check(received == 13 &&
                              Encoding.ASCII.GetString(receiveBuffer, 0, received) == "delayed-reply",
                            "temporary TCP unreadiness waits for the reply instead of closing the game channel");
                        // Shutdown(Send) on the server side should surface as a 0-byte receive
                        // after the full reply has been read.
                        check(RelaySocketTransport.Receive(client.Client, receiveBuffer, () => false) == 0 &&
                              delayedReply.Wait(2000),
                            "TCP readiness retry preserves the actual orderly EOF after the complete reply");

                        var cancelled = false;
                        // A predicate returning true is expected to end the wait by throwing
                        // ObjectDisposedException.
                        try { RelaySocketTransport.Receive(client.Client, receiveBuffer, () => true); }
                        catch (ObjectDisposedException) { cancelled = true; }
                        check(cancelled, "cancellation remains authoritative while a TCP readiness wait is pending");

                        cancelled = false;
                        try { RelaySocketTransport.Send(server, receiveBuffer, 1, () => true); }
                        catch (ObjectDisposedException) { cancelled = true; }
                        check(cancelled, "TCP send readiness cannot ignore a service stop request");
                    }
                }
            }
            finally { listener.Stop(); }
        }

        private static void StateAndRecoveryTests(Action<bool, string> check) {
            var local = IPAddress.Parse("192.0.2.2");
            var dns = IPAddress.Parse("192.0.2.53");
            // A snapshot holds an interface index, an adapter name, a local address and DNS
            // servers. The following checks expect a change to any one of them to make SameAs
            // false, and expect null to compare as different.
            var snapshot = new PhysicalDnsSnapshot(7, "adapter-one", local,
                new[] { dns });
            check(snapshot.SameAs(new PhysicalDnsSnapshot(7, "adapter-one", local, new[] { dns })) &&
                  !snapshot.SameAs(null), "unchanged physical DNS identity can reuse a resolver snapshot");
            check(!snapshot.SameAs(new PhysicalDnsSnapshot(7, "adapter-one",
                IPAddress.Parse("192.0.2.3"), new[] { dns })),
                "DHCP changing the source address on the same interface invalidates the cached DNS socket factory");
            check(!snapshot.SameAs(new PhysicalDnsSnapshot(7, "adapter-one", local,
                    new[] { IPAddress.Parse("192.0.2.54") })) &&
                  !snapshot.SameAs(new PhysicalDnsSnapshot(7, "adapter-two", local, new[] { dns })),
                "DNS-server changes and recycled interface indexes invalidate the resolver independently");
            var extraServersAccepted = true;
            try {
                // Eight DNS servers are passed in, and the test only requires that the constructor
                // does not throw ArgumentException.
                new DnsPolicyResolver(type => Bound(type), type => Bound(type),
                    Enumerable.Range(1, 8).Select(n => IPAddress.Parse("192.0.2." + n)),
                    null, null);
            }
            catch (ArgumentException) { extraServersAccepted = false; }
            check(extraServersAccepted, "physical networks advertising more than four DNS addresses do not fail the whole routing session");
            var directFactories = 0;
            // A loopback DNS target is expected to get its own loopback-bound socket without
            // calling the supplied factory, so directFactories must stay 0.
            using (var controlSocket = DnsPolicyResolver.DirectDnsSocket(
                new IPEndPoint(IPAddress.Loopback, 53), SocketType.Dgram,
                type => { directFactories++; return Bound(type); }, true)) {
                check(controlSocket.IsBound && IPAddress.IsLoopback(
                    ((IPEndPoint)controlSocket.LocalEndPoint).Address) && directFactories == 0,
                    "a configured local DNS service uses a loopback control socket rather than an unusable physical-interface bind");
            }
            // A non-loopback target must go through the factory exactly once, which raises the
            // shared counter from 0 to 1.
            using (var boundSocket = DnsPolicyResolver.DirectDnsSocket(
                new IPEndPoint(dns, 53), SocketType.Dgram,
                type => { directFactories++; return Bound(type); }, true)) {
                check(directFactories == 1, "nonlocal direct DNS continues to use the explicitly bound physical-network factory");
            }
            var writes = 0;
            // TryPublish is expected to return false on IOException and true on success. writes
            // reaches 2 because both attempts invoke the delegate.
            var transientWriteFailure = RoutingStatusPublisher.TryPublish(() => {
                writes++;
                throw new IOException("synthetic sharing violation");
            });
            var recovered = RoutingStatusPublisher.TryPublish(() => { writes++; });
            check(!transientWriteFailure && recovered && writes == 2,
                "a transient status-file write failure is isolated and the following heartbeat can recover without pausing data traffic");
            check(!RoutingStatusPublisher.TryPublish(() => { throw new UnauthorizedAccessException(); }),
                "a temporarily inaccessible status file cannot escape into the fatal routing-suspension handler");
            var programmingErrorPropagates = false;
            try {
                // Exception types other than the I/O and access failures above are expected to
                // propagate out of TryPublish.
                RoutingStatusPublisher.TryPublish(() => {
                    throw new InvalidOperationException("invalid security descriptor");
                });
            }
            catch (InvalidOperationException) { programmingErrorPropagates = true; }
            check(programmingErrorPropagates,
                "status publication does not swallow invariant or trust-validation failures");

            // The test treats this evaluation as a soft, advisory result. The hard result below
            // uses no wire result and RoutingLocalHealth.PolicyFault.
            var soft = ConnectivityProbeResult.Evaluate(
                new ProbeWireResult(ProbeCheckStatus.Success, ProbeCheckStatus.Timeout, null), 1, false, true, false,
                RoutingLocalHealth.Healthy);
            var protectedCount = 0;
            var safety = 0;
            // The arguments are the probe, a local safety check and a protective action. On a soft
            // probe exception the expected outcome is the exception's result object returned,
            // safety run once and no protection.
            var result = RoutingRecoveryValidation.Run(() => { throw new ConnectivityProbeException(soft); },
                () => safety++, () => protectedCount++);
            check(ReferenceEquals(result, soft) && safety == 1 && protectedCount == 0,
                "a public UDP timeout after local recovery returns an advisory without tearing the restored route down again");

            // A successful probe is expected to return null after still running the safety check,
            // so safety goes from 1 to 2.
            result = RoutingRecoveryValidation.Run(() => { }, () => safety++, () => protectedCount++);
            check(result == null && safety == 2 && protectedCount == 0,
                "complete recovery still checks local safety before reporting success");

            var hardProbeBlocks = false;
            var hard = ConnectivityProbeResult.Evaluate(null, null, false, false, false, RoutingLocalHealth.PolicyFault);
            try {
                // A hard probe result must be rethrown and must trigger the protective action,
                // bringing protectedCount to 1.
                RoutingRecoveryValidation.Run(
                    () => { throw new ConnectivityProbeException(hard); },
                    () => { }, () => protectedCount++);
            }
            catch (ConnectivityProbeException) { hardProbeBlocks = true; }
            check(hardProbeBlocks && protectedCount == 1,
                "a real policy acknowledgement fault remains blocked instead of being downgraded to an external warning");

            hardProbeBlocks = false;
            try {
                // A safety failure after a soft probe must win: RoutingSafetyException escapes and
                // protection runs, bringing protectedCount to 2.
                RoutingRecoveryValidation.Run(
                    () => { throw new ConnectivityProbeException(soft); },
                    () => { throw new RoutingSafetyException("local-route"); },
                    () => protectedCount++);
            }
            catch (RoutingSafetyException) { hardProbeBlocks = true; }
            check(hardProbeBlocks && protectedCount == 2,
                "a local route failure racing a soft result takes precedence and protects the application");

            var cancelled = false;
            try {
                // Cancellation must propagate and still protect, bringing protectedCount to 3.
                RoutingRecoveryValidation.Run(
                    () => { throw new OperationCanceledException(); },
                    () => { }, () => protectedCount++);
            }
            catch (OperationCanceledException) { cancelled = true; }
            check(cancelled && protectedCount == 3, "cancelled recovery cannot accidentally leave its partial validation unprotected");

            // 500 soft outages with a passing safety check must leave protectedCount at 3.
            for (var i = 0; i < 500; i++)
                RoutingRecoveryValidation.Run(
                    () => { throw new ConnectivityProbeException(soft); }, () => { }, () => protectedCount++);
            check(protectedCount == 3, "repeated external outages during recovered sessions never accumulate protective teardown calls");
        }

        private static void DnsDatagramTests(Action<bool, string> check) {
            var query = Query("login.plaync.com");
            // The 2000 ms receive timeout stops the responder task from waiting forever if the
            // resolver never sends.
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
                server.Client.ReceiveTimeout = 2000;
                var responder = Task.Run(() => {
                    IPEndPoint client = null;
                    var q = server.Receive(ref client);
                    var wrong = Answer(q);
                    // Flipping the low bit of the first ID byte turns 0x12 into 0x13. The resolver
                    // must discard this reply and wait for the matching one that follows.
                    wrong[0] ^= 1;
                    server.Send(wrong, wrong.Length, client);
                    var good = Answer(q);
                    server.Send(good, good.Length, client);
                });
                var r = new DnsPolicyResolver(type => Bound(type), type => Bound(type),
                    new[] { (IPEndPoint)server.Client.LocalEndPoint },
                    new IPEndPoint[0], null, null, 500);
                var answer = r.HandleUdp(query);
                responder.Wait(2000);
                // A zero low nibble in byte 3 means NOERROR, which the resolver can only return by
                // using the second, correctly identified reply.
                check((answer[3] & 0xf) == 0, "DNS ignores an unrelated UDP transaction and still accepts the valid following answer from the same server");
            }

            using (var first = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var second = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
                first.Client.ReceiveTimeout = 2000;
                second.Client.ReceiveTimeout = 2000;
                // The first server answers with rcode 2, which the check message calls SERVFAIL,
                // and the second answers with rcode 0. A zero result therefore shows the resolver
                // moved on to the second server.
                var servers = new[] { Tuple.Create(first, 2), Tuple.Create(second, 0) };
                var tasks = servers.Select(item => Task.Run(() => {
                    IPEndPoint client = null;
                    var q = item.Item1.Receive(ref client);
                    var reply = Answer(q, item.Item2);
                    item.Item1.Send(reply, reply.Length, client);
                })).ToArray();
                var r = new DnsPolicyResolver(type => Bound(type), type => Bound(type),
                    new[] {(IPEndPoint)first.Client.LocalEndPoint, (IPEndPoint)second.Client.LocalEndPoint},
                    new IPEndPoint[0], null, null, 500);
                var answer = r.HandleUdp(query);
                check((answer[3] & 0xf) == 0, "temporary DNS SERVFAIL tries the second resolver on the same tunnel instead of failing the application immediately");
                Task.WaitAll(tasks, 2500);
            }
        }

        /// <summary>
        /// Performs a SOCKS5 greeting that offers only method 2, username/password, then the
        /// version-1 credential sub-negotiation. Both server replies are read as two bytes and not
        /// inspected.
        /// </summary>
        private static void Authenticate(TcpClient control, InterfaceSocksProxy proxy) {
            control.ReceiveTimeout = 2500;
            control.SendTimeout = 2500;
            control.Connect(IPAddress.Loopback, proxy.Port);
            var stream = control.GetStream();
            stream.Write(new byte[] {5, 1, 2}, 0, 3);
            InterfaceSocksProxy.Read(stream, 2);
            var user = Encoding.ASCII.GetBytes(proxy.Username);
            var pass = Encoding.ASCII.GetBytes(proxy.Password);
            stream.WriteByte(1);
            // Each length is sent as a single byte, so credentials longer than 255 bytes would not
            // fit this encoding.
            stream.WriteByte((byte)user.Length);
            stream.Write(user, 0, user.Length);
            stream.WriteByte((byte)pass.Length);
            stream.Write(pass, 0, pass.Length);
            InterfaceSocksProxy.Read(stream, 2);
        }

        private static void DnsDoesNotBlockGame(Action<bool, string> check) {
            using (var entered = new ManualResetEventSlim(false))
            using (var release = new ManualResetEventSlim(false))
            using (var echo = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
                var physical = IPAddress.Parse("192.0.2.2");
                const int index = 42;
                // The factory ignores the address and index and always returns a loopback socket,
                // so no physical interface is needed.
                var factory = new Func<IPAddress, int, SocketType, Socket>((ip, i, type) => Bound(type));
                var directReflection = new Func<IPEndPoint, IPEndPoint>(
                    destination => (IPEndPoint)echo.Client.LocalEndPoint);
                using (var proxy = new InterfaceSocksProxy(physical, index, factory,
                    destination => directReflection(destination)))
                using (var control = new TcpClient(AddressFamily.InterNetwork)) {
                    echo.Client.ReceiveTimeout = 3000;
                    client.Client.ReceiveTimeout = 800;
                    proxy.DnsResolver = new DnsPolicyResolver(
                        type => { entered.Set(); release.Wait(1800); throw new SocketException(10060); },
                        type => Bound(type), new[] {new IPEndPoint(IPAddress.Parse("192.0.2.53"), 53)},
                        new IPEndPoint[0], null, null, 1000);

                    Authenticate(control, proxy);
                    var stream = control.GetStream();
                    stream.Write(new byte[] {5, 3, 0, 1, 0, 0, 0, 0, 0, 0}, 0, 10);
                    var reply = InterfaceSocksProxy.Read(stream, 10);
                    // Reply bytes 4 to 7 carry the relay IPv4 address and bytes 8 to 9 carry the
                    // port in big-endian order, so 0x1F, 0x90 gives port 8080.
                    var relay = new IPEndPoint(new IPAddress(reply.Skip(4).Take(4).ToArray()),
                        (reply[8] << 8) | reply[9]);
                    // Echoes exactly one datagram back to whatever sent it, which is the proxy's
                    // outbound relay socket.
                    var worker = Task.Run(() => {
                        IPEndPoint from = null;
                        var data = echo.Receive(ref from);
                        echo.Send(data, data.Length, from);
                    });

                    var gameReplyArrived = false;
                    try {
                        var query = Query("slow.public.example");
                        var datagram = InterfaceSocksProxy.PackDatagram(
                            new IPEndPoint(IPAddress.Parse("192.0.2.53"), 53), query, query.Length);
                        client.Send(datagram, datagram.Length, relay);
                        // The game datagram is sent only after the DNS factory has been entered,
                        // which guarantees DNS work is in progress while the game traffic flows.
                        if (!entered.Wait(2000)) throw new Exception("DNS worker did not start");
                        var payload = Encoding.ASCII.GetBytes("live-game-datagram");
                        datagram = InterfaceSocksProxy.PackDatagram(
                            new IPEndPoint(IPAddress.Parse("198.51.100.9"), 12000), payload, payload.Length);
                        client.Send(datagram, datagram.Length, relay);
                        IPEndPoint from = null;
                        // With an 800 ms timeout, a relay blocked behind DNS makes Receive throw
                        // SocketException, which is caught and leaves gameReplyArrived false.
                        var replyDatagram = client.Receive(ref from);
                        IPEndPoint gameEndpoint;
                        byte[] gameData;
                        gameReplyArrived = InterfaceSocksProxy.TryParseDatagram(
                            replyDatagram, replyDatagram.Length, out gameEndpoint, out gameData) &&
                            gameData.SequenceEqual(payload);
                    }
                    catch (SocketException) { }
                    finally { release.Set(); worker.Wait(3000); }

                    check(gameReplyArrived,
                        "a slow DNS request cannot hold up game UDP datagrams sharing the same authenticated relay association");
                }
            }
        }
    }
}
