/*
 * Runs a routing session that sends chosen applications through a native engine and a local SOCKS
 * proxy bound to one interface, and turns line codes into saved configurations. The session
 * constructor builds the route lease, IPv6 block, proxy, DNS resolver, engine and policy state in
 * that order. It proves connectivity with a separate probe process before a one-second timer
 * starts calling Expire. Mutable session state is read and changed under policyGate, and a local
 * fault is recorded and answered by suspending the policy state. LineCodeImport.Prepare checks a
 * batch against existing configurations and plans what to save; Publish moves staged files into
 * place and undoes earlier moves if a later one fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZaldeVia
{
    /// <summary>
    /// Owns every routing resource for one tunnel interface and keeps them consistent: the route
    /// lease, the engine and the policy state must all report healthy, or the session suspends
    /// itself and records a diagnostic code.
    /// </summary>
    internal sealed class LayeredRoutingSession : IDisposable
    {
        /// <summary>
        /// Set to null by Dispose; the DNS resolver it carries is replaced by RefreshPhysicalDns
        /// whenever the physical network changes.
        /// </summary>
        private InterfaceSocksProxy proxy;
        /// <summary>
        /// Null while the session is suspended, which makes CurrentRouteHealthy false and so
        /// reports the Route health state until Resume leases it again.
        /// </summary>
        private InterfaceRouteLease route;
        private ApplicationIpv6Block ipv6;
        private NativeRoutingEngine native;
        /// <summary>
        /// Unlike the other resources, Dispose does not null this field, so IsBlocked still answers
        /// through the null engine after disposal.
        /// </summary>
        private LayeredPolicyState state;
        private PolicySnapshot policy;
        private readonly int index;
        private readonly System.Net.IPAddress source;
        /// <summary>
        /// Fires Expire every second once the constructor has passed its first connectivity check;
        /// Dispose stops it under the lock.
        /// </summary>
        private Timer expiry;
        private bool disposed;
        /// <summary>
        /// The physical network the current DNS resolver was built for, compared on each timer tick
        /// so the resolver is rebuilt only when the network really changes.
        /// </summary>
        private PhysicalDnsSnapshot physicalDns;
        /// <summary>
        /// Set only after a successful probe, to the exit address the probe reported or to
        /// "unavailable" when it reported none.
        /// </summary>
        internal string VerifiedExit { get; private set; }
        internal string LastLocalFailure
        {
            get
            {
                lock (policyGate)
                    return lastLocalFailure;
            }
        }
        internal string RuleVersion
        {
            get
            {
                // Read without the lock, because policy is assigned once in the constructor and
                // never replaced.
                return policy.Version;
            }
        }
        internal int DestinationRuleCount
        {
            get
            {
                // Counts the fixed IPv4 and blocked IPv6 ranges plus the entries the policy state
                // has learned; for example, 120 IPv4 ranges, 4 IPv6 ranges and 10 learned entries
                // give 134.
                lock (policyGate)
                    return ipv4Cidrs.Length + blockedIpv6Cidrs.Length +
                        (state == null ? 0 : state.Count);
            }
        }
        internal bool IsRunning
        {
            get
            {
                lock (policyGate)
                    return !disposed && native != null && native.IsStarted;
            }
        }
        internal bool IsBlocked
        {
            get
            {
                // Treats a missing engine or state as blocked, so a disposed or half-built session
                // never reports that traffic may flow.
                lock (policyGate)
                    return native == null || state == null ||
                        state.IsBlocked || native.IsBlocked;
            }
        }
        internal bool RouteHealthy
        {
            get
            {
                lock (policyGate)
                    return CurrentRouteHealthy();
            }
        }
        private bool CurrentRouteHealthy()
        {
            // Copies the field first, because Suspend may null route; this method is also handed
            // to the policy state and called from RefreshPhysicalDns.
            var current = route;
            return current != null && current.IsDirectRouteHealthy;
        }
        /// <summary>
        /// Callers hold policyGate. The order of checks decides which single code is reported: with
        /// the route lost and the engine stopped, Route wins because it is tested first. Any
        /// exception from the parts it queries counts as StateUnavailable rather than escaping.
        /// </summary>
        private RoutingLocalHealth CurrentLocalHealth()
        {
            try
            {
                if (disposed)
                    return RoutingLocalHealth.Disposed;
                if (native == null || state == null || proxy == null)
                    return RoutingLocalHealth.StateUnavailable;
                if (!CurrentRouteHealthy())
                    return RoutingLocalHealth.Route;
                if (!native.IsStarted)
                    return RoutingLocalHealth.EngineStopped;
                if (state.HasFault)
                    return RoutingLocalHealth.PolicyFault;
                if (state.IsBlocked)
                    return RoutingLocalHealth.Suspended;
                if (native.IsBlocked)
                    return RoutingLocalHealth.EngineBlocked;
                return RoutingLocalHealth.Healthy;
            }
            catch
            {
                return RoutingLocalHealth.StateUnavailable;
            }
        }
        /// <summary>
        /// Keeps the first specific failure code: the generic "local-suspended" and "local-route"
        /// codes are stored only when nothing is recorded yet, so a later suspension does not hide
        /// the original cause. Every call then suspends the policy state, and a failed suspension
        /// overwrites the code with "local-block-failed".
        /// </summary>
        private void ProtectLocalFailure(string code)
        {
            lock (policyGate)
            {
                if (lastLocalFailure.Length == 0 ||
                    (code != "local-suspended" && code != "local-route"))
                    lastLocalFailure = code;
                if (disposed || state == null)
                    return;
                try
                {
                    state.Suspend();
                }
                catch
                {
                    lastLocalFailure = "local-block-failed";
                }
            }
        }
        /// <summary>
        /// Takes the health under the lock, then builds and throws the failure outside it; a
        /// healthy session returns at once without side effects.
        /// </summary>
        private void EnsureLocalSafety()
        {
            RoutingLocalHealth health;
            lock (policyGate)
                health = CurrentLocalHealth();
            if (health == RoutingLocalHealth.Healthy)
                return;
            // Passes no probe output and no matched traffic, so the result is decided by the local
            // health alone.
            ConnectivityProbeResult local =
                ConnectivityProbeResult.Evaluate(null, null, false, false,
                    false, health);
            ProtectLocalFailure(local.DiagnosticCode);
            throw new ConnectivityProbeException(local);
        }
        /// <summary>
        /// Guards all mutable session fields; Monitor locks are re-entrant, so Expire can call
        /// ProtectLocalFailure while already holding it.
        /// </summary>
        private readonly object policyGate = new object();
        private string[] ipv4Cidrs = new string[0];
        private string[] blockedIpv6Cidrs = new string[0];
        /// <summary>
        /// Endpoint exclusions passed to the engine with every network update, next to the fixed
        /// and learned ranges.
        /// </summary>
        private string[] direct = new string[0];
        /// <summary>
        /// Empty means no failure recorded; a successful Resume resets it to empty.
        /// </summary>
        private string lastLocalFailure = "";
        /// <summary>
        /// Any failure after the first resource exists runs Dispose, which skips null fields, so a
        /// partly built session releases what it acquired before the exception is rethrown.
        /// </summary>
        internal LayeredRoutingSession(int interfaceIndex,
            System.Net.IPAddress address, string[] applications,
            bool country, bool cloud, string[] endpointExclusions,
            string applicationJob = null)
        {
            index = interfaceIndex;
            source = address;
            try
            {
                string directory = ProcessRouting.EngineDirectory;
                ProcessRouting.VerifyPayload(directory);
                policy = RoutingPolicy.LoadSnapshot(Path.Combine(
                    directory, "Rules"));
                var snapshot = RoutingPolicy.ExportCidrSnapshot(policy, country,
                    cloud);
                // Joins the exported ranges with the observed game ranges and drops exact
                // duplicate strings, so a range present in both is sent to the engine once.
                ipv4Cidrs = snapshot.Ipv4Cidrs.Concat(RoutingPolicy
                    .ExportObservedGameCidrs(policy)).Distinct(
                        StringComparer.Ordinal).ToArray();
                blockedIpv6Cidrs = snapshot.BlockedIpv6Cidrs;
                direct = endpointExclusions ?? new string[0];
                // The probe executable is added to the captured applications so that its traffic
                // goes through the engine and proxy, which lets VerifyConnectivity see it on the
                // proxy counters.
                string probe = Path.Combine(directory,
                    "ZaldeVia.ProcessProbe.exe");
                string[] capture = ProcessRouting.ValidateEngineApplications(
                    applications.Concat(new[] { probe }), true);
                // The lease is created before RefreshPhysicalDns, which refuses to run while
                // CurrentRouteHealthy is false.
                route = new InterfaceRouteLease(index, source);
                ipv6 = new ApplicationIpv6Block(capture);
                proxy = new InterfaceSocksProxy(source, index);
                // Needs the proxy, because it installs the proxy's DNS resolver; the policy state
                // does not exist yet, so Learn rejects any answer that arrives this early.
                RefreshPhysicalDns(true);
                native = new NativeRoutingEngine(directory, proxy, capture);
                native.SetApplicationJob(applicationJob);
                // The callbacks capture this local engine rather than the field, so they keep a
                // reference after Dispose nulls the field.
                NativeRoutingEngine engine = native;
                state = new LayeredPolicyState(delegate(string[] learned,
                    ulong version)
                {
                    // Each policy update rebuilds the full network list: fixed IPv4 ranges
                    // followed by the ranges learned so far, along with the blocked IPv6 ranges
                    // and direct exclusions.
                    engine.SetNetworks(ipv4Cidrs.Concat(learned).ToArray(), blockedIpv6Cidrs,
                        direct, version);
                }, engine.Block, CurrentRouteHealthy, policy.MatchesGameDomain,
                    null);
                // Initialize, engine start and Resume run before the first probe, so the probe
                // runs against a fully active policy.
                state.Initialize();
                native.Start();
                state.Resume(DateTime.UtcNow);
                VerifyConnectivity();
                expiry = new Timer(delegate
                {
                    Expire();
                }, null, 1000, 1000);
            }
            catch
            {
                Dispose();
                throw;
            }
        }
        /// <summary>
        /// Finds which interface the system would use to reach a fixed outside address and requires
        /// it to differ from the tunnel interface, so DNS for the original network is never looped
        /// through the tunnel. With force false, a snapshot equal to the stored one leaves the
        /// current resolver in place.
        /// </summary>
        private void RefreshPhysicalDns(bool force)
        {
            int physical = (int)InterfaceRouteLease.BestInterface("9.9.9.9");
            if (physical <= 0 || physical == index || !CurrentRouteHealthy())
                throw new InvalidOperationException(
                    "原网络 DNS 不能使用当前隧道接口。");
            // Matches the interface by its IPv4 index and takes its first IPv4 unicast address as
            // the source for direct DNS sockets.
            NetworkInterface active = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus ==
                    OperationalStatus.Up &&
                    n.GetIPProperties().GetIPv4Properties() != null &&
                    n.GetIPProperties().GetIPv4Properties().Index == physical);
            if (active == null)
                throw new InvalidOperationException("未找到原网络的 DNS 出口。");
            IPAddress activeAddress = active.GetIPProperties()
                .UnicastAddresses.Where(a => a.Address.AddressFamily ==
                    System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(a => a.Address).FirstOrDefault();
            if (activeAddress == null)
                throw new InvalidOperationException("原网络没有 IPv4 地址。");
            var snapshot = new PhysicalDnsSnapshot(physical, active.Id,
                activeAddress, active.GetIPProperties().DnsAddresses);
            if (!force && snapshot.SameAs(physicalDns))
                return;
            // The direct-socket delegate captures this snapshot, so the resolver keeps using this
            // interface and address until it is replaced by a later refresh.
            proxy.DnsResolver = new DnsPolicyResolver(
                proxy.OpenTunnelSocket,
                delegate(System.Net.Sockets.SocketType type) {
                    return DirectSocket(snapshot.Source, snapshot.Index, type);
                }, snapshot.Servers, Learn, policy.MatchesGameDomain);
            // Stored only after the resolver is installed, so a failure above leaves the previous
            // snapshot and forces a retry on the next tick.
            physicalDns = snapshot;
        }
        /// <summary>
        /// Opens an IPv4 socket of the requested type, using TCP for Stream and UDP otherwise, and
        /// pins it to the given interface index and source address. Port 0 lets the system choose
        /// an ephemeral port, and the socket is disposed if either step fails.
        /// </summary>
        private static System.Net.Sockets.Socket DirectSocket(
            IPAddress address, int index, System.Net.Sockets.SocketType type)
        {
            var protocol = type == System.Net.Sockets.SocketType.Stream ?
                System.Net.Sockets.ProtocolType.Tcp :
                System.Net.Sockets.ProtocolType.Udp;
            var socket = new System.Net.Sockets.Socket(
                System.Net.Sockets.AddressFamily.InterNetwork, type, protocol);
            try
            {
                socket.SetSocketOption(
                    System.Net.Sockets.SocketOptionLevel.IP,
                    (System.Net.Sockets.SocketOptionName)31,
                    IPAddress.HostToNetworkOrder(index));
                socket.Bind(new IPEndPoint(address, 0));
                return socket;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
        private void Learn(DnsLearnedAddress answer)
        {
            // Reads the field once because the resolver can call this before the constructor
            // assigns state.
            var currentState = state;
            if (currentState == null)
                throw new IOException("DNS 策略尚未就绪。");
            currentState.Learn(answer, DateTime.UtcNow);
        }
        /// <summary>
        /// Runs on every timer tick under the lock. An unhealthy session is suspended but still
        /// ticks the policy state. A failed DNS refresh on an otherwise healthy session records
        /// "local-dns-interface" and skips the tick. Health is checked again after the tick because
        /// the tick can change it.
        /// </summary>
        private void Expire()
        {
            lock (policyGate)
            {
                if (disposed || state == null)
                    return;
                RoutingLocalHealth health = CurrentLocalHealth();
                if (health != RoutingLocalHealth.Healthy)
                {
                    ProtectLocalFailure(
                        ConnectivityProbeResult.LocalCode(health));
                    state.Tick(DateTime.UtcNow);
                    return;
                }
                try
                {
                    RefreshPhysicalDns(false);
                }
                catch
                {
                    health = CurrentLocalHealth();
                    ProtectLocalFailure(health == RoutingLocalHealth.Healthy ?
                        "local-dns-interface" :
                        ConnectivityProbeResult.LocalCode(health));
                    return;
                }
                state.Tick(DateTime.UtcNow);
                health = CurrentLocalHealth();
                if (health != RoutingLocalHealth.Healthy)
                    ProtectLocalFailure(ConnectivityProbeResult.LocalCode(
                        health));
            }
        }
        /// <summary>
        /// Suspends the policy before dropping the route lease, so traffic is blocked first; after
        /// this, health reports Route until Resume.
        /// </summary>
        internal void Suspend()
        {
            lock (policyGate)
            {
                if (disposed)
                    return;
                state.Suspend();
                if (route != null)
                {
                    route.Dispose();
                    route = null;
                }
            }
        }
        internal void Resume()
        {
            Resume(null, null);
        }
        /// <summary>
        /// The lease, DNS refresh and policy resume happen under the lock, and any failure puts the
        /// state back into suspension.
        /// </summary>
        internal ConnectivityProbeResult Resume(WaitHandle cancellation,
            Action pulse)
        {
            lock (policyGate)
            {
                if (disposed)
                    throw new ObjectDisposedException("LayeredRoutingSession");
                if (route == null)
                    route = new InterfaceRouteLease(index, source);
                try
                {
                    RefreshPhysicalDns(true);
                    state.Resume(DateTime.UtcNow);
                }
                catch
                {
                    state.Suspend();
                    throw;
                }
            }
            // The probe runs outside the lock so timer ticks and property reads are not held up
            // while the probe process runs. The probe, the local-safety check and Suspend are
            // passed as callbacks.
            ConnectivityProbeResult result = RoutingRecoveryValidation.Run(
                delegate { VerifyConnectivity(cancellation, pulse); },
                EnsureLocalSafety, Suspend);
            // Reached only if validation returns without throwing, so a failed recovery keeps its
            // recorded cause.
            lock (policyGate)
                lastLocalFailure = "";
            return result;
        }
        private static void CheckCancellation(WaitHandle cancellation)
        {
            // WaitOne(0) polls the handle without blocking.
            if (cancellation != null && cancellation.WaitOne(0))
                throw new OperationCanceledException("线路检查已取消。");
        }
        /// <summary>
        /// Returns null for a missing, locked, unreadable or unparsable file, so the caller can
        /// judge a missing result the same way as a bad one.
        /// </summary>
        private static ProbeWireResult ReadProbeResult(string path)
        {
            try
            {
                // 不用 File.Exists 预检：进程可能正在写同名结果文件。
                using (var reader = new StreamReader(path, Encoding.ASCII,
                    false))
                {
                    // One character more than the limit is read, so output longer than 160
                    // characters is detected and rejected instead of being cut to a valid-looking
                    // prefix.
                    char[] buffer = new char[161];
                    int count = reader.ReadBlock(buffer, 0, buffer.Length);
                    ProbeWireResult result;
                    return count <= 160 && ProbeWireResult.TryParse(
                        new string(buffer, 0, count), out result) ?
                        result : null;
                }
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
        /// <summary>
        /// Starts the probe process and judges success from three inputs: its result file, its exit
        /// code, and whether the proxy counted new successful probe connections and UDP packets
        /// during the run. Each call writes to its own GUID-named result file, so results from
        /// different runs cannot mix.
        /// </summary>
        private void VerifyConnectivity(WaitHandle cancellation = null,
            Action pulse = null)
        {
            string directory = ProcessRouting.EngineDirectory;
            string resultFile = Path.Combine(directory, "probe-" +
                Guid.NewGuid().ToString("N") + ".result");
            CheckCancellation(cancellation);
            EnsureLocalSafety();
            InterfaceSocksProxy currentProxy;
            lock (policyGate)
                currentProxy = proxy;
            // Baselines are taken before the process starts; only increases above them count as
            // evidence that the probe's traffic really passed through this proxy.
            long connectionsBefore = currentProxy.SuccessfulProbeConnections;
            long udpBefore = currentProxy.SuccessfulProbeUdpPackets;
            Process process = null;
            try
            {
                process = new Process();
                process.StartInfo = new ProcessStartInfo(Path.Combine(
                    directory, "ZaldeVia.ProcessProbe.exe"),
                    Core.Quote(resultFile))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = directory
                };
                bool started;
                try
                {
                    started = process.Start();
                }
                catch
                {
                    // A local fault, if there is one, is reported in preference to the generic
                    // start failure.
                    EnsureLocalSafety();
                    throw new ConnectivityProbeException(
                        ConnectivityProbeResult.Evaluate(null, null, false,
                            false, false, RoutingLocalHealth.Healthy));
                }
                if (!started)
                    throw new ConnectivityProbeException(
                        ConnectivityProbeResult.Evaluate(null, null, false,
                            false, false, RoutingLocalHealth.Healthy));
                var timer = Stopwatch.StartNew();
                // A false return from the waiter becomes a probe failure with its third argument
                // set to true, unlike the other failure results built here.
                if (!ConnectivityProbeWaiter.Wait(process.WaitForExit,
                    delegate { return cancellation != null &&
                        cancellation.WaitOne(0); }, EnsureLocalSafety, pulse,
                    () => timer.ElapsedMilliseconds))
                    throw new ConnectivityProbeException(
                        ConnectivityProbeResult.Evaluate(null, null, true,
                            false, false, RoutingLocalHealth.Healthy));
                CheckCancellation(cancellation);
                EnsureLocalSafety();
                ProbeWireResult observed = ReadProbeResult(resultFile);
                bool connectionsMatch;
                bool udpMatch;
                ConnectivityProbeResult outcome;
                // Counters, local health and VerifiedExit are read and set under one lock, so the
                // judgement uses one consistent view of the session.
                lock (policyGate)
                {
                    connectionsMatch = currentProxy
                        .SuccessfulProbeConnections > connectionsBefore;
                    udpMatch = currentProxy.SuccessfulProbeUdpPackets >
                        udpBefore;
                    outcome =
                        ConnectivityProbeResult.Evaluate(observed,
                            process.ExitCode, false, connectionsMatch, udpMatch,
                            CurrentLocalHealth());
                    if (outcome.IsSuccess)
                        VerifiedExit = observed.ExitAddress ?? "unavailable";
                }
                if (!outcome.IsSuccess)
                {
                    // Only local-critical outcomes suspend the session; other failures just throw.
                    if (outcome.IsLocalCritical)
                        ProtectLocalFailure(outcome.DiagnosticCode);
                    throw new ConnectivityProbeException(outcome);
                }
            }
            finally
            {
                // Always runs, even after cancellation or a throw: a probe still running is killed
                // and given up to 200 ms to exit. Cleanup errors are ignored so they cannot
                // replace the original exception.
                if (process != null)
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.Kill();
                            process.WaitForExit(200);
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        process.Dispose();
                    }
                    catch
                    {
                    }
                }
                try
                {
                    // A result file that was never written needs no handling here, because
                    // File.Delete does not throw for a missing file.
                    File.Delete(resultFile);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        internal void CheckConnectivity()
        {
            VerifyConnectivity();
        }
        internal void CheckConnectivity(WaitHandle cancellation, Action pulse)
        {
            VerifyConnectivity(cancellation, pulse);
        }
        /// <summary>
        /// Marks the session disposed and takes all references under the lock, so later calls and
        /// timer ticks see disposed and return. The release itself runs outside the lock.
        /// </summary>
        public void Dispose()
        {
            NativeRoutingEngine engine;
            InterfaceSocksProxy relay;
            ApplicationIpv6Block filters;
            InterfaceRouteLease lease;
            // This local shadows the field; the field itself is left set.
            LayeredPolicyState state;
            lock (policyGate)
            {
                if (disposed)
                    return;
                disposed = true;
                if (expiry != null)
                {
                    expiry.Dispose();
                    expiry = null;
                }
                engine = native;
                relay = proxy;
                filters = ipv6;
                lease = route;
                state = this.state;
                native = null;
                proxy = null;
                ipv6 = null;
                route = null;
            }
            // Releases the proxy, then the engine, the IPv6 filters and finally the route lease.
            // Each step sits in a finally block so later resources are still released if an
            // earlier Dispose throws.
            Action release = delegate
            {
                try { if (relay != null) relay.Dispose(); }
                finally
                {
                    try { if (engine != null) engine.Dispose(); }
                    finally
                    {
                        try { if (filters != null) filters.Dispose(); }
                        finally { if (lease != null) lease.Dispose(); }
                    }
                }
            };
            // When a policy state exists, the release delegate is handed to its StopAndRun rather
            // than run directly.
            if (state != null)
                state.StopAndRun(release);
            else
                release();
        }
    }

    internal sealed class SavedConfiguration
    {
        internal string Name;
        internal string Content;
    }

    /// <summary>
    /// Result of Prepare: the configurations to save and how many incoming items were skipped as
    /// already present.
    /// </summary>
    internal sealed class LineCodeImportPlan
    {
        internal int Duplicates;
        internal readonly List<SavedConfiguration> Entries =
            new List<SavedConfiguration>();
    }

    internal static class LineCodeImport
    {
        /// <summary>
        /// Written as the first line of every imported configuration, so a later import can
        /// recognise the same line code by its ID.
        /// </summary>
        private const string Marker = "# ZaldeVia-LineCode-Id: ";

        /// <summary>
        /// Returns the lowercase 32-digit ID from a first line of the form marker plus GUID, or
        /// null when the marker, the format or a non-empty GUID is missing. Uppercase hex digits
        /// come back lowercase, so IDs compare consistently.
        /// </summary>
        internal static string ReadId(string content)
        {
            if (content == null)
                return null;
            string first = content.Split('\n')[0];
            string trimmed = first.TrimEnd('\r');
            Guid value;
            if (!trimmed.StartsWith(Marker, StringComparison.Ordinal) ||
                !Guid.TryParseExact(trimmed.Substring(Marker.Length), "N",
                    out value) || value == Guid.Empty)
                return null;
            return value.ToString("N");
        }

        /// <summary>
        /// Identities are kept only as Base64 SHA-256 digests of their UTF-8 text, so the sets hold
        /// no raw key material.
        /// </summary>
        private static string Hash(string text)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(
                    Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// Requires exactly 32 decoded bytes. For private keys it applies the standard X25519
        /// clamping, so keys that differ only in bits the clamping ignores compare equal; for
        /// example, a first byte of 7 becomes 0. The decoded bytes are cleared afterwards, and any
        /// format error becomes a message saying nothing was imported.
        /// </summary>
        private static string CanonicalKey(string text, bool privateKey)
        {
            byte[] bytes = null;
            try
            {
                bytes = Convert.FromBase64String(text);
                if (bytes.Length != 32)
                    throw new FormatException();
                if (privateKey)
                {
                    bytes[0] &= 248;
                    bytes[31] &= 127;
                    bytes[31] |= 64;
                }
                return Convert.ToBase64String(bytes);
            }
            catch (FormatException)
            {
                throw new InvalidOperationException(
                    "线路身份格式无效，未导入任何新线路。");
            }
            finally
            {
                if (bytes != null)
                    Array.Clear(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Reads the interface private key, the interface addresses and every peer public key,
        /// ignoring text after '#'. Returns the hashed private key and one hash for each peer and
        /// address pair; 2 peers and 2 addresses give 4 hashes. A missing private key or an
        /// unparsable address rejects the whole import.
        /// </summary>
        private static Tuple<string, string[]> Identity(string config)
        {
            string section = "";
            string privateKey = null;
            List<string> addresses = new List<string>();
            List<string> peers = new List<string>();
            foreach (string raw in config.Split('\n'))
            {
                string line = raw.Split('#')[0].Trim();
                if (line.StartsWith("["))
                {
                    section = line.ToLowerInvariant();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0)
                    continue;
                string key = line.Substring(0, split).Trim();
                string value = line.Substring(split + 1).Trim();
                if (section == "[interface]" &&
                    key.Equals("PrivateKey",
                        StringComparison.OrdinalIgnoreCase))
                    privateKey = CanonicalKey(value, true);
                if (section == "[interface]" &&
                    key.Equals("Address", StringComparison.OrdinalIgnoreCase))
                    foreach (string item in value.Split(','))
                    {
                        string literal = item.Trim().Split('/')[0];
                        IPAddress address;
                        if (!IPAddress.TryParse(literal, out address))
                            throw new InvalidOperationException(
                                "线路地址格式无效，未导入任何新线路。");
                        addresses.Add(address.ToString());
                    }
                if (section == "[peer]" && key.Equals("PublicKey",
                    StringComparison.OrdinalIgnoreCase))
                    peers.Add(CanonicalKey(value, false));
            }
            if (privateKey == null)
                throw new InvalidOperationException(
                    "线路身份缺失，未导入任何新线路。");
            return Tuple.Create(Hash(privateKey), peers.SelectMany(
                peer => addresses.Select(address => Hash(peer + "|" + address)))
                .ToArray());
        }

        /// <summary>
        /// Checks every item first and throws on the first invalid one, so the caller gets either a
        /// complete plan or nothing to save. Items already known by ID or private key, whether
        /// saved or earlier in the same batch, are counted as duplicates and skipped.
        /// </summary>
        internal static LineCodeImportPlan Prepare(
            IEnumerable<LineCodeItem> items,
            IEnumerable<SavedConfiguration> existing)
        {
            if (items == null || existing == null)
                throw new ArgumentNullException("lines");
            LineCodeImportPlan plan = new LineCodeImportPlan();
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> identities = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> addresses = new HashSet<string>(StringComparer.Ordinal);
            // Existing names are reserved even when their content is empty; only non-empty content
            // adds identities, address pairs and IDs.
            foreach (var item in existing)
            {
                names.Add(item.Name);
                if (string.IsNullOrEmpty(item.Content))
                    continue;
                var identity = Identity(item.Content);
                identities.Add(identity.Item1);
                foreach (string peerAddress in identity.Item2)
                    addresses.Add(peerAddress);
                string id = ReadId(item.Content);
                if (id != null)
                    ids.Add(id);
            }
            int count = 0;
            foreach (var item in items)
            {
                // A null item is rejected with the same message as an oversized batch.
                if (++count > LineCodes.MaximumBatchItems || item == null)
                    throw new InvalidOperationException(
                        "一次最多导入 1000 条有效线路。");
                EmbeddedWireGuard.ValidateName(item.Name);
                Core.ValidateConfig(item.Configuration);
                Guid id;
                if (!Guid.TryParseExact(item.Id, "N", out id) ||
                    id == Guid.Empty)
                    throw new InvalidOperationException("线路编号无效，未导入任何新线路。");
                Tuple<string, string[]> identity = Identity(item.Configuration);
                if (ids.Contains(item.Id) || identities.Contains(identity.Item1))
                {
                    plan.Duplicates++;
                    continue;
                }
                // 客户端链路以对端 UDP 四元组区分：同一服务器地址只能导入一次。
                if (identity.Item2.Any(addresses.Contains))
                    throw new InvalidOperationException(
                        "存在同一服务器地址重复的客户端配置，请联系提供方更换独立配置。" +
                        "本次未导入任何新线路。");
                string selected = item.Name;
                int suffix = 2;
                // Compares names without regard to case and cuts the base name so the suffixed
                // name stays within 32 characters: a 32-character name that is taken becomes its
                // first 30 characters plus "-2", and then "-3" if that is taken too.
                while (names.Contains(selected))
                {
                    string ending = "-" + suffix++;
                    selected = item.Name.Substring(0, Math.Min(item.Name.Length,
                        32 - ending.Length)) + ending;
                }
                // The content is checked again after the marker line is added, to ensure the
                // stored form is still a valid configuration and within the size limit.
                string content = Marker + item.Id + "\n" + item.Configuration;
                if (Encoding.UTF8.GetByteCount(content) > 65536)
                    throw new InvalidOperationException(
                        "线路配置过大，无法安全保存。本次未导入任何新线路。");
                Core.ValidateConfig(content);
                // Accepted items are added to every set, so later items in the same batch are
                // checked against them too.
                names.Add(selected);
                ids.Add(item.Id);
                identities.Add(identity.Item1);
                foreach (string peerAddress in identity.Item2)
                    addresses.Add(peerAddress);
                plan.Entries.Add(new SavedConfiguration {
                    Name = selected, Content = content
                });
            }
            if (count == 0)
                throw new InvalidOperationException("请先粘贴线路码或选择专用线路文件。");
            return plan;
        }

        /// <summary>
        /// Moves each staged source to its destination in order. If a move fails, destinations
        /// already moved that still exist are removed, and the original exception is rethrown. If
        /// any removal also fails, an IOException wrapping the last removal failure is thrown
        /// instead. The destination of the move that failed is not in the list and is not removed.
        /// </summary>
        internal static void Publish(IList<Tuple<string, string>> staged,
            Action<string, string> move, Action<string> remove,
            Func<string, bool> exists)
        {
            List<string> done = new List<string>();
            try
            {
                foreach (var item in staged)
                {
                    move(item.Item1, item.Item2);
                    done.Add(item.Item2);
                }
            }
            catch
            {
                Exception cleanupFailure = null;
                foreach (string path in done)
                {
                    try
                    {
                        if (exists(path))
                            remove(path);
                    }
                    catch (Exception exception)
                    {
                        cleanupFailure = exception;
                    }
                }
                if (cleanupFailure != null)
                    throw new IOException(
                        "导入未完成，部分新线路未能撤销，请刷新后检查。",
                        cleanupFailure);
                throw;
            }
        }
    }
}
