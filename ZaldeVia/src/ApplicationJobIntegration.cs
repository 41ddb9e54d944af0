using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ZaldeVia {
    /// <summary>
    /// Checks that a program launched into the game job is carried by the routing service together
    /// with the children it starts, although neither is on the selected list, and that stopping
    /// the group ends them all.
    /// </summary>
    internal static class ApplicationJobIntegration {
        internal static int Run(string report) {
            var log = new StringBuilder();
            RoutingServiceSession session = null;
            ApplicationLaunchGroup group = null;
            // The report file is rewritten after every line, so progress survives if the process
            // is killed partway through.
            Action<string> Log = delegate(string text) { log.AppendLine(DateTime.Now.ToString("o") + " " + text); File.WriteAllText(report, log.ToString(), Encoding.UTF8); };
            try {
                // A running game would lose its connection when routing is rebuilt, so the test
                // refuses to run.
                if (Process.GetProcessesByName("LC").Length > 0) throw new InvalidOperationException("Game is running; no connection changed.");
                string[] selectedApplications = new[] {
                    @"G:\Program Files\NC\Purple\2.26.1019.10\Purple.exe",
                    @"G:\Program Files\lineageClassic\Lineage Classic\LC.exe"
                };
                if (selectedApplications.Any(path => !File.Exists(path))) throw new InvalidOperationException("Known selected application is missing; test refused.");
                var profile = EmbeddedWireGuard.Profiles().Single(x => EmbeddedWireGuard.ServiceName(x.Name) == "WireGuardTunnel$JN-364683F2632A73E64844");
                Log("Owned test profile=" + profile.Name);
                EmbeddedWireGuard.Stop(profile);
                Log("Preparing pinned WG, routing core and prerequisites");
                EmbeddedWireGuard.EnsureRuntime();
                ProcessRouting.EnsureRuntime();
                ProcessPrerequisites.Ensure();
                // The job exists before the service starts, because the service binds it by name.
                group = new ApplicationLaunchGroup(() => session == null ? null : session.Status);
                RoutingServiceSession.ValidateApplicationJob(group.JobName);
                Log("PASS application job created: " + group.JobName);
                session = RoutingServiceSession.Start(profile.Name, selectedApplications, true, true, group.JobName);
                var running = session.Status;
                if (!ApplicationLaunchGroup.LaunchReady(running, group.JobName, DateTime.UtcNow)) throw new InvalidOperationException("Service did not report this application job as bound.");
                Log("PASS service ready with bound job: phase=" + running.Phase + " exit=" + running.Exit + " apps=" + running.Applications);
                string helper = Path.Combine(ProcessRouting.EngineDirectory, "ZaldeVia.ValidationProbe.exe");
                string artifact = Path.Combine(Path.GetDirectoryName(report), "job-validation-probe.txt");
                if (File.Exists(artifact)) File.Delete(artifact);
                // cmd.exe is launched into the job and starts the probe itself, so the probe is a
                // child that only inherits the job; neither program is on the selected list.
                string shell = Path.Combine(Environment.SystemDirectory, "cmd.exe");
                int shellId = group.Launch(shell, "/d /c \"" + Core.Quote(helper) + " target " + Core.Quote(artifact) + "\"");
                Log("Launched unlisted shell in job pid=" + shellId);
                bool childInJob = false;
                // The probe holds its connection about 1.2 s after writing its result, so it is
                // looked for while the shell runs, for at most about 15 s.
                using (var shellProcess = Process.GetProcessById(shellId)) {
                    for (int i = 0; i < 150 && !shellProcess.HasExited; i++) {
                        foreach (var probe in Process.GetProcessesByName("ZaldeVia.ValidationProbe")) {
                            using (probe) {
                                try { if (group.Contains(probe)) childInJob = true; }
                                catch (System.ComponentModel.Win32Exception) { }
                                catch (InvalidOperationException) { }
                            }
                        }
                        Thread.Sleep(100);
                    }
                    if (!shellProcess.WaitForExit(1000)) throw new InvalidOperationException("Probe inside the job did not finish.");
                    if (!childInJob) throw new InvalidOperationException("Probe started by the launched program did not inherit the application job.");
                    Log("PASS child of launched program inherited the application job");
                    string evidence = File.Exists(artifact) ? File.ReadAllText(artifact) : "";
                    if (shellProcess.ExitCode != 0 || !evidence.StartsWith("PASS ", StringComparison.Ordinal)) throw new InvalidOperationException("Unlisted child in the application job did not connect: " + evidence);
                    Log("PASS unlisted child in the application job connected through the routing");
                }
                // A long-running member stands in for a game that is still open at disconnect.
                int waiting = group.Launch(shell, "/d /c ping -n 30 127.0.0.1 >nul");
                if (!group.HasLiveProcesses || !group.Launched.Any(x => x.ProcessId == waiting && ApplicationLaunchGroup.IsRunning(x))) throw new InvalidOperationException("Launched program is not tracked as live.");
                group.Stop();
                for (int i = 0; i < 50 && group.HasLiveProcesses; i++) Thread.Sleep(100);
                if (group.HasLiveProcesses) throw new InvalidOperationException("Stopping the group left programs running.");
                Log("PASS stopping the group ended the launched program and its children");
                // Clearing session stops the finally block from disposing it a second time.
                session.Dispose(); session = null;
                group.Dispose(); group = null;
                Log("PASS explicit stop and cleanup");
                Log("RESULT PASS; original network retained; no game was launched.");
                return 0;
            } catch (Exception ex) { Log("FAIL " + ex.ToString()); return 1;
            } finally {
                if (group != null) { try { group.Stop(); group.Dispose(); } catch (Exception ex) { Log("Cleanup " + ex.GetType().Name); } }
                if (session != null) { try { session.Dispose(); } catch (Exception ex) { Log("Cleanup " + ex.GetType().Name); } }
            }
        }
    }
}
