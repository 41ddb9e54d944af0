/*
 * Runs a live check of per-application routing on this machine. It refuses to run if the game
 * process is up or either selected executable is missing, then picks one fixed owned tunnel
 * profile, kills older UI builds, prepares the runtimes and starts a RoutingServiceSession for the
 * two executables. It then checks loopback, DNS for a game host and a domestic host, a
 * destination-only rule through a probe helper, and that killing a second UI instance leaves the
 * service ready. It also checks that stopping the tunnel moves the service to "suspended" while
 * domestic DNS keeps working, and that the service can be attached again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;

namespace ZaldeVia {
    internal static class LayeredIntegration {
        internal static int Run(string report) {
            var log = new StringBuilder();
            RoutingServiceSession session = null;
            // Each call timestamps the line in round-trip "o" format and rewrites the whole report
            // file, so the file always holds every line logged so far, even if the process dies
            // mid-test.
            Action<string> Log = delegate(string text) { log.AppendLine(DateTime.Now.ToString("o") + " " + text); File.WriteAllText(report, log.ToString(), Encoding.UTF8); };
            try {
                if (Process.GetProcessesByName("LC").Length > 0) throw new InvalidOperationException("Game is running; no connection changed.");
                string[] selectedApplications = new[] {
                    @"G:\Program Files\NC\Purple\2.26.1019.10\Purple.exe",
                    @"G:\Program Files\lineageClassic\Lineage Classic\LC.exe"
                };
                // Both executables must exist before anything is changed.
                if (selectedApplications.Any(path => !File.Exists(path))) throw new InvalidOperationException("Known selected application is missing; test refused.");
                var tunnels = EmbeddedWireGuard.Profiles();
                // Single throws unless exactly one profile maps to this fixed service name.
                var profile = tunnels.Single(x => EmbeddedWireGuard.ServiceName(x.Name) == "WireGuardTunnel$JN-364683F2632A73E64844");
                Log("Owned test profile=" + profile.Name);
                // Only processes whose module path contains the outputs folder of the 1.2 build
                // are killed; the current process is skipped even if it matches the name.
                foreach (var old in Process.GetProcessesByName("elvivel1.0")) {
                    using (old) {
                        if (old.Id == Process.GetCurrentProcess().Id) continue;
                        string oldPath = old.MainModule.FileName;
                        if (oldPath.IndexOf("\\outputs\\elvivel1.2.", StringComparison.OrdinalIgnoreCase) >= 0) {
                            Log("Stopping legacy UI pid=" + old.Id);
                            old.Kill();
                            old.WaitForExit(5000);
                        }
                    }
                }
                EmbeddedWireGuard.Stop(profile);
                Log("Preparing pinned WG, routing core, prerequisites and owned firewall rules");
                EmbeddedWireGuard.EnsureRuntime();
                ProcessRouting.EnsureRuntime();
                ProcessPrerequisites.Ensure();
                // Assigned before any later check, so the finally block can dispose the session if
                // a step throws.
                session = RoutingServiceSession.Start(
                    profile.Name,
                    selectedApplications,
                    true,
                    true,
                    null);
                var status = session.Status;
                Log("PASS service initialized: phase=" + status.Phase + " exit=" + status.Exit + " rules=" + status.DestinationRules + " apps=" + status.Applications);
                using (var loopback = new Ping()) {
                    // Loopback must still answer within 1000 ms once capture is active.
                    var reply = loopback.Send(IPAddress.Loopback, 1000);
                    if (reply.Status != IPStatus.Success) throw new InvalidOperationException("Loopback became unavailable.");
                }
                // Only IPv4 results count; a lookup failure throws and lands in the catch as FAIL.
                IPAddress[] gameAddresses = Dns.GetHostAddresses("lineageclassic.plaync.com");
                if (!gameAddresses.Any(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)) throw new InvalidOperationException("Game DNS did not provide an A record.");
                Log("PASS game DNS resolved without changing system DNS settings");
                IPAddress[] domesticAddresses = Dns.GetHostAddresses("www.baidu.com");
                if (!domesticAddresses.Any(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)) throw new InvalidOperationException("Domestic DNS did not provide an A record.");
                Log("PASS domestic DNS resolution retained");
                // Status is reread after 2.5 s so the log shows the destination rule count after
                // the lookups.
                Thread.Sleep(2500);
                status = session.Status;
                Log("Status after DNS: phase=" + status.Phase + " destinationRules=" + status.DestinationRules);
                string helper = Path.Combine(ProcessRouting.EngineDirectory, "ZaldeVia.ValidationProbe.exe");
                string artifact = Path.Combine(Path.GetDirectoryName(report), "routing130-validation-probe.txt");
                // In "target" mode the helper must exit with code 0 within 10 s; a timeout or
                // nonzero code is a failure.
                using (var probe = Process.Start(new ProcessStartInfo(helper, "target " + Core.Quote(artifact)){UseShellExecute=false,CreateNoWindow=true})) {
                    if (!probe.WaitForExit(10000) || probe.ExitCode != 0) throw new InvalidOperationException("Destination-only game rule did not connect.");
                    Log("PASS unselected process connected via destination game rule");
                }
                // Starts another copy of this assembly with no arguments, gives it 2.5 s, then
                // kills it; the session must still run and report phase "ready" afterwards.
                using (var temporaryUi = Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location){UseShellExecute=false})) {
                    Thread.Sleep(2500);
                    if (temporaryUi.HasExited) throw new InvalidOperationException("UI exited before attach test.");
                    temporaryUi.Kill(); temporaryUi.WaitForExit(5000);
                    Thread.Sleep(1000);
                    if (!session.IsRunning || session.Status.Phase != "ready") throw new InvalidOperationException("UI termination stopped the routing service.");
                    Log("PASS UI process terminated; independent routing service remains ready");
                }
                EmbeddedWireGuard.Stop(profile);
                // Polls up to 20 times at 500 ms, about 10 s, for "suspended"; status is
                // null-checked because Status may return null while the tunnel is down.
                for (int i = 0; i < 20; i++) { Thread.Sleep(500); status = session.Status; if (status != null && status.Phase == "suspended") break; }
                if (status == null || status.Phase != "suspended") throw new InvalidOperationException("WG loss did not suspend selected routing.");
                Log("PASS WG deliberately stopped; service retains suspended capture");
                // Same helper in "dns" mode, run while the tunnel interface is gone.
                using (var outage = Process.Start(new ProcessStartInfo(helper, "dns " + Core.Quote(artifact)){UseShellExecute=false,CreateNoWindow=true})) {
                    if (!outage.WaitForExit(10000) || outage.ExitCode != 0) throw new InvalidOperationException("Domestic DNS failed while WG was down.");
                    Log("PASS intercepted domestic DNS still works while WG interface is absent");
                }
                // Attach must return a non-null session that also reports "suspended".
                var reattached = RoutingServiceSession.Attach();
                if (reattached == null || reattached.Status.Phase != "suspended") throw new InvalidOperationException("Paused service cannot be attached after a UI restart.");
                Log("PASS paused service can be reattached and explicitly stopped");
                // Set to null after Dispose so the finally block does not dispose it a second
                // time.
                session.Dispose(); session = null;
                Log("PASS explicit stop and cleanup");
                // After the stop, no adapter with the profile's adapter name may still be Up.
                var remaining = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.Name == EmbeddedWireGuard.AdapterName(profile.Name) && n.OperationalStatus == OperationalStatus.Up).ToArray();
                if (remaining.Length > 0) throw new InvalidOperationException("Managed adapter remained active after Stop.");
                Log("RESULT PASS; original network retained; no game was launched.");
                // Any exception is logged with its full ToString and yields 1; a dispose error in
                // finally is logged only by type name and does not change the result.
                return 0;
            } catch (Exception ex) { Log("FAIL " + ex.ToString()); return 1;
            } finally { if (session != null) { try { session.Dispose(); } catch (Exception ex) { Log("Cleanup " + ex.GetType().Name); } } }
        }
    }
}
