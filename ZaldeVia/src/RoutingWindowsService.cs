using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace ZaldeVia
{
    /// <summary>
    /// Host of ZaldeVia.RoutingService.exe: elvivel.exe has no service mode, so the service image
    /// built from the same sources starts here.
    /// </summary>
    internal static class RoutingServiceProgram
    {
        private static void Main()
        {
            ServiceBase.Run(new RoutingWindowsService());
        }
    }

    /// <summary>
    /// The elevated service "ZaldeViaRouting" that carries game mode independently of the window:
    /// it reads the window's request, brings the tunnel up without its default route, runs the
    /// layered routing session, keeps its health and publishes status.xml about once a second.
    /// </summary>
    internal sealed class RoutingWindowsService : ServiceBase
    {
        internal const string HealthLog = "health-events.log";
        internal const string PreviousHealthLog = "health-events.previous.log";
        // RoutingDiagnosticReader skips longer lines and larger files, so the writer stays inside
        // both limits.
        internal const int LogLineLimit = 256;
        internal const long LogFileLimit = 300000;
        private static readonly object logGate = new object();

        private readonly ManualResetEvent stopping = new ManualResetEvent(false);
        private Thread worker;

        internal RoutingWindowsService()
        {
            ServiceName = RoutingServiceSession.ServiceName;
            CanStop = true;
            CanShutdown = true;
            CanPauseAndContinue = false;
        }

        protected override void OnStart(string[] args)
        {
            stopping.Reset();
            // The SCM expects OnStart to return quickly; bringing the tunnel up and the first
            // connectivity probe can take much longer.
            worker = new Thread(Run) { IsBackground = true, Name = "ZaldeViaRouting" };
            worker.Start();
        }

        protected override void OnStop()
        {
            Halt();
        }

        protected override void OnShutdown()
        {
            Halt();
        }

        private void Halt()
        {
            try { RequestAdditionalTime(60000); }
            catch (InvalidOperationException) { }
            stopping.Set();
            Thread current = worker;
            // The worker stops the service itself after a failed start; it must not wait for
            // itself.
            if (current != null && current != Thread.CurrentThread) current.Join(TimeSpan.FromSeconds(55));
        }

        /// <summary>
        /// Layered mode lets the routing policy choose destinations, so the tunnel must be able to
        /// carry any IPv4 destination through exactly one peer.
        /// </summary>
        internal static void ValidateGameConfiguration(string wgConfig)
        {
            Core.ValidateConfig(wgConfig);
            List<Dictionary<string, List<string>>> peers = Peers(wgConfig);
            if (peers.Count != 1)
                throw new InvalidOperationException("游戏分流只支持一个 Peer 的线路配置，请使用单出口线路。");
            List<string> allowed;
            bool full = peers[0].TryGetValue("allowedips", out allowed) && allowed
                .SelectMany(value => value.Split(','))
                .Any(item => item.Trim() == "0.0.0.0/0");
            if (!full)
                throw new InvalidOperationException("游戏分流需要线路的 AllowedIPs 包含 0.0.0.0/0，否则游戏或国家规则会被静默绕过。");
        }

        /// <summary>
        /// The keys of each [Peer] section, read with the same comment and key rules as
        /// Core.ValidateConfig.
        /// </summary>
        private static List<Dictionary<string, List<string>>> Peers(string config)
        {
            var peers = new List<Dictionary<string, List<string>>>();
            Dictionary<string, List<string>> current = null;
            foreach (string raw in config.Split('\n'))
            {
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("["))
                {
                    current = null;
                    if (line.Equals("[Peer]", StringComparison.OrdinalIgnoreCase))
                    {
                        current = new Dictionary<string, List<string>>();
                        peers.Add(current);
                    }
                    continue;
                }
                int split = line.IndexOf('=');
                if (current == null || split < 1) continue;
                string key = line.Substring(0, split).Trim().ToLowerInvariant();
                List<string> values;
                if (!current.TryGetValue(key, out values)) current[key] = values = new List<string>();
                values.Add(line.Substring(split + 1).Trim());
            }
            return peers;
        }

        /// <summary>
        /// The peer endpoint as IPv4 /32 entries that the engine must never capture: a Korean
        /// endpoint inside the country rules would otherwise loop back into its own tunnel.
        /// </summary>
        private static string[] EndpointExclusions(string config)
        {
            string value = ConfigVault.Endpoint(config);
            if (value.Length == 0) return new string[0];
            string host = value.Substring(0, value.LastIndexOf(':'));
            // The capture is IPv4 only, so an IPv6 endpoint is never captured anyway.
            if (host.StartsWith("[")) return new string[0];
            IPAddress literal;
            IPAddress[] addresses = IPAddress.TryParse(host, out literal) ? new[] { literal } : Dns.GetHostAddresses(host);
            return addresses.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                .Select(ip => ip + "/32").Distinct(StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Reads the window's request and refuses anything the window could not have written.
        /// </summary>
        internal static RoutingSessionRequest ReadRequest()
        {
            RoutingSessionRequest request = RoutingServiceFiles.Read<RoutingSessionRequest>(RoutingServiceFiles.RequestPath);
            if (request == null || !RoutingServiceSession.ValidSessionId(request.Id) ||
                string.IsNullOrWhiteSpace(request.Profile) || request.Applications == null)
                throw new InvalidDataException("游戏分流请求无效，请重新连接。");
            if (request.ApplicationJob != null) RoutingServiceSession.ValidateApplicationJob(request.ApplicationJob);
            return request;
        }

        /// <summary>
        /// The first status of a session: it names the request, so the window can tell it apart
        /// from a status left over by an earlier session.
        /// </summary>
        internal static RoutingSessionStatus Starting(RoutingSessionRequest request)
        {
            return new RoutingSessionStatus
            {
                Id = request.Id,
                Profile = request.Profile,
                ApplicationJob = request.ApplicationJob,
                Applications = request.Applications.Count,
                Phase = "starting",
                Message = "正在启动游戏分流。",
                HealthCode = "ok",
                BackendVersion = RoutingRuntimeVersion.Current
            };
        }

        /// <summary>
        /// Stamps and writes the status. A failed write only skips this heartbeat; the window then
        /// sees the status go stale.
        /// </summary>
        internal static bool Publish(RoutingSessionStatus status)
        {
            status.UpdatedUtc = DateTime.UtcNow.Ticks;
            return RoutingStatusPublisher.TryPublish(() => RoutingServiceFiles.Write(RoutingServiceFiles.StatusPath, status));
        }

        private void Run()
        {
            var clock = Stopwatch.StartNew();
            RoutingSessionStatus status = new RoutingSessionStatus { Phase = "starting", BackendVersion = RoutingRuntimeVersion.Current };
            LayeredRoutingSession session = null;
            Profile profile = null;
            bool tunnelStarted = false;
            bool failed = false;
            LogEvent("service-start");
            try
            {
                RoutingSessionRequest request = ReadRequest();
                status = Starting(request);
                Publish(status);
                profile = EmbeddedWireGuard.Profiles().FirstOrDefault(p =>
                    string.Equals(p.Name, request.Profile, StringComparison.OrdinalIgnoreCase));
                if (profile == null || !EmbeddedWireGuard.IsManaged(profile))
                    throw new InvalidOperationException("未找到游戏分流使用的内置引擎线路。");
                string config = EmbeddedWireGuard.Read(profile.Name);
                ValidateGameConfiguration(config);
                string[] exclusions = EndpointExclusions(config);
                if (stopping.WaitOne(0)) return;
                tunnelStarted = true;
                // Without the default route: InterfaceRouteLease refuses a tunnel that already
                // carries the general default traffic.
                EmbeddedWireGuard.Start(profile, true);
                IPAddress address;
                int index = WaitForTunnel(profile.Name, out address);
                session = new LayeredRoutingSession(index, address, request.Applications.ToArray(),
                    request.Korea, request.SeoulCloud, exclusions, request.ApplicationJob);
                var health = new RoutingHealthController(clock.Elapsed);
                status.LastHealthUtc = DateTime.UtcNow.Ticks;
                Fill(status, session, health, clock.Elapsed);
                Publish(status);
                LogEvent("ready rules=" + session.DestinationRuleCount.ToString(CultureInfo.InvariantCulture));
                Supervise(session, health, status, clock);
            }
            catch (Exception error)
            {
                if (!stopping.WaitOne(0))
                {
                    failed = true;
                    var probe = error as ConnectivityProbeException;
                    string code = probe != null ? probe.Result.DiagnosticCode :
                        error is RoutingSafetyException ? ((RoutingSafetyException)error).Code : "start-failed";
                    status.Phase = "failed";
                    // Only the messages written for users are shown; anything else may carry
                    // paths or addresses and is reduced to its type.
                    status.Message = error is InvalidOperationException || error is InvalidDataException ?
                        error.Message : "游戏分流启动失败（" + error.GetType().Name + "）。";
                    status.HealthCode = RoutingHealthController.SafeCode(code);
                    Publish(status);
                    LogEvent("failed " + status.HealthCode + " " + error.GetType().Name);
                }
            }
            finally
            {
                Cleanup(session, tunnelStarted ? profile : null);
                if (!failed)
                {
                    status.Phase = "stopped";
                    status.Message = "游戏分流已停止。";
                    Publish(status);
                }
                LogEvent("service-stop");
            }
            // A failed session leaves nothing to carry; the service ends itself so the window's
            // next start begins from Stopped.
            if (failed) Stop();
        }

        private static void Cleanup(LayeredRoutingSession session, Profile profile)
        {
            // The session goes first: it blocks capture before the tunnel it relays into goes away.
            if (session != null)
            {
                try { session.Dispose(); }
                catch (Exception error) { LogEvent("cleanup-session " + error.GetType().Name); }
            }
            if (profile != null)
            {
                try { EmbeddedWireGuard.Stop(profile); }
                catch (Exception error) { LogEvent("cleanup-tunnel " + error.GetType().Name); }
            }
        }

        /// <summary>
        /// The tunnel adapter needs a moment after the service reports Running before it has its
        /// IPv4 address.
        /// </summary>
        private int WaitForTunnel(string profile, out IPAddress address)
        {
            string name = EmbeddedWireGuard.AdapterName(profile);
            for (int attempt = 0; attempt < 40; attempt++)
            {
                NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                    n.Name == name && n.OperationalStatus == OperationalStatus.Up);
                if (adapter != null)
                {
                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    IPv4InterfaceProperties v4 = properties.GetIPv4Properties();
                    address = properties.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                        .Select(a => a.Address).FirstOrDefault();
                    if (v4 != null && v4.Index > 0 && address != null) return v4.Index;
                }
                if (stopping.WaitOne(500)) throw new OperationCanceledException();
            }
            throw new InvalidOperationException("隧道接口未能就绪，游戏分流未启动。");
        }

        private void Supervise(LayeredRoutingSession session, RoutingHealthController health,
            RoutingSessionStatus status, Stopwatch clock)
        {
            // The probe helper can run for up to 30 s; the heartbeat keeps the status fresh
            // meanwhile, and a lost route ends the wait at once instead of after the helper.
            Action pulse = delegate
            {
                Fill(status, session, health, clock.Elapsed);
                Publish(status);
                if (!session.RouteHealthy) throw new RoutingSafetyException("local-route");
            };
            while (!stopping.WaitOne(1000))
            {
                Evaluate(session, health, status, clock, pulse);
                Fill(status, session, health, clock.Elapsed);
                Publish(status);
            }
        }

        private void Evaluate(LayeredRoutingSession session, RoutingHealthController health,
            RoutingSessionStatus status, Stopwatch clock, Action pulse)
        {
            if (!health.IsSuspended)
            {
                string local = LocalFailure(session);
                if (local != null)
                {
                    Suspend(session, health, clock.Elapsed, local);
                    return;
                }
                if (!health.ProbeDue(clock.Elapsed)) return;
                try
                {
                    session.CheckConnectivity(stopping, pulse);
                    health.ProbeSucceeded(clock.Elapsed);
                    status.LastHealthUtc = DateTime.UtcNow.Ticks;
                }
                catch (ConnectivityProbeException error)
                {
                    // Only a local fault stops game traffic; a failed public check keeps the route
                    // and is rechecked sooner.
                    if (error.Result.IsLocalCritical)
                        Suspend(session, health, clock.Elapsed, error.Result.DiagnosticCode);
                    else
                    {
                        health.ProbeFailed(clock.Elapsed, error.Result.DiagnosticCode);
                        LogEvent("probe-failed " + health.HealthCode);
                    }
                }
                catch (RoutingSafetyException error)
                {
                    Suspend(session, health, clock.Elapsed, error.Code);
                }
                return;
            }
            if (!health.RecoveryDue(clock.Elapsed)) return;
            health.BeginRecovery(clock.Elapsed);
            LogEvent("recovery-begin " + health.RecoveryAttempts.ToString(CultureInfo.InvariantCulture));
            try
            {
                ConnectivityProbeResult soft = session.Resume(stopping, pulse);
                health.RecoverySucceeded(clock.Elapsed);
                status.LastHealthUtc = DateTime.UtcNow.Ticks;
                LogEvent("recovered");
                // Local safety passed but the public check did not: traffic resumes with a warning.
                if (soft != null)
                {
                    health.ProbeFailed(clock.Elapsed, soft.DiagnosticCode);
                    LogEvent("probe-failed " + health.HealthCode);
                }
            }
            catch (OperationCanceledException)
            {
                if (stopping.WaitOne(0)) throw;
                health.RecoveryFailed(clock.Elapsed, "recovery-cancelled");
                LogEvent("recovery-failed " + health.HealthCode);
            }
            catch (Exception error)
            {
                var probe = error as ConnectivityProbeException;
                var safety = error as RoutingSafetyException;
                string local = session.LastLocalFailure;
                string code = probe != null ? probe.Result.DiagnosticCode : safety != null ? safety.Code :
                    local.Length > 0 ? local : "recovery-failed";
                health.RecoveryFailed(clock.Elapsed, code);
                LogEvent("recovery-failed " + health.HealthCode);
            }
        }

        private static string LocalFailure(LayeredRoutingSession session)
        {
            string failure = session.LastLocalFailure;
            if (failure.Length > 0) return failure;
            if (!session.IsRunning) return "local-engine-stopped";
            if (session.IsBlocked) return "local-suspended";
            return null;
        }

        private static void Suspend(LayeredRoutingSession session, RoutingHealthController health,
            TimeSpan now, string code)
        {
            if (health.Suspend(now, code)) LogEvent("suspend " + health.HealthCode);
            // The session's own protection already blocked traffic for most faults; this also
            // releases the route lease until recovery rebuilds it.
            session.Suspend();
        }

        internal static void Fill(RoutingSessionStatus status, LayeredRoutingSession session,
            RoutingHealthController health, TimeSpan now)
        {
            status.Phase = health.IsSuspended ? "suspended" : "ready";
            status.Message = health.Message(now);
            status.HealthCode = health.HealthCode;
            status.Exit = session.VerifiedExit;
            status.Rules = session.RuleVersion;
            status.DestinationRules = session.DestinationRuleCount;
            status.ProbeFailures = health.ProbeFailures;
            status.RecoveryAttempts = health.RecoveryAttempts;
            status.RecoveryAfterUtc = health.RecoveryAfterUtc(now, DateTime.UtcNow);
        }

        /// <summary>
        /// Appends one line for RoutingDiagnosticReader. Lines carry only event names and safe
        /// codes, never addresses or paths. A log failure never stops routing.
        /// </summary>
        internal static void LogEvent(string text)
        {
            string line = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) +
                " " + (text ?? "").Replace('\r', ' ').Replace('\n', ' ');
            if (line.Length > LogLineLimit) line = line.Substring(0, LogLineLimit);
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\r\n");
            lock (logGate)
            {
                try
                {
                    RoutingServiceFiles.EnsureDirectory();
                    string path = Path.Combine(RoutingServiceFiles.DirectoryPath, HealthLog);
                    string previous = Path.Combine(RoutingServiceFiles.DirectoryPath, PreviousHealthLog);
                    EmbeddedWireGuard.RejectReparsePath(path);
                    EmbeddedWireGuard.RejectReparsePath(previous);
                    // Rotation happens before the reader's size limit is reached, so both files
                    // stay readable.
                    if (File.Exists(path) && new FileInfo(path).Length + bytes.Length >= LogFileLimit)
                    {
                        if (File.Exists(previous)) File.Replace(path, previous, null);
                        else File.Move(path, previous);
                    }
                    using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete))
                    {
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush(true);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (InvalidOperationException) { }
            }
        }
    }
}
