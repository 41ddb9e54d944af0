/*
 * Runs a self-test of the program's core pieces and writes a pass/fail report to the given path,
 * returning 0 when every check passes and 1 otherwise. Each check adds to a shared counter and
 * report buffer, and a failed check throws, so the first failure ends the run. The checks cover
 * configuration validation, parsing of the tunnel dump, size and quoting helpers, the latency
 * probe's route guard, preference and encrypted-copy round-trips, and a series of other test
 * suites that report through the same check method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Xml.Serialization;

namespace ZaldeVia
{
    static class Tests
    {
        /// <summary>
        /// Number of passed checks, printed in the final summary; static, so it keeps counting if
        /// Run is called again in the same process.
        /// </summary>
        static int count;
        static StringBuilder report = new StringBuilder();

        /// <summary>
        /// Throws with the check's name as the message instead of returning false, so Run's catch
        /// block records which check failed and the checks after it never run.
        /// </summary>
        static void Check(bool condition, string name)
        {
            if (!condition) throw new Exception(name);
            count++;
            report.AppendLine("PASS " + name);
        }

        /// <summary>
        /// Only InvalidOperationException counts as a rejection; a config that validates fails the
        /// check, and any other exception type escapes to Run's catch as a failure.
        /// </summary>
        static void Reject(string config, string name)
        {
            bool rejected = false;
            try { Core.ValidateConfig(config); }
            catch (InvalidOperationException) { rejected = true; }
            Check(rejected, name);
        }

        public static int Run(string path)
        {
            try
            {
                // Builds a 32-byte key from the bytes 1 to 32 so it is not all zero; the same key
                // serves as both the private and the peer public key.
                var key = Convert.ToBase64String(Enumerable.Range(1, 32).Select(n => (byte)n).ToArray());
                var config = "[Interface]\nPrivateKey = " + key + "\nAddress = 172.30.230.2/32\nDNS = 1.1.1.1\nMTU = 1380\n[Peer]\nPublicKey = " + key + "\nAllowedIPs = 0.0.0.0/0, ::/0\nEndpoint = vpn.example.com:28080\nPersistentKeepalive = 25\n";

                // ValidateConfig reports problems only by throwing, so reaching the next line is
                // the pass condition and the following Check just records it.
                Core.ValidateConfig(config);
                Check(true, "accept standard IPv4/IPv6 config");
                Core.ValidateConfig(config.Replace("vpn.example.com:28080", "[2001:db8::1]:51820"));
                Check(true, "accept bracketed IPv6 endpoint");
                Core.ValidateConfig("# comment\n" + config.Replace("Address = 172.30.230.2/32", "Address = 172.30.230.2/32 # comment\nAddress = 2001:db8::2/128"));
                Check(true, "accept comments and repeated addresses");
                Core.ValidateConfig(config + "[Peer]\nPublicKey = " + key + "\nAllowedIPs = 192.0.2.0/24\n");
                Check(true, "accept multiple peers");

                // Each rejection case changes one thing in the valid config, so a rejection can
                // only come from that change.
                Reject(config.Replace("PrivateKey = " + key, "PrivateKey = invalid"), "reject invalid private key");
                Reject(config.Replace("PrivateKey = " + key, "PrivateKey = " + Convert.ToBase64String(new byte[32])), "reject zero private key");
                Reject(config.Replace("MTU = 1380", "PostUp = cmd /c calc"), "reject command hooks");
                Reject(config.Replace("172.30.230.2/32", "172.30.230.2/99"), "reject invalid CIDR");
                Reject(config.Replace("PublicKey = " + key, ""), "reject missing public key");
                Reject(config + "[Interface]\nPrivateKey = " + key, "reject duplicate interface");
                Reject(config.Replace("MTU = 1380", "MTU = 1380\nMTU = 1400"), "reject duplicate scalar");
                Reject(config.Replace("vpn.example.com:28080", "vpn.example.com:70000"), "reject invalid endpoint port");
                Reject(config.Replace("vpn.example.com:28080", "2001:db8::1:51820"), "reject unbracketed IPv6 endpoint");
                Reject(config + "[Peer]\nPublicKey = " + key + "\n", "reject incomplete later peer");
                Reject(config.Replace("[Interface]", "[Unknown]"), "reject unknown section");
                Reject(config + "\0", "reject embedded NUL");
                Reject(config.Replace("MTU = 1380", "MTU = 50"), "reject invalid MTU");

                // Interface A has two peers with handshakes 1234 and 2234, receive counts 1000 and
                // 3000, and send counts 2000 and 4000, so the expected totals are Rx 4000, Tx 6000
                // and the latest handshake 2234. Interface B has only its interface row, so its
                // values stay at zero.
                var dump = "A\tPRIVATE_SECRET\tPUBLIC\t51820\toff\nA\tPUB1\tPSK_SECRET\t192.0.2.1:51820\t0.0.0.0/0\t1234\t1000\t2000\t25\nA\tPUB2\tPSK_SECRET\t(none)\t::/0\t2234\t3000\t4000\toff\nB\tPRIVATE_SECRET\tPUBLIC\t51821\toff\n";
                Dictionary<string, TunnelStats> stats = Core.ParseDump(dump);
                Check(stats.Count == 2 && stats["A"].Rx == 4000L && stats["A"].Tx == 6000L && stats["A"].Handshake == 2234L, "parse peer columns and sum counters");
                Check(stats["B"].Handshake == 0L && stats["B"].Rx == 0L, "handle interface without peers");
                Check(!stats["A"].Endpoint.Contains("SECRET") && stats["A"].Endpoint == "192.0.2.1:51820", "retain only public endpoint and counters");
                Check(Core.ParseDump("bad\trow\n").Count == 0, "ignore malformed diagnostic row");
                // The receive counts long.MaxValue and 4 would wrap to a negative number if added
                // plainly; the check expects the sum to stop at long.MaxValue.
                Dictionary<string, TunnelStats> overflow = Core.ParseDump("A\tP\tS\t(none)\t0/0\t0\t9223372036854775807\t0\t0\nA\tP\tS\t(none)\t0/0\t0\t4\t0\t0\n");
                Check(overflow["A"].Rx == long.MaxValue, "saturate counter overflow");

                // 1024 bytes is expected as "1.0 KB", and a negative count is shown as "0 B"
                // rather than a negative size.
                Check(Core.Size(0L) == "0 B" && Core.Size(1024L) == "1.0 KB" && Core.Size(-10L) == "0 B", "format counters");
                Check(Core.Quote("C:\\test path\\a.conf") == "\"C:\\test path\\a.conf\"", "quote Windows path with spaces");
                // Follows Windows command-line quoting: an inner quote is preceded by a backslash,
                // and a trailing backslash is doubled so it does not escape the closing quote.
                Check(Core.Quote("a\"b") == "\"a\\\"b\"" && Core.Quote("x\\") == "\"x\\\\\"", "escape quotes and trailing slash");

                var server = IPAddress.Parse("172.30.230.1");
                Check(Latency.TargetFor(new[] { IPAddress.Parse("172.30.230.2") }).Equals(server), "Korea tunnel probes server address");
                Check(Latency.TargetFor(new[] { IPAddress.Parse("192.0.2.2") }).ToString() == "1.1.1.1", "generic tunnel uses explicit public probe target");

                bool called = false;
                // The arguments are the tunnel's interface index, the target, a route lookup and a
                // ping function. The lookup answers interface 8 while the tunnel is 7, so the
                // probe has to give up without calling the ping function.
                LatencyResult other = Latency.Probe(7u, server, ip => 8u, ip => { called = true; return 82L; });
                Check(!called && !other.Milliseconds.HasValue && other.Text == "未经过当前隧道", "never ping through a different interface");

                LatencyResult measured = Latency.Probe(7u, server, ip => 7u, ip => 82L);
                Check(measured.Milliseconds == 82L && measured.Text == "82 ms" && measured.Target == "172.30.230.1", "show measured RTT and actual destination");

                // A null from the ping function means no reply, and the result must keep
                // Milliseconds empty instead of reporting zero.
                LatencyResult timeout = Latency.Probe(7u, server, ip => 7u, ip => null);
                Check(!timeout.Milliseconds.HasValue && timeout.Text == "暂无响应", "ICMP timeout does not become a zero or fake latency");

                LatencyResult local = Latency.Probe(7u, server, ip => 7u, ip => 0L);
                Check(local.Text == "<1 ms", "format sub-millisecond local reply");

                int routes = 0;
                // The first route lookup returns 7 and later ones return 8, which expects the
                // route to be checked again after the ping and the sample to be dropped if it
                // changed.
                LatencyResult changed = Latency.Probe(7u, server, ip => ++routes == 1 ? 7u : 8u, ip => 82L);
                Check(!changed.Milliseconds.HasValue && changed.Text == "等待线路就绪", "discard sample when route changes during probe");

                var loopback = IPAddress.Loopback;
                // Asks the real Windows routing table for the best interface to loopback; a result
                // of 0 fails the check.
                uint loopbackInterface = Latency.BestInterface(loopback);
                Check(loopbackInterface != 0u, "native Windows route lookup returns loopback interface");
                // Uses the real route lookup and a real ICMP ping with a 1500 ms timeout; any
                // status other than Success becomes null.
                LatencyResult native = Latency.Probe(loopbackInterface, loopback, Latency.BestInterface, ip =>
                {
                    using (var ping = new Ping())
                    {
                        PingReply reply = ping.Send(ip, 1500);
                        return reply.Status != IPStatus.Success ? (long?)null : reply.RoundtripTime;
                    }
                });
                Check(native.Milliseconds.HasValue, "native route guard and ICMP probe work on loopback");

                // A negative Left value is included so that off-screen or left-hand window
                // positions must survive the XML round-trip.
                var preferences = new Preferences { Width = 455d, Height = 645d, Left = -1250d, Top = 90d, Theme = "light", Pinned = true, Selected = "test" };
                preferences.Line("test").Label = "韩国专线";
                preferences.Line("test").Note = "用户备注";
                var serializer = new XmlSerializer(typeof(Preferences));
                string xml;
                using (var writer = new StringWriter())
                {
                    serializer.Serialize(writer, preferences);
                    xml = writer.ToString();
                }
                Preferences loaded;
                using (var reader = new StringReader(xml))
                    loaded = (Preferences)serializer.Deserialize(reader);
                Check(loaded.Width == 455d && loaded.Left == -1250d && loaded.Pinned && loaded.Theme == "light" && loaded.Line("test").Label == "韩国专线", "round-trip window position, theme and line labels");

                // A random GUID in the name keeps this test entry from colliding with real entries
                // or with earlier runs.
                var vaultName = "JN-Unit-" + Guid.NewGuid().ToString("N");
                try
                {
                    ConfigVault.Save(vaultName, config);
                    Check(ConfigVault.Read(vaultName) == config, "DPAPI configuration copy round-trip for current Windows account");
                    // Saving under the same name again must replace the stored copy, which the
                    // read afterwards confirms.
                    ConfigVault.Save(vaultName, config.Replace("MTU = 1380", "MTU = 1400"));
                    Check(ConfigVault.Read(vaultName).Contains("MTU = 1400"), "atomic replacement of encrypted management copy");
                    Check(ConfigVault.Endpoint(config) == "vpn.example.com:28080", "extract public endpoint without writing configuration content to settings");
                }
                finally
                {
                    // Deletion sits in finally, so the test copy is removed even if a check inside
                    // the try block throws.
                    ConfigVault.Delete(vaultName);
                }
                Check(ConfigVault.Read(vaultName) == null, "remove test management copy");

                // The suites receive Check itself, so their passes are added to the same count and
                // report and their first failure stops the run.
                EmbeddedTests.Run(Check);
                ProcessRoutingTests.Run(Check);
                ProcessFirewallTests.Run(Check);
                ApplicationGroupsTests.Run(Check);
                ApplicationJobTests.Run(Check);
                StunProbeTests.Run(Check);
                RoutingPolicyTests.Run(Check);
                RoutingDnsTests.Run(Check);
                RoutingReliabilityTests.Run(Check);
                LayeredRoutingTests.Run(Check);
                RoutingServiceTests.Run(Check);
                RoutingHealthTests.Run(Check);
                LineCodeTests.Run(Check);
                LineCodeImportTests.Run(Check);
                UiThemeTests.Run(Check);
                UpdateTests.Run(Check);

                // Reuses the preferences object and serializer from the earlier round-trip, so
                // this step also checks that mode and program list are written alongside the
                // values already set.
                preferences.ConnectionMode = "programs";
                preferences.Applications.Add("C:\\Games\\game.exe");
                using (var writer = new StringWriter())
                {
                    serializer.Serialize(writer, preferences);
                    xml = writer.ToString();
                }
                using (var reader = new StringReader(xml))
                    loaded = (Preferences)serializer.Deserialize(reader);
                Check(loaded.ConnectionMode == "programs" && loaded.Applications.Count == 1 && loaded.Applications[0] == "C:\\Games\\game.exe", "round-trip program selection and connection mode");

                // The summary is written only after every check has passed; a failed check goes to
                // the catch block instead.
                report.AppendLine("RESULT: " + count + " checks passed. No system routes, drivers or services changed; proxy transport checks used loopback only.");
                File.WriteAllText(path, report.ToString(), Encoding.UTF8);
                return 0;
            }
            catch (Exception ex)
            {
                report.AppendLine("FAIL: " + ex);
                // For Windows API failures the native error code is added to the report, because
                // the exception text alone may not include it.
                var win32 = ex as Win32Exception;
                if (win32 != null)
                    report.AppendLine("Windows error code: " + win32.NativeErrorCode);
                // The report is written on failure too, so the file always ends with either the
                // RESULT line or the FAIL line.
                File.WriteAllText(path, report.ToString(), Encoding.UTF8);
                return 1;
            }
        }
    }
}
