using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace ZaldeVia
{
    // User-mode adapter: WireGuard owns the protected tunnel; ProxiFyre forwards only selected programs.
    // When its SOCKS server is loopback, its excluded transport cannot reenter WireGuard or leak directly.
    internal sealed class ProcessRoutingSession : IDisposable
    {
        private readonly object gate = new object();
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
        public bool IsRunning { get { lock (gate) return ready && engine != null && !engine.HasExited; } }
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
    string resultFile = Path.Combine(directory, "probe-" + Guid.NewGuid().ToString("N") + ".result");
    // Counters are captured first, so only connections made during this probe count as evidence.
    long before = proxy.SuccessfulProbeConnections;
    long beforeUdp = proxy.SuccessfulProbeUdpPackets;
    try
    {
        using (var process = new Process())
        {
            process.StartInfo = new ProcessStartInfo(probe, Core.Quote(resultFile))
            { WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true };
            process.Start();
            if (!process.WaitForExit(30000)) { try { process.Kill(); } catch {} throw new InvalidOperationException("指定程序的网络检查超时。已停止此次连接，请重试或查看诊断。"); }
            string evidence = File.Exists(resultFile) ? File.ReadAllText(resultFile) : "";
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
    finally { if (File.Exists(resultFile)) { try { File.Delete(resultFile); } catch (IOException) {} } }
}
private void CheckDirectRoute()
{
    string failure = null;
    Action<string> handler;
    lock (gate)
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
            lock (gate)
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
