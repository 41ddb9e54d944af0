/*
 * Runs an end-to-end check of one tunnel's lifecycle: it writes a throwaway config with a random
 * private key, imports it, checks that it was encrypted, then starts, stops, restarts and edits
 * it, rejects an invalid edit, confirms the edited address reaches the adapter, blocks deletion
 * while running, and finally deletes it. Each step that succeeds appends a PASS line. The first
 * exception ends the sequence with a single FAIL line. The finally block removes any leftover
 * tunnel, config file and folder in every case. The report goes to reportPath, and the method
 * returns 0 only when every step and the cleanup passed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace ZaldeVia {
    internal static class Integration {
        public static int Run(string reportPath) {
            var report = new StringBuilder();
            // Takes the first 10 hex characters of a fresh GUID, so each run gets a new tunnel
            // name; the same name keys the snapshot, service and adapter lookups below.
            string name = "JN-Test-" + Guid.NewGuid().ToString("N").Substring(0, 10);
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaldeVia", name);
            string config = Path.Combine(folder, name + ".conf");
            // Becomes true only after the last step, and a cleanup failure sets it back to false.
            bool passed = false;
            try {
                if (!Core.Admin) throw new InvalidOperationException("Administrator required");
                // Throws only when the runtime is neither bundled nor ready.
                if (!EmbeddedWireGuard.Bundled && !EmbeddedWireGuard.Ready) throw new InvalidOperationException("Embedded runtime missing");
                Directory.CreateDirectory(folder);
                var keyBytes = new byte[32];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(keyBytes);
                // The peer key is a fixed 32-byte sequence 1..32; it only has to be well-formed
                // base64 of 32 bytes.
                var peer = Convert.ToBase64String(Enumerable.Range(1, 32).Select(n => (byte)n).ToArray());
                string source = "[Interface]\nPrivateKey = " + Convert.ToBase64String(keyBytes) + "\nAddress = 192.0.2.253/32\n[Peer]\nPublicKey = " + peer + "\nAllowedIPs = 192.0.2.254/32\nEndpoint = 127.0.0.1:9\n";
                File.WriteAllText(config, source, new UTF8Encoding(false));
                // Import returns the stored profile name used for the lookup below; later steps
                // look the profile up by name, so they find it only when both are equal.
                string imported = Core.Import(config);
                report.AppendLine("PASS import temporary configuration into ZaldeVia DPAPI protected store");
                var snapshot = Core.ReadSnapshot();
                // Single throws if the snapshot holds zero or several profiles with that name.
                var profile = snapshot.Profiles.Single(x => x.Name == imported);
                if (!profile.Encrypted || !EmbeddedWireGuard.IsManaged(profile) || !File.Exists(profile.Path)) throw new InvalidOperationException("Official encryption did not complete");
                report.AppendLine("PASS embedded store encrypted test config");
                // Throwing here skips every start test when any tunnel is running; cleanup still
                // deletes the imported test profile.
                if (snapshot.Profiles.Any(x => x.Running)) throw new InvalidOperationException("Another tunnel is active; service start test skipped to preserve connection");
                Core.Start(profile);
                var running = Core.ReadSnapshot();
                if (!running.Profiles.Single(x => x.Name == name).Running || !running.Stats.ContainsKey(name)) throw new InvalidOperationException("Service or DLL statistics unavailable");
                report.AppendLine("PASS embedded tunnel service starts; official DLL statistics are readable");
                // A Start value of 3 in the Windows service key means demand start; a missing key
                // also fails this step.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + EmbeddedWireGuard.ServiceName(name))) if (key == null || Convert.ToInt32(key.GetValue("Start")) != 3) throw new InvalidOperationException("Tunnel is not manual start");
                report.AppendLine("PASS newly created tunnel uses manual startup");
                Core.Stop(profile);
                if (Core.ReadSnapshot().Profiles.Single(x => x.Name == name).Running) throw new InvalidOperationException("Tunnel did not stop");
                report.AppendLine("PASS embedded tunnel service stops");
                // The second start and stop show that an already installed service can be reused.
                Core.Start(profile);
                Core.Stop(profile);
                report.AppendLine("PASS existing manual tunnel can restart and stop");
                // Only the interface address changes, so the adapter check further down can tell
                // the edited copy from the original.
                string edited = source.Replace("192.0.2.253/32", "192.0.2.252/32");
                Management.Replace(profile, edited);
                if (EmbeddedWireGuard.Read(name) != edited) throw new InvalidOperationException("Edited management copy mismatch");
                report.AppendLine("PASS edit stopped embedded configuration");
                bool rejected = false;
                // Only InvalidOperationException counts as rejection; any other exception type
                // reaches the outer catch as a FAIL.
                try { Management.Replace(profile, "invalid configuration"); } catch (InvalidOperationException) { rejected = true; }
                // The stored text must still equal the previous edit, so a rejected replace must
                // not leave a partial write.
                if (!rejected || EmbeddedWireGuard.Read(name) != edited) throw new InvalidOperationException("Invalid edit changed configuration");
                report.AppendLine("PASS invalid edit leaves saved configuration unchanged");
                Core.Start(profile);
                var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Name == EmbeddedWireGuard.AdapterName(name));
                // The address is compared as a string, without the /32 prefix length that appears
                // in the config.
                if (adapter == null || !adapter.GetIPProperties().UnicastAddresses.Any(x => x.Address.ToString() == "192.0.2.252")) throw new InvalidOperationException("Embedded service did not load edited address");
                bool blocked = false;
                // Deleting while running must throw; a silent delete would leave blocked false and
                // fail the test.
                try { Management.Delete(profile); } catch (InvalidOperationException) { blocked = true; }
                if (!blocked) throw new InvalidOperationException("Active delete was not blocked");
                report.AppendLine("PASS embedded service loads edited address and active deletion is blocked");
                Core.Stop(profile);
                Management.Delete(profile);
                if (Core.ReadSnapshot().Profiles.Any(x => x.Name == name)) throw new InvalidOperationException("Managed deletion incomplete");
                report.AppendLine("PASS delete owned test service and encrypted configuration");
                passed = true;
            } catch (Exception ex) {
                report.AppendLine("FAIL " + ex.GetType().Name + ": " + ex.Message);
            } finally {
                try {
                    // Cleanup calls EmbeddedWireGuard directly and acts only if the test profile
                    // is still listed, so after a fully passing run only the file and folder
                    // remain to remove.
                    var tunnel = EmbeddedWireGuard.Profiles().FirstOrDefault(x => x.Name == name);
                    if (tunnel != null) { EmbeddedWireGuard.Stop(tunnel); EmbeddedWireGuard.Delete(name); }
                    if (File.Exists(config)) File.Delete(config);
                    // A non-recursive delete throws on a non-empty folder; that counts as a
                    // cleanup failure and clears passed.
                    if (Directory.Exists(folder)) Directory.Delete(folder, false);
                    report.AppendLine("PASS temporary service and test key files cleaned up");
                } catch (Exception ex) { passed = false; report.AppendLine("FAIL cleanup: " + ex.GetType().Name); }
            }
            report.AppendLine(passed ? "RESULT: integration passed. No default route or DNS change; no existing tunnel changed." : "RESULT: integration incomplete.");
            File.WriteAllText(reportPath, report.ToString(), Encoding.UTF8);
            return passed ? 0 : 1;
        }
    }
}
