/*
 * Self-checks for the process routing code. Run calls each check in turn and passes every result
 * to a caller-supplied check(bool, name) callback instead of asserting. The early checks are pure:
 * path validation, engine configuration text, SOCKS5 datagram packing and parsing, the route
 * guard, native struct sizes and installer result codes. The later checks start an
 * InterfaceSocksProxy on loopback. Its socket factories bind to loopback instead of a tunnel
 * adapter, the client side goes through the Connect helper's authenticated handshake, and upstream
 * traffic goes to local echo or fake DNS servers. Temporary directories and every proxy are
 * released in finally blocks.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace ZaldeVia
{
    internal static class ProcessRoutingTests
    {
        /// <summary>
        /// Reports true only if the action throws InvalidOperationException. A normal return
        /// reports false under the given name. Any other exception type is not caught and escapes,
        /// which aborts the rest of Run.
        /// </summary>
        private static void Reject(Action action, Action<bool, string> check, string name)
        {
            bool thrown = false;
            try { action(); }
            catch (InvalidOperationException) { thrown = true; }
            check(thrown, name);
        }
        /// <summary>
        /// A false condition is only reported and the sequence continues. An unexpected exception
        /// from any step stops all remaining checks.
        /// </summary>
        public static void Run(Action<bool, string> check)
        {
            // Each of these five inputs must throw: an empty entry, a bare file name, a wildcard
            // pattern, a remote-control executable and a UNC network path.
            Reject(() => ProcessRouting.ValidateApplications(new[] { "" }, false), check, "process rules reject catch-all");
            Reject(() => ProcessRouting.ValidateApplications(new[] { "game.exe" }, false), check, "process rules require full path");
            Reject(() => ProcessRouting.ValidateApplications(new[] { @"C:\Games\*.exe" }, false), check, "process rules reject wildcards");
            Reject(() => ProcessRouting.ValidateApplications(new[] { @"C:\Tools\ToDesk.exe" }, false), check, "remote-control process cannot be captured");
            Reject(() => ProcessRouting.ValidateApplications(new[] { @"\\host\share\game.exe" }, false), check, "process rules reject network path");
            // The two paths differ only in letter case, so they must collapse into a single entry
            // and give Length 1.
            var apps = ProcessRouting.ValidateApplications(new[] { @"C:\Games\Game.exe", @"c:\games\game.exe" }, false);
            check(apps.Length == 1, "process rules deduplicate case-insensitive paths");
            // The checks are plain substring matches on the returned text: the loopback endpoint
            // with port 23456, TCP and UDP protocols, and IPv4 as the only address family.
            var config = ProcessRouting.Configuration(apps, 23456, "session-user", "session-pass");
            check(config.Contains("127.0.0.1:23456") && config.Contains("\"supportedProtocols\":[\"TCP\",\"UDP\"]") && config.Contains("\"supportedAddressFamilies\":[\"IPv4\"]"), "process engine uses local authenticated TCP and UDP proxy");
            check(ProcessRouting.Json("a\\\"\r\nb") == "\"a\\\\\\\"\\u000d\\u000ab\"", "engine config safely quotes paths and controls");
            check(!InterfaceSocksProxy.AllowedDestination(System.Net.IPAddress.Loopback) && !InterfaceSocksProxy.AllowedDestination(System.Net.IPAddress.Parse("192.168.1.4")) && !InterfaceSocksProxy.AllowedDestination(System.Net.IPAddress.Parse("224.0.0.1")), "local relay rejects loopback LAN multicast targets");
            check(InterfaceSocksProxy.AllowedDestination(System.Net.IPAddress.Parse("198.51.100.42")), "local relay accepts unicast destination");
            byte[] payload = System.Text.Encoding.ASCII.GetBytes("game-payload");
            // The packed form is a SOCKS5 UDP header followed by the payload: two reserved bytes,
            // a fragment byte at index 2, an address type at index 3, the IPv4 address and a
            // big-endian port. TryParseDatagram must reverse it exactly.
            byte[] packed = InterfaceSocksProxy.PackDatagram(new System.Net.IPEndPoint(System.Net.IPAddress.Parse("198.51.100.42"), 32123), payload, payload.Length);
            System.Net.IPEndPoint parsedEndpoint; byte[] parsedData;
            check(InterfaceSocksProxy.TryParseDatagram(packed, packed.Length, out parsedEndpoint, out parsedData) && parsedEndpoint.Port == 32123 && parsedData.SequenceEqual(payload), "UDP SOCKS relay preserves destination and datagram bytes");
            // A nonzero fragment byte must make parsing fail, so fragmented datagrams are refused
            // rather than forwarded.
            packed[2] = 1;
            check(!InterfaceSocksProxy.TryParseDatagram(packed, packed.Length, out parsedEndpoint, out parsedData), "UDP fragments rejected instead of leaking direct");
            // Five bytes cannot hold even the ten-byte IPv4 form of the header.
            check(!InterfaceSocksProxy.TryParseDatagram(new byte[5], 5, out parsedEndpoint, out parsedData), "truncated UDP header rejected");
            // Restoring the fragment byte but setting the address type to 4 (IPv6) leaves an
            // IPv4-sized body, which must also be refused.
            packed[2] = 0; packed[3] = 4;
            check(!InterfaceSocksProxy.TryParseDatagram(packed, packed.Length, out parsedEndpoint, out parsedData), "relay does not silently send IPv6 direct");
            bool shortReadRejected = false;
            // Read must throw EndOfStreamException when the stream ends early. Here one byte
            // exists and two are requested.
            try { InterfaceSocksProxy.Read(new System.IO.MemoryStream(new byte[] { 1 }), 2); }
            catch (EndOfStreamException) { shortReadRejected = true; }
            check(shortReadRejected, "truncated SOCKS stream returns EOF rather than zero-fill");
            // Per these cases, selection fails if any listed index equals the first argument (42)
            // or is 0, or if the final flag is false. Any other indices, such as 3 and 4, pass.
            check(InterfaceRouteLease.DirectSelectionHealthy(42, new uint[] { 3, 4 }, true), "route guard permits changing normal-network interfaces");
            check(!InterfaceRouteLease.DirectSelectionHealthy(42, new uint[] { 42, 3 }, true) && !InterfaceRouteLease.DirectSelectionHealthy(42, new uint[] { 0, 3 }, true), "route guard rejects WG takeover or lost direct route");
            check(!InterfaceRouteLease.DirectSelectionHealthy(42, new uint[] { 3, 4 }, false), "route guard rejects a disappearing WG source adapter");
            // The expected sizes are 104 and 32 for the route row and prefix, and 200, 40 and 72
            // for the filtering structs. They hold for 64-bit layout only, so a 32-bit process
            // skips both checks.
            if (IntPtr.Size == 8) {
                check(Marshal.SizeOf(typeof(InterfaceRouteLease.Row)) == 104 && Marshal.SizeOf(typeof(InterfaceRouteLease.Prefix)) == 32, "IP Helper native route ABI has expected x64 layout");
                check(Marshal.SizeOf(typeof(ApplicationIpv6Block.Filter)) == 200 && Marshal.SizeOf(typeof(ApplicationIpv6Block.Condition)) == 40 && Marshal.SizeOf(typeof(ApplicationIpv6Block.Session)) == 72, "dynamic WFP native ABI has expected x64 layout");
            }
            PayloadFileSecurityTests(check);
            bool success = true;
            // Exit code 0 with the driver flag true must return normally. An exception of any type
            // counts as failure here.
            try { ProcessPrerequisites.VerifyResult(0, true); }
            catch { success = false; }
            check(success, "successful prerequisite initialization requires a registered driver");
            bool rebootAccepted = false;
            // 3010 is the Windows installer reboot-required code. It must still throw
            // InvalidOperationException, and the message must contain the restart wording the test
            // searches for.
            try { ProcessPrerequisites.VerifyResult(3010, true); }
            catch (InvalidOperationException error) { rebootAccepted = error.Message.Contains("重启"); }
            check(rebootAccepted, "prerequisite reboot result remains actionable");
            // A failure code, or exit code 0 with the driver flag false, must both throw.
            Reject(() => ProcessPrerequisites.VerifyResult(5, true), check, "failed prerequisite initialization cannot become connected");
            Reject(() => ProcessPrerequisites.VerifyResult(0, false), check, "installer exit zero without a driver is rejected");
            // 32 user paths plus the internal probe must all come back, 33 entries in total.
            // Adding the probe to a full list of user paths is therefore not refused.
            var many = Enumerable.Range(1, 32).Select(i => @"C:\Games\Game" + i + ".exe").ToArray();
            var internalProbe = System.IO.Path.Combine(ProcessRouting.EngineDirectory, "ZaldeVia.ProcessProbe.exe");
            check(ProcessRouting.ValidateEngineApplications(many.Concat(new[] { internalProbe }), false).Length == 33, "internal connectivity probe does not consume a user application slot");
            StartupLogTests(check);
            SocketFactoryTests(check);
            DnsAssociationWithoutTunnelTests(check);
        }
        /// <summary>
        /// Checks a UDP association when no tunnel socket can be created. The association must
        /// open, and DNS queries must resolve through the resolver's direct delegate. Other UDP
        /// must try the tunnel factory, and that failure must not end the association. Closing the
        /// control connection must end it.
        /// </summary>
        private static void DnsAssociationWithoutTunnelTests(Action<bool, string> check)
        {
            int attempts = 0, directCalls = 0;
            // Tunnel factory that counts every call in attempts and always throws, so any tunnel
            // use shows up as a nonzero count.
            Func<IPAddress, int, SocketType, Socket> failingFactory = (address, index, type) =>
                { Interlocked.Increment(ref attempts); throw new SocketException(10050); };
            // Fake DNS server on an ephemeral loopback port. Its 3000 ms receive timeout bounds
            // the server task if a query never arrives.
            using (var dns = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                dns.Client.ReceiveTimeout = 3000;
                IPEndPoint dnsEnd = (IPEndPoint)dns.Client.LocalEndPoint;
                Task server = Task.Run(() => { for (int i = 0; i < 2; i++)
                { IPEndPoint from = null; byte[] request = dns.Receive(ref from); request[2] = 129; request[3] = 128; dns.Send(request, request.Length, from); } });
                // The proxy gets the throwing factory, so opening the association must not depend
                // on creating a tunnel socket.
                InterfaceSocksProxy proxy = new InterfaceSocksProxy(IPAddress.Loopback, 1, failingFactory, null);
                try {
                    // The first delegate fails the tunnel path and the second counts direct
                    // sockets bound to loopback. Both server lists point at the fake server, and
                    // the resolver times out after 1000 ms.
                    proxy.DnsResolver = new DnsPolicyResolver(
                        type => { throw new SocketException(10050); },
                        type => { Interlocked.Increment(ref directCalls); Socket socket = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp); socket.Bind(new IPEndPoint(IPAddress.Loopback, 0)); return socket; },
                        new[] { dnsEnd }, new[] { dnsEnd }, null, null, 1000);
                    using (var control = Connect(proxy, true))
                    using (var relay = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                    {
                        NetworkStream stream = control.GetStream();
                        // SOCKS5 UDP ASSOCIATE: version 5, command 3, reserved 0, address type 1
                        // (IPv4), then a zero address and port. The client does not announce its
                        // sending endpoint.
                        byte[] associate = new byte[]{ 5,3,0,1,0,0,0,0,0,0 };
                        stream.Write(associate,0,associate.Length);
                        byte[] reply = InterfaceSocksProxy.Read(stream,10);
                        // The reply must report success (byte 1 is 0) while attempts stays 0.
                        check(reply[1] == 0 && attempts == 0, "UDP association succeeds without creating a missing WG socket");
                        // Bytes 4 to 7 are the relay's IPv4 address and bytes 8 and 9 its
                        // big-endian port. For example, 0x5B and 0xA0 give 91 * 256 + 160 = 23456.
                        var relayEnd = new IPEndPoint(new IPAddress(new[]{ reply[4],reply[5],reply[6],reply[7] }), (reply[8] << 8) | reply[9]);
                        MemoryStream query = new MemoryStream();
                        // DNS header with ID 0x4217, the recursion-desired flag and one question.
                        // The name follows as length-prefixed labels, then a zero terminator,
                        // QTYPE 1 and QCLASS 1.
                        byte[] header = new byte[]{ 0x42,0x17,0x01,0,0,1,0,0,0,0,0,0 }; query.Write(header,0,header.Length);
                        foreach (string label in "www.example.cn".Split('.')) { byte[] bytes = Encoding.ASCII.GetBytes(label); query.WriteByte((byte)bytes.Length); query.Write(bytes,0,bytes.Length); }
                        query.Write(new byte[]{ 0,0,1,0,1 },0,5); byte[] packet = query.ToArray();
                        // The SOCKS destination is a private address on port 53. The answer must
                        // still come from the fake server at dnsEnd through the direct delegate,
                        // which the directCalls count confirms.
                        byte[] datagram = InterfaceSocksProxy.PackDatagram(new IPEndPoint(IPAddress.Parse("192.168.100.1"),53), packet, packet.Length);
                        relay.Client.ReceiveTimeout = 3000;
                        relay.Send(datagram, datagram.Length, relayEnd);
                        IPEndPoint source = null; byte[] nativeReply = relay.Receive(ref source);
                        IPEndPoint parsedEndpoint; byte[] parsedReply;
                        // Port 53 and the query length must be preserved, with ID byte 0x42 and
                        // response code 0 in the low nibble of byte 3. There must be exactly one
                        // direct socket and no tunnel attempt.
                        check(InterfaceSocksProxy.TryParseDatagram(nativeReply, nativeReply.Length, out parsedEndpoint, out parsedReply) && parsedEndpoint.Port == 53 && parsedReply.Length == packet.Length && parsedReply[0] == 0x42 && (parsedReply[3] & 0x0f) == 0 && directCalls == 1 && attempts == 0, "direct-policy DNS round trip survives unavailable WG adapter");
                        // A non-DNS datagram must reach the throwing tunnel factory. SpinUntil
                        // waits up to 1500 ms for attempts to rise.
                        byte[] game = InterfaceSocksProxy.PackDatagram(new IPEndPoint(IPAddress.Parse("198.51.100.42"),20000), new byte[]{1,2,3},3);
                        relay.Send(game,game.Length,relayEnd);
                        check(SpinWait.SpinUntil(() => Volatile.Read(ref attempts) > 0,1500), "only non-DNS UDP attempts to create a WG socket");
                        // The same query again must still succeed after the tunnel failure, using
                        // a second direct socket, with both server answers sent.
                        relay.Send(datagram,datagram.Length,relayEnd);
                        nativeReply = relay.Receive(ref source);
                        check(InterfaceSocksProxy.TryParseDatagram(nativeReply, nativeReply.Length, out parsedEndpoint, out parsedReply) && parsedReply[0] == 0x42 && (parsedReply[3] & 0x0f) == 0 && directCalls == 2 && server.Wait(1500), "failed game UDP does not terminate subsequent direct DNS on same association");
                        // After the control connection closes and 700 ms pass, a resent query must
                        // get no answer within 400 ms. A SocketException counts as closed, and
                        // directCalls staying at 2 shows the query was never resolved.
                        control.Close();
                        Thread.Sleep(700);
                        relay.Client.ReceiveTimeout = 400;
                        bool relayClosed = false;
                        try { relay.Send(datagram,datagram.Length,relayEnd); relay.Receive(ref source); }
                        catch (SocketException) { relayClosed = true; }
                        check(relayClosed && directCalls == 2, "closing DNS-only control releases relay and idle download waiter");
                    }
                } finally { proxy.Dispose(); }
            }
        }
        /// <summary>
        /// Unions the rights of every explicit Allow rule whose identity equals sid. Inherited and
        /// Deny rules are ignored, and no match yields 0.
        /// </summary>
        private static FileSystemRights AllowedRights(FileSecurity security, SecurityIdentifier sid)
        {
            return security.GetAccessRules(true, false, typeof(SecurityIdentifier))
                .Cast<FileSystemAccessRule>().Where(rule => rule.AccessControlType == AccessControlType.Allow && rule.IdentityReference.Equals(sid))
                .Aggregate((FileSystemRights)0, (rights, rule) => rights | rule.FileSystemRights);
        }
        /// <summary>
        /// Checks the descriptor that ProcessRouting builds for payload files, then creates a real
        /// file with it. The file must be writable during creation, readable afterwards, and must
        /// keep the same protected permissions.
        /// </summary>
        private static void PayloadFileSecurityTests(Action<bool, string> check)
        {
            var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            var current = WindowsIdentity.GetCurrent().User;
            var security = ProcessRouting.PayloadFileSecurity();
            var raw = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0);
            // Requires a protected DACL (no inheritance from the parent) with at least three
            // entries and the Administrators group as owner.
            check(security.AreAccessRulesProtected && raw.DiscretionaryAcl != null && raw.DiscretionaryAcl.Count >= 3 && security.GetOwner(typeof(SecurityIdentifier)).Equals(administrators), "process payload descriptor has protected nonempty DACL and administrator owner");
            check((AllowedRights(security, system) & FileSystemRights.FullControl) == FileSystemRights.FullControl, "process payload explicitly permits SYSTEM full control");
            check((AllowedRights(security, administrators) & FileSystemRights.FullControl) == FileSystemRights.FullControl, "process payload explicitly permits administrator full control");
            // Rights that would let Users modify, delete, re-permission or take ownership of the
            // file. Users must hold none of them.
            FileSystemRights elevation = FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
            FileSystemRights usersRights = AllowedRights(security, users);
            check((usersRights & FileSystemRights.ReadAndExecute) == FileSystemRights.ReadAndExecute && (usersRights & elevation) == 0, "process payload permits Users read and execute without write or ACL changes");
            // Every rule, inherited ones included, must be an explicit Allow for SYSTEM,
            // Administrators or Users, so no Deny entries or other accounts appear.
            check(security.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().All(rule => !rule.IsInherited && rule.AccessControlType == AccessControlType.Allow && (rule.IdentityReference.Equals(system) || rule.IdentityReference.Equals(administrators) || rule.IdentityReference.Equals(users))), "process payload grants only explicit trusted principals and read-only Users");
            // Makes the current user the owner of the test file. Windows lets an owner change the
            // DACL, which the cleanup in the finally block needs.
            security.SetOwner(current);
            string directory = Path.Combine(Path.GetTempPath(), "ZaldeVia-payload-acl-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory); string file = Path.Combine(directory, "payload.bin");
            byte[] content = Encoding.ASCII.GetBytes("payload-reopen-after-protected-create");
            try {
                // Creates the file with the descriptor applied at creation, opened with write
                // rights only. Flush(true) pushes the bytes to disk before the handle closes.
                using (var stream = new FileStream(file, FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 8192, FileOptions.None, security)) { stream.Write(content,0,content.Length); stream.Flush(true); }
                // Reading back after the creating handle closes goes through the file's own DACL.
                check(File.ReadAllBytes(file).SequenceEqual(content), "protected payload is writable during copy and readable after the creation handle closes");
                FileSecurity created = File.GetAccessControl(file, AccessControlSections.Access);
                check(created.AreAccessRulesProtected && created.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().All(rule => !rule.IsInherited), "created payload retains protected explicit file permissions");
                check((AllowedRights(created, system) & FileSystemRights.FullControl) == FileSystemRights.FullControl && (AllowedRights(created, administrators) & FileSystemRights.FullControl) == FileSystemRights.FullControl && (AllowedRights(created, users) & FileSystemRights.ReadAndExecute) == FileSystemRights.ReadAndExecute && (AllowedRights(created, users) & elevation) == 0, "created payload retains SYSTEM and administrator write access and Users read-only access");
            } finally {
                // Replaces the DACL with a protected one granting the current user full control.
                // Without this, Directory.Delete could fail on a file that Users can only read.
                if (File.Exists(file)) { var cleanup = new FileSecurity(); cleanup.SetAccessRuleProtection(true,false); cleanup.AddAccessRule(new FileSystemAccessRule(current, FileSystemRights.FullControl, AccessControlType.Allow)); File.SetAccessControl(file,cleanup); }
                Directory.Delete(directory,true);
            }
        }
        /// <summary>
        /// Checks readiness parsing of engine log text, then the monitor's tracking of new text
        /// across appends, rotation and truncation.
        /// </summary>
        private static void StartupLogTests(Action<bool, string> check)
        {
            string[] apps = { @"C:\Games\Game.exe", @"C:\Games\Login.exe" };
            string missing;
            string norecord = "INFO|ProxiFyre Service is running...\r\nINFO|SOCKS5 Local Router instance started successfully.\r\n";
            // Builds one association line in the format IsReady looks for: the application path,
            // the loopback endpoint with the port, and TCP, UDP and IPv4.
            string associated(string app)
            {
                return "INFO|Successfully associated " + app + " to 127.0.0.1:23456 SOCKS5 proxy with protocols TCP, UDP and address families IPv4!\r\n";
            }
            // Start markers with no association lines are not ready, and in that case missing
            // stays null.
            check(!ProcessEngineStartupLog.IsReady(norecord, apps, 23456, out missing) && missing == null, "running engine without selected rules is not ready");
            check(!ProcessEngineStartupLog.IsReady(associated(apps[0]) + norecord, apps, 23456, out missing), "every selected application must be associated before ready");
            // Ready needs an association line for each selected application plus the native start
            // marker.
            check(ProcessEngineStartupLog.IsReady(associated(apps[0]) + associated(apps[1]) + norecord, apps, 23456, out missing), "native start marker plus all exact rules confirms startup");
            // Without line breaks, and without the native router marker, the running text alone
            // must not count as ready.
            check(!ProcessEngineStartupLog.IsReady(associated(apps[0]) + associated(apps[1]) + "ProxiFyre Service is running...", apps, 23456, out missing), "managed running marker alone never confirms native capture readiness");
            // A failure marker after otherwise complete output makes the text not ready and sets
            // missing.
            check(!ProcessEngineStartupLog.IsReady(associated(apps[0]) + associated(apps[1]) + norecord + "Failed to create SOCKS5 proxy", apps, 23456, out missing) && missing != null, "skipped proxy error defeats a misleading running marker");
            check(!ProcessEngineStartupLog.IsReady(associated(apps[0]) + associated(apps[1]) + norecord + "Failed to exclude ToDesk.exe", apps, 23456, out missing) && missing != null, "failed remote-control exclusion prevents startup");
            string directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ZaldeVia-log-test-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(directory);
            string logfile = System.IO.Path.Combine(directory, "logfile.txt");
            try {
                System.IO.File.WriteAllText(logfile, associated(apps[0]) + associated(apps[1]) + norecord, new System.Text.UTF8Encoding(false));
                // The monitor starts at the file's current end, so text already there is never
                // returned.
                var monitor = new ProcessEngineStartupLog(logfile);
                check(monitor.ReadNewText() == "", "startup ignores prior session logfile.txt contents");
                System.IO.File.AppendAllText(logfile, associated(apps[0]), new System.Text.UTF8Encoding(false));
                // Each read returns only text appended since the previous read. A read with
                // nothing new returns an empty string.
                check(monitor.ReadNewText() == associated(apps[0]) && monitor.ReadNewText() == "", "startup consumes only newly appended current-session text");
                // The old file is renamed and a new logfile.txt is written. The next read must
                // return the new file from its start.
                System.IO.File.Move(logfile, logfile + ".old");
                System.IO.File.WriteAllText(logfile, associated(apps[1]) + norecord, new System.Text.UTF8Encoding(false));
                check(monitor.ReadNewText() == associated(apps[1]) + norecord, "startup follows exact logfile.txt rotation by file identity");
                // Overwriting with shorter content than the remembered offset must restart reading
                // from the beginning.
                System.IO.File.WriteAllText(logfile, "short\n", new System.Text.UTF8Encoding(false));
                check(monitor.ReadNewText() == "short\n", "startup follows log truncation without stale offset");
            } finally { System.IO.Directory.Delete(directory, true); }
        }
        /// <summary>
        /// Opens a connection and runs SOCKS5 username/password authentication. It returns the
        /// client only when the outcome matches correctPassword and throws otherwise. Both send and
        /// receive time out after 4000 ms.
        /// </summary>
        private static TcpClient Connect(InterfaceSocksProxy proxy, bool correctPassword)
        {
            TcpClient client = new TcpClient(AddressFamily.InterNetwork);
            client.ReceiveTimeout = 4000; client.SendTimeout = 4000;
            client.Connect(IPAddress.Loopback, proxy.Port);
            NetworkStream stream = client.GetStream();
            // Greeting: version 5 offering one method, method 2 (username/password). The proxy
            // must answer 5, 2.
            stream.Write(new byte[]{5,1,2},0,3);
            byte[] selected = InterfaceSocksProxy.Read(stream,2);
            if (selected[0] != 5 || selected[1] != 2) { throw new Exception("auth method negotiation failed"); }
            byte[] user = System.Text.Encoding.UTF8.GetBytes(proxy.Username);
            byte[] password = System.Text.Encoding.UTF8.GetBytes(correctPassword ? proxy.Password : "wrong");
            System.IO.MemoryStream auth = new System.IO.MemoryStream();
            // Authentication subnegotiation version 1, then the length-prefixed username and
            // password.
            auth.WriteByte(1); auth.WriteByte((byte)user.Length); auth.Write(user,0,user.Length);
            auth.WriteByte((byte)password.Length); auth.Write(password,0,password.Length);
            byte[] authBytes = auth.ToArray(); stream.Write(authBytes,0,authBytes.Length);
            byte[] authReply = InterfaceSocksProxy.Read(stream,2);
            // Status 0 means accepted. A wrong password must be refused, and the correct one
            // accepted.
            if ((authReply[1] == 0) != correctPassword) { throw new Exception("credential enforcement failed"); }
            return client;
        }
        /// <summary>
        /// Checks credential enforcement and a TCP CONNECT relayed through the factory's socket,
        /// including half-close.
        /// </summary>
        private static void TcpSocketFactoryTests(Action<bool, string> check)
        {
            int boundSockets = 0;
            // Counts every upstream socket and binds it to loopback, so the test can tell whether
            // the proxy created one.
            Func<IPAddress, int, SocketType, Socket> factory = (ip, index, type) => {
                Interlocked.Increment(ref boundSockets);
                Socket socket = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
                socket.Bind(new IPEndPoint(IPAddress.Loopback,0));
                return socket;
            };
            var echo = new TcpListener(IPAddress.Loopback, 0);
            echo.Start();
            int echoPort = ((IPEndPoint)echo.LocalEndpoint).Port;
            try {
                // Reads until the client's end of stream before echoing everything. A response
                // therefore arrives only if the proxy forwards the half-close upstream.
                Task echoTask = Task.Run(() => {
                    using (var upstream = echo.AcceptTcpClient()) using (var stream = upstream.GetStream()) {
                        var copied = new System.IO.MemoryStream();
                        byte[] buffer = new byte[32]; int read;
                        while ((read = stream.Read(buffer,0,buffer.Length)) > 0) copied.Write(buffer,0,read);
                        byte[] bytes = copied.ToArray(); stream.Write(bytes,0,bytes.Length);
                    }
                });
                // The endpoint mapper ignores the requested destination and always returns the
                // local echo server.
                var proxy = new InterfaceSocksProxy(IPAddress.Loopback,1,factory,ep => new IPEndPoint(IPAddress.Loopback,echoPort));
                try {
                    // Transport diagnostics are queued so a failed half-close read can report them
                    // in the thrown IOException.
                    var trace = new ConcurrentQueue<string>(); proxy.TransportDiagnostic = trace.Enqueue;
                    // Connect throws unless the wrong password is refused, so reaching this check
                    // means the refusal happened.
                    using (var bad = Connect(proxy,false)) check(true,"SOCKS rejects incorrect session credentials");
                    check(boundSockets == 0,"bad credentials cannot create tunnel sockets");
                    using (var client = Connect(proxy,true)) {
                        byte[] connect = { 5,1,0,1,198,51,100,42,0,80 };
                        NetworkStream stream = client.GetStream(); stream.Write(connect,0,connect.Length);
                        byte[] reply = InterfaceSocksProxy.Read(stream,10);
                        check(reply[1] == 0, "TCP CONNECT succeeds through explicit tunnel socket factory");
                        byte[] payload = Encoding.ASCII.GetBytes("request-with-half-close");
                        stream.Write(payload,0,payload.Length);
                        // Shuts down only the send side. The read below still expects the full
                        // echoed payload.
                        client.Client.Shutdown(SocketShutdown.Send);
                        try { check(InterfaceSocksProxy.Read(stream,payload.Length).SequenceEqual(payload),"TCP half-close still receives the complete response"); }
                        catch (Exception error) { throw new IOException("TCP half-close trace: " + string.Join(",",trace.ToArray()),error); }
                    }
                    // Exactly one socket for the whole test: none for the refused client, one for
                    // CONNECT. The echo task must also finish.
                    check(echoTask.Wait(4000) && boundSockets == 1,"TCP relay creates one bound upstream and releases it");
                } finally { proxy.Dispose(); }
            } finally { echo.Stop(); }
        }
        /// <summary>
        /// Runs the TCP checks first, then a UDP association whose datagrams are redirected to a
        /// local echo.
        /// </summary>
        private static void SocketFactoryTests(Action<bool, string> check)
        {
            TcpSocketFactoryTests(check);
            Func<IPAddress, int, SocketType, Socket> factory = (ip, index, type) => {
                Socket socket = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
                socket.Bind(new IPEndPoint(IPAddress.Loopback,0));
                return socket;
            };
            using (UdpClient udpEcho = new UdpClient(new IPEndPoint(IPAddress.Loopback,0))) {
                int port = ((IPEndPoint)udpEcho.Client.LocalEndPoint).Port;
                udpEcho.Client.ReceiveTimeout = 4000;
                // Echoes one datagram back to its sender. A later Wait confirms it ran.
                Task task = Task.Run(() => {
                    IPEndPoint from = null; byte[] data = udpEcho.Receive(ref from);
                    udpEcho.Send(data,data.Length,from);
                });
                // Every relayed UDP destination is mapped to the local echo port.
                var proxy = new InterfaceSocksProxy(IPAddress.Loopback,1,factory,ep => new IPEndPoint(IPAddress.Loopback,port));
                try {
                    using (var control = Connect(proxy,true))
                    using (var relay = new UdpClient(new IPEndPoint(IPAddress.Loopback,0))) {
                        NetworkStream stream = control.GetStream();
                        byte[] associate = { 5,3,0,1,0,0,0,0,0,0 };
                        stream.Write(associate,0,associate.Length);
                        byte[] reply = InterfaceSocksProxy.Read(stream,10);
                        check(reply[1] == 0, "UDP ASSOCIATE accepts authenticated loopback control");
                        var relayEnd = new IPEndPoint(new IPAddress(new[]{reply[4],reply[5],reply[6],reply[7]}), (reply[8]<<8)|reply[9]);
                        byte[] payload = Encoding.ASCII.GetBytes("udp-game-data");
                        byte[] packed = InterfaceSocksProxy.PackDatagram(new IPEndPoint(IPAddress.Parse("198.51.100.42"),20000), payload, payload.Length);
                        relay.Client.ReceiveTimeout = 4000;
                        relay.Send(packed,packed.Length,relayEnd);
                        IPEndPoint source = null;
                        byte[] returned = relay.Receive(ref source);
                        IPEndPoint returnedEndpoint; byte[] returnedPayload;
                        check(InterfaceSocksProxy.TryParseDatagram(returned,returned.Length,out returnedEndpoint,out returnedPayload) && returnedPayload.SequenceEqual(payload) && task.Wait(1000),"UDP relay preserves application datagram payload bidirectionally");
                        // The SOCKS5 TCP control connection defines the association lifetime.
                        control.Close();
                        // Gives the proxy 700 ms to tear down the association before probing the
                        // relay port again.
                        Thread.Sleep(700);
                        bool closed = false;
                        try { relay.Send(packed,packed.Length,relayEnd); relay.Receive(ref source); }
                        catch (SocketException) { closed = true; }
                        check(closed, "UDP association cannot survive TCP control closure");
                    }
                } finally { proxy.Dispose(); }
            }
        }
    }
}
