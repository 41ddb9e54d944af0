using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

// ---- file: Backend/InterfaceRouteLease.cs ----


namespace ZaldeVia
{
    // Low-priority default route on the chosen adapter, kept only while the per-process session is active.
    internal sealed class InterfaceRouteLease : IDisposable
    {
        private Row row;
        private bool installed;
        private readonly int interfaceIndex;
        private readonly System.Net.IPAddress sourceAddress;
        private readonly string adapterId;
        [StructLayout(LayoutKind.Sequential)]
        // Must exactly match iphlpapi MIB_IPFORWARD_ROW2 on Windows 10/11.
        internal struct Row
        {
            public ulong Luid;
            public uint Index;
            public Prefix Destination;
            public Sockaddr NextHop;
            public byte SitePrefix;
            public uint Valid;
            public uint Preferred;
            public uint Metric;
            public uint Protocol;
            public byte Loopback;
            public byte Autoconfigure;
            public byte Publish;
            public byte Immortal;
            public uint Age;
            public uint Origin;
        }
        [StructLayout(LayoutKind.Explicit, Size = 28)]
        internal struct Sockaddr
        {
            [FieldOffset(0)] public ushort Family;
            [FieldOffset(4)] public uint Address;
        }
        internal struct Prefix { public Sockaddr Address; public byte Length; }
        [DllImport("iphlpapi.dll")] static extern void InitializeIpForwardEntry(out Row row);
        [DllImport("iphlpapi.dll")] static extern uint CreateIpForwardEntry2(ref Row row);
        [DllImport("iphlpapi.dll")] static extern uint DeleteIpForwardEntry2(ref Row row);
        [DllImport("iphlpapi.dll")]
        static extern uint GetBestInterfaceEx(ref Sockaddr destination, out uint index);

        [DllImport("iphlpapi.dll")]
        static extern uint GetBestRoute2(IntPtr interfaceLuid, uint interfaceIndex,
            ref Sockaddr source, ref Sockaddr destination, uint sortOptions,
            out Row bestRoute, out Sockaddr bestSource);
        [DllImport("iphlpapi.dll")] static extern uint GetIpForwardTable2(ushort family, out IntPtr table);
        [DllImport("iphlpapi.dll")] static extern void FreeMibTable(IntPtr table);
        /// <summary>
        /// BitConverter copies the address bytes in network order into the field, which is how the
        /// native socket address expects them. Family 2 is IPv4. Any nonzero status throws.
        /// </summary>
        internal static uint Best(string ip) { Sockaddr d = new Sockaddr { Family = 2, Address = BitConverter.ToUInt32(System.Net.IPAddress.Parse(ip).GetAddressBytes(), 0) }; uint i; uint r = GetBestInterfaceEx(ref d, out i); if (r != 0) throw new Win32Exception((int)r); return i; }
        internal InterfaceRouteLease(int interfaceIndex, System.Net.IPAddress address)
        {
            if (interfaceIndex < 1 || address == null || address.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException("invalid tunnel interface");
            var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(
                n => n.OperationalStatus == OperationalStatus.Up &&
                     n.GetIPProperties().GetIPv4Properties() != null &&
                     n.GetIPProperties().GetIPv4Properties().Index == interfaceIndex &&
                     n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(address)));
            if (adapter == null) throw new InvalidOperationException("未找到该线路的 IPv4 隧道接口。");
            this.interfaceIndex = interfaceIndex;
            this.sourceAddress = address;
            this.adapterId = adapter.Id;
            string[] probeDestinations = { "9.9.9.9", "203.0.113.251" };
            var baseline = probeDestinations.Select(Best).ToArray();
            // If the tunnel already carries the general default traffic, process mode cannot be
            // told apart from global mode, so it refuses.
            if (baseline.Any(i => (int)i == interfaceIndex))
                throw new InvalidOperationException("当前默认网络已经经过该隧道，请断开全局模式后再启用进程分流。");
            IntPtr table; uint status = GetIpForwardTable2(2, out table);
            if (status != 0) throw new Win32Exception((int)status);
            try
            {
                int count = Marshal.ReadInt32(table);
                int size = Marshal.SizeOf(typeof(Row));
                for (int i = 0; i < count; i++)
                {
                    // Rows start at offset 8 because the table's 32-bit count is padded to the
                    // 8-byte alignment that the row's 64-bit Luid field needs.
                    Row existing = (Row)Marshal.PtrToStructure(IntPtr.Add(table, 8 + i * size), typeof(Row));
                    // A prefix length of 0 is a default route. If one already exists on the
                    // tunnel, the lease refuses rather than adding a second one it would not own.
                    if ((int)existing.Index == interfaceIndex && existing.Destination.Length == 0)
                        throw new InvalidOperationException("隧道已有默认路由，请重新连接后再启用进程模式。");
                }
            }
            finally { FreeMibTable(table); }
            InitializeIpForwardEntry(out row);
            row.Index = (uint)interfaceIndex;
            row.Destination = new Prefix { Address = new Sockaddr { Family = 2 }, Length = 0 };
            row.NextHop = new Sockaddr { Family = 2 };
            // The metric is high so the existing default routes keep priority. Only traffic bound
            // to the tunnel address should pick this route.
            row.Metric = 60000;
            row.Protocol = 3;
            // The route never expires on its own; only Dispose removes it.
            row.Immortal = 1;
            row.Valid = uint.MaxValue;
            row.Preferred = uint.MaxValue;
            status = CreateIpForwardEntry2(ref row);
            if (status != 0) throw new Win32Exception((int)status);
            installed = true;
            try
            {
                // The route is already installed at this point, so if its high metric still wins
                // the general probes, the catch below deletes it.
                for (int i = 0; i < probeDestinations.Length; i++)
                    if (Best(probeDestinations[i]) != baseline[i])
                        throw new InvalidOperationException("进程路由改变了原网络出口，已自动撤销。");
                var source = new Sockaddr { Family = 2, Address = BitConverter.ToUInt32(address.GetAddressBytes(), 0) };
                var remote = new Sockaddr { Family = 2, Address = BitConverter.ToUInt32(System.Net.IPAddress.Parse("9.9.9.9").GetAddressBytes(), 0) };
                Row best; Sockaddr bestSource;
                // Asking for the best route from the tunnel address on the tunnel interface proves
                // that bound traffic will use the new route and keep that source address.
                status = GetBestRoute2(IntPtr.Zero, (uint)interfaceIndex, ref source, ref remote, 0, out best, out bestSource);
                if (status != 0 || (int)best.Index != interfaceIndex || bestSource.Address != source.Address)
                    throw new InvalidOperationException("无法确认指定程序的流量会使用隧道接口，已撤销路由。");
            }
            catch { Dispose(); throw; }
        }
        internal static bool DirectSelectionHealthy(uint wgIndex,
            IEnumerable<uint> directInterfaces, bool adapterUsable)
        {
            // An interface index of 0 or the tunnel index means the original network lost its
            // route. An empty sequence leaves the result to adapterUsable alone.
            return adapterUsable && directInterfaces.All(i => i != 0 && i != wgIndex);
        }

        internal bool IsDirectRouteHealthy
        {
            get
            {
                try
                {
                    var adapters = NetworkInterface.GetAllNetworkInterfaces();
                    bool usable = adapters.Any(n =>
                        n.Id == adapterId &&
                        n.OperationalStatus == OperationalStatus.Up &&
                        n.GetIPProperties().GetIPv4Properties() != null &&
                        n.GetIPProperties().GetIPv4Properties().Index == interfaceIndex &&
                        n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(sourceAddress)));
                    return installed && DirectSelectionHealthy((uint)interfaceIndex,
                        new[] { Best("9.9.9.9"), Best("203.0.113.251") }, usable);
                }
                catch { return false; }
            }
        }
        public void Dispose()
        {
            if (!installed) return;
            uint result = DeleteIpForwardEntry2(ref row);
            // 1168 is the Win32 not-found code. A route that is already gone counts as cleaned up.
            // Other failures leave installed true and throw.
            if (result != 0 && result != 1168)
                throw new Win32Exception((int)result, "未能清理进程模式路由，请断开隧道。");
            installed = false;
        }
    }
}

// ---- file: Backend/ProcessRoutingSession.cs ----


namespace ZaldeVia
{
    // User-mode adapter: WireGuard owns the protected tunnel; ProxiFyre forwards only selected programs.
    // When its SOCKS server is loopback, its excluded transport cannot reenter WireGuard or leak directly.
    internal sealed class ProcessRoutingSession : IDisposable
    {
        private readonly object state = new object();
        private InterfaceSocksProxy proxy;
        private InterfaceRouteLease route;
        private ApplicationIpv6Block ipv6;
        private Process engine;
        private EngineProcessJob job;
        private string configPath;
        /// <summary>
        /// This field is read and written by the Exited handler and the timer without always
        /// holding the lock.
        /// </summary>
        private volatile bool ready;
        private System.Threading.Timer routeGuard;
        public event Action<string> Faulted;
        public bool IsRunning { get { lock (state) return ready && engine != null && !engine.HasExited; } }
        public string VerifiedExit { get; private set; }
        public static ProcessRoutingSession Start(int interfaceIndex,
            System.Net.IPAddress sourceAddress, IEnumerable<string> applications)
        {
            return Start(interfaceIndex, sourceAddress, applications, ProcessRouting.EngineDirectory);
        }

        internal static ProcessRoutingSession Start(int interfaceIndex,
            System.Net.IPAddress sourceAddress, IEnumerable<string> applications,
            string engineDirectory)
        {
string probe = Path.Combine(engineDirectory, "ZaldeVia.ProcessProbe.exe");
// The probe program is redirected along with the chosen programs, so the connectivity check
// exercises the same path.
var apps = ProcessRouting.ValidateEngineApplications(applications.Concat(new[] { probe }), true);
ProcessRouting.VerifyPayload(engineDirectory);
// Runtime uses the immutable installed copy and admits only loopback destinations.
ProcessFirewall.Ensure(Path.Combine(engineDirectory, "ProxiFyre.exe"));
if (!ProcessRouting.DriverInstalled) throw new InvalidOperationException("尚未安装进程分流驱动。请先运行发布包中的进程组件安装程序。");
if (ProcessRouting.EngineActive()) throw new InvalidOperationException("已有进程分流引擎正在运行，请先退出它，避免重复接管网络。");
var session = new ProcessRoutingSession();
try
{
    session.route = new InterfaceRouteLease(interfaceIndex, sourceAddress);
    session.ipv6 = new ApplicationIpv6Block(apps);
    session.proxy = new InterfaceSocksProxy(sourceAddress, interfaceIndex);
    session.configPath = Path.Combine(engineDirectory, "app-config.json");
    // The config is written and flushed to a temporary file first, then swapped in, so the engine
    // never reads a partial config.
    string temporaryConfig = session.configPath + ".tmp";
    var protection = new FileSecurity();
    // Inherited rules are dropped, so only SYSTEM and Administrators can read the file that holds
    // the proxy credentials.
    protection.SetAccessRuleProtection(true, false);
    protection.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
    foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        protection.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, AccessControlType.Allow));
    var content = new UTF8Encoding(false).GetBytes(ProcessRouting.Configuration(apps, session.proxy.Port,
        session.proxy.Username, session.proxy.Password));
    using (var output = new FileStream(temporaryConfig, FileMode.Create, FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, protection))
    { output.Write(content, 0, content.Length); output.Flush(true); }
    if (File.Exists(session.configPath)) File.Replace(temporaryConfig, session.configPath, null);
    else File.Move(temporaryConfig, session.configPath);
    session.engine = new Process { StartInfo = new ProcessStartInfo(Path.Combine(engineDirectory, "ProxiFyre.exe"), "run")
    { WorkingDirectory = engineDirectory, UseShellExecute = false, CreateNoWindow = true,
      RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true } };
    // Use the official log as the readiness signal. Unlike a PID-only wait, this fails if Windows denies the driver.
    session.engine.OutputDataReceived += delegate(object o, DataReceivedEventArgs e) {};
    session.engine.ErrorDataReceived += delegate(object o, DataReceivedEventArgs e) {};
    session.engine.EnableRaisingEvents = true;
    session.engine.Exited += delegate(object o, EventArgs e)
    {
        // This fires only after readiness. An exit during startup is caught by the wait loop
        // instead.
        if (session.ready) { session.ready = false; var f = session.Faulted; if (f != null) f("进程分流组件已停止。请退出所选游戏后重连；原网络仍可用。"); }
    };
    // The log is opened before the engine starts, so text from earlier runs is skipped.
    var readinessLog = new ProcessEngineStartupLog(Path.Combine(engineDirectory, "logs", "logfile.txt"));
    var startupText = new StringBuilder();
    session.job = new EngineProcessJob();
    session.engine.Start(); session.job.Assign(session.engine);
    session.engine.BeginOutputReadLine(); session.engine.BeginErrorReadLine();
    // The loop waits about 10 seconds: 100 checks with 100 ms between them.
    for (int i = 0; i < 100 && !session.ready; i++)
    {
        if (session.engine.HasExited) throw new InvalidOperationException("进程分流组件启动失败（代码 " + session.engine.ExitCode + "），请检查驱动和运行库。");
        startupText.Append(readinessLog.ReadNewText()); string failure;
session.ready = ProcessEngineStartupLog.IsReady(startupText.ToString(), apps, session.proxy.Port, out failure);
        if (failure != null) throw new InvalidOperationException(failure);
        // Bound retained startup output even if an unrelated privileged writer is still appending to its log.
        if (startupText.Length > 512 * 1024) throw new InvalidOperationException("分流组件启动日志异常，已撤销此次启动。");
        if (!session.ready) Thread.Sleep(100);
    }
    if (!session.ready || session.engine.HasExited) throw new InvalidOperationException("未能确认进程分流组件已加载规则，已撤销此次启动。");
    // The guard starts only once the engine is confirmed, and it then checks the route every 500
    // ms.
    session.routeGuard = new System.Threading.Timer(delegate(object o) { session.CheckDirectRoute(); }, null, 500, 500);
    // After the engine is confirmed, run the probe program and require both TCP and UDP to pass through the proxy.
    session.VerifyConnectivity(probe, engineDirectory);
    if (!session.IsRunning) throw new InvalidOperationException("网络检查期间分流组件或线路已停止，已撤销此次连接。");
    return session;
}
catch { session.Dispose(); throw; }
        }
        private void VerifyConnectivity(string probe, string directory)
{
    string result = Path.Combine(directory, "probe-" + Guid.NewGuid().ToString("N") + ".result");
    // Counters are captured first, so only connections made during this probe count as evidence.
    long before = proxy.SuccessfulProbeConnections;
    long beforeUdp = proxy.SuccessfulProbeUdpPackets;
    try
    {
        using (var process = new Process())
        {
            process.StartInfo = new ProcessStartInfo(probe, Core.Quote(result))
            { WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true };
            process.Start();
            if (!process.WaitForExit(30000)) { try { process.Kill(); } catch {} throw new InvalidOperationException("指定程序的网络检查超时。已停止此次连接，请重试或查看诊断。"); }
            string evidence = File.Exists(result) ? File.ReadAllText(result) : "";
            if (process.ExitCode != 0 || !evidence.StartsWith("OK ", StringComparison.Ordinal) ||
                !evidence.EndsWith(" TCP UDP", StringComparison.Ordinal) ||
                proxy.SuccessfulProbeConnections <= before || proxy.SuccessfulProbeUdpPackets <= beforeUdp)
                throw new InvalidOperationException("隧道握手后，指定程序的实际网络检查未通过。已停止此次连接，请查看运行记录。");
            // The evidence format is "OK <exit> ... TCP UDP", and the second token is taken as the
            // exit.
            VerifiedExit = evidence.Split(' ')[1];
            if (VerifiedExit == "unavailable") VerifiedExit = "备用检查点通过，暂未取得地址";
        }
    }
    finally { if (File.Exists(result)) { try { File.Delete(result); } catch (IOException) {} } }
}
private void CheckDirectRoute()
{
    string failure = null;
    Action<string> handler;
    lock (state)
    {
        // route is set to null after removal, so a later Dispose does not try to delete it again.
        if (!ready || route == null || route.IsDirectRouteHealthy) return;
        ready = false; failure = "原网络默认路由或隧道接口已变化，进程模式已停止。请恢复原网络后重新连接。";
        try { route.Dispose(); route = null; }
        catch (Exception err) { failure += " 路由清理失败：" + err.Message; }
    }
    // The handler runs outside the lock, so a handler that disposes the session does not have to
    // wait on this timer callback.
    handler = Faulted;
    // Handler exceptions are swallowed because an unhandled exception on a timer thread would end
    // the process.
    try { if (handler != null) handler(failure); } catch { }
}
public void Dispose()
        {
            lock (state)
            {
                ready = false;
                // Cleanup order: the guard is stopped first, then the engine, and only then its
                // proxy, the IPv6 block and the route.
                if (routeGuard != null) { routeGuard.Dispose(); routeGuard = null; }
                if (engine != null)
                {
                    // A line on standard input asks the engine to stop. After 2.5 seconds it is
                    // killed.
                    try { if (!engine.HasExited) { engine.StandardInput.WriteLine(); if (!engine.WaitForExit(2500)) engine.Kill(); } }
                    catch { }
                    engine.Dispose(); engine = null;
                }
                if (job != null) { job.Dispose(); job = null; }
                if (proxy != null) { proxy.Dispose(); proxy = null; }
                if (ipv6 != null) { ipv6.Dispose(); ipv6 = null; }
                if (route != null) { route.Dispose(); route = null; }
                if (configPath != null && File.Exists(configPath))
                {
                    try { File.Delete(configPath); } catch (IOException) { }
                    configPath = null;
                }
            }
        }
    }
}

// ---- file: Backend/ProcessEngineStartupLog.cs ----

namespace ZaldeVia
{
    // Parse only logfile text written after this launch; never clear the user's existing diagnostics.
    internal sealed class ProcessEngineStartupLog
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct FileInfoNative
        {
            public UInt32 Attributes, CreatedLow, CreatedHigh, AccessLow, AccessHigh,
                WriteLow, WriteHigh, Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle,
            out FileInfoNative info);
        private static string Identity(FileStream f)
        {
            FileInfoNative info;
            if (!GetFileInformationByHandle(f.SafeFileHandle, out info))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            // The volume serial plus the file index identify the file itself, so a new file
            // created at the same path is detected.
            return info.Volume + ":" + info.IndexHigh + ":" + info.IndexLow;
        }
        private readonly string path;
        private readonly Decoder decoder = new UTF8Encoding(false, false).GetDecoder();
        private string identity;
        private long offset;

        public ProcessEngineStartupLog(string logPath)
        {
            path = logPath;
            // Starting at the current length means only text written after this launch is parsed.
            if (File.Exists(path))
                using (var existing = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                { identity = Identity(existing); offset = existing.Length; }
        }

        public string ReadNewText()
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    string currentIdentity = Identity(stream);
                    // A different volume and file index, or a shorter file, means the log was
                    // replaced or truncated. Reading then restarts at zero with a fresh decoder.
                    if (currentIdentity != identity || stream.Length < offset)
                    { identity = currentIdentity; offset = 0; decoder.Reset(); }
                    long remaining = stream.Length - offset;
                    // Each read is capped at 256 KiB. The caller also caps accumulated text at 512
                    // KiB.
                    if (remaining > 256 * 1024) throw new InvalidOperationException("分流组件启动日志异常，已撤销此次启动。");
                    if (remaining <= 0) return "";
                    stream.Position = offset;
                    var data = new byte[(int)remaining];
                    int total = 0, got;
                    while (total < data.Length && (got = stream.Read(data, total, data.Length - total)) > 0)
                        total += got;
                    offset += total;
                    var chars = new char[Encoding.UTF8.GetMaxCharCount(total)];
                    // Passing false keeps an incomplete multi-byte UTF-8 sequence inside the
                    // decoder so the next read can finish it. Invalid bytes are replaced rather
                    // than thrown.
                    int count = decoder.GetChars(data, 0, total, chars, 0, false);
                    return new string(chars, 0, count);
                }
            }
            catch (FileNotFoundException) { return ""; }
            catch (DirectoryNotFoundException) { return ""; }
            catch (IOException) { return ""; }
        }

        internal static bool IsReady(string text, string[] apps, int port, out string failure)
        {
            failure = null;
            string[] failures = { "Failed to create SOCKS5 proxy", "Failed to exclude ",
                "Failed to initialize the ProxiFyre proxy engine",
                "Failed to start the ProxiFyre proxy engine", "Failed to read or parse configuration",
                "Configuration file not found:", "configuration validation failed" };
            // Any failure fragment fails startup, even if the success lines also appear.
            if (failures.Any(fragment => text.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0))
            { failure = "分流组件未能完整加载驱动或程序规则，已撤销此次启动。"; return false; }
            foreach (string app in apps)
            {
                // Every application, including the probe, needs its exact association line for
                // this port. Otherwise the engine is still starting.
                string expected = "Successfully associated " + app + " to 127.0.0.1:" + port +
                    " SOCKS5 proxy with protocols TCP, UDP and address families IPv4!";
                if (text.IndexOf(expected, StringComparison.OrdinalIgnoreCase) < 0) return false;
            }
            // Both the service line and the router line must be present.
            return text.IndexOf("ProxiFyre Service is running...", StringComparison.OrdinalIgnoreCase) >= 0 &&
                text.IndexOf("SOCKS5 Local Router instance started successfully.", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
