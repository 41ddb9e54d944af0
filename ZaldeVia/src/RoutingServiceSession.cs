using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZaldeVia
{
    /// <summary>
    /// The window's handle on the elevated routing service "ZaldeViaRouting". The service owns the
    /// tunnel and the capture, so it outlives the window; this side only writes the request,
    /// starts or stops the service and reads the status the service publishes.
    /// </summary>
    internal sealed class RoutingServiceSession : IDisposable
    {
        internal const string ServiceName = "ZaldeViaRouting";
        // The heartbeat renews about once a second; a status older than this means the service
        // stopped publishing and must not gate a game launch.
        private static readonly long FreshTicks = TimeSpan.FromSeconds(5).Ticks;
        // The service runs one connectivity probe (up to 30 s) before it reports ready, after the
        // tunnel has come up.
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(60);
        private static readonly Regex JobName = new Regex(@"\AGlobal\\ZaldeVia\.Game\.[0-9a-f]{32}\z");
        private static readonly Regex SessionId = new Regex(@"\A[0-9a-f]{32}\z");

        private readonly string id;
        private bool disposed;

        internal RoutingServiceSession(string id)
        {
            this.id = id;
        }

        internal static string ServiceImage
        {
            get { return Path.Combine(ProcessRouting.EngineDirectory, "ZaldeVia.RoutingService.exe"); }
        }

        internal static void ValidateApplicationJob(string name)
        {
            if (name == null || !JobName.IsMatch(name))
                throw new InvalidOperationException("游戏进程组名称无效，已拒绝启动分流。");
        }

        internal static bool LaunchReady(RoutingSessionStatus status, DateTime utcNow)
        {
            if (status == null || status.Phase != "ready" || status.ApplicationJob == null ||
                !JobName.IsMatch(status.ApplicationJob))
                return false;
            long age = utcNow.Ticks - status.UpdatedUtc;
            // A status dated in the future is refused as well: clock skew must not open the gate.
            return age >= 0 && age < FreshTicks;
        }

        internal static bool ValidSessionId(string value)
        {
            return value != null && SessionId.IsMatch(value);
        }

        /// <summary>
        /// The status of this session, re-read on every access. Null when the file is missing,
        /// unreadable or already belongs to another session.
        /// </summary>
        internal RoutingSessionStatus Status
        {
            get
            {
                RoutingSessionStatus status = ReadStatus();
                return status != null && status.Id == id ? status : null;
            }
        }

        internal bool IsRunning
        {
            get
            {
                using (ServiceController service = Core.FindService(ServiceName))
                {
                    if (service == null) return false;
                    service.Refresh();
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
        }

        internal static RoutingServiceSession Start(string profile, IEnumerable<string> applications,
            bool korea, bool seoulCloud, string applicationJob)
        {
            if (string.IsNullOrWhiteSpace(profile)) throw new InvalidOperationException("请先选择游戏分流使用的线路。");
            if (applications == null) throw new InvalidOperationException("请先添加要使用隧道的程序。");
            if (applicationJob != null) ValidateApplicationJob(applicationJob);
            using (ServiceController existing = Core.FindService(ServiceName))
            {
                if (existing != null)
                {
                    existing.Refresh();
                    // A running service already carries a session; replacing its request under it
                    // would change routing the user did not ask to change.
                    if (existing.Status != ServiceControllerStatus.Stopped)
                        throw new InvalidOperationException("游戏分流服务仍在运行，请先停止当前游戏分流。");
                }
            }
            var request = new RoutingSessionRequest
            {
                Id = Guid.NewGuid().ToString("N"),
                Profile = profile,
                Korea = korea,
                SeoulCloud = seoulCloud,
                ApplicationJob = applicationJob
            };
            request.Applications.AddRange(applications);
            RoutingServiceFiles.Write(RoutingServiceFiles.RequestPath, request);
            EnsureService();
            var session = new RoutingServiceSession(request.Id);
            try
            {
                using (var service = new ServiceController(ServiceName))
                {
                    service.Start();
                    var clock = Stopwatch.StartNew();
                    while (true)
                    {
                        RoutingSessionStatus status = session.Status;
                        if (status != null && status.Phase == "failed")
                            throw new InvalidOperationException(string.IsNullOrEmpty(status.Message) ?
                                "游戏分流服务启动失败。" : status.Message);
                        if (status != null && status.Phase == "ready") return session;
                        service.Refresh();
                        // The service stops itself after publishing a failure; a stop without one
                        // means it never got as far as reading the request.
                        if (service.Status == ServiceControllerStatus.Stopped)
                        {
                            status = session.Status;
                            if (status != null && status.Phase == "failed" && !string.IsNullOrEmpty(status.Message))
                                throw new InvalidOperationException(status.Message);
                            throw new InvalidOperationException("游戏分流服务已退出，未能完成初始化。");
                        }
                        if (clock.Elapsed > StartTimeout)
                            throw new InvalidOperationException("游戏分流服务初始化超时。");
                        Thread.Sleep(250);
                    }
                }
            }
            catch
            {
                // A half-started service would keep the tunnel and capture without a window that
                // knows about them.
                try { session.Dispose(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Finds the session of a service that is still running, e.g. after the window restarted.
        /// </summary>
        internal static RoutingServiceSession Attach()
        {
            using (ServiceController service = Core.FindService(ServiceName))
            {
                if (service == null) return null;
                service.Refresh();
                if (service.Status != ServiceControllerStatus.Running) return null;
            }
            RoutingSessionStatus status = ReadStatus();
            if (status != null && ValidSessionId(status.Id)) return new RoutingServiceSession(status.Id);
            // Before the first status the request names the session the service is running.
            try
            {
                var request = RoutingServiceFiles.Read<RoutingSessionRequest>(RoutingServiceFiles.RequestPath);
                return ValidSessionId(request.Id) ? new RoutingServiceSession(request.Id) : null;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        public void Dispose()
        {
            if (disposed) return;
            using (ServiceController service = Core.FindService(ServiceName))
            {
                if (service != null)
                {
                    service.Refresh();
                    if (service.Status == ServiceControllerStatus.StartPending)
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    service.Refresh();
                    if (service.Status != ServiceControllerStatus.Stopped &&
                        service.Status != ServiceControllerStatus.StopPending)
                        service.Stop();
                    try
                    {
                        // The service stops the tunnel in OnStop; returning earlier would let the
                        // caller see the adapter still up.
                        service.WaitForStatus(ServiceControllerStatus.Stopped, StopTimeout);
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        throw new InvalidOperationException("游戏分流服务未能及时停止，请稍后重试。");
                    }
                }
            }
            disposed = true;
        }

        private static RoutingSessionStatus ReadStatus()
        {
            try
            {
                return RoutingServiceFiles.Read<RoutingSessionStatus>(RoutingServiceFiles.StatusPath);
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            // XmlSerializer reports a half-written or foreign document this way.
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Registers the service on first use (manual start, LocalSystem) and points an existing
        /// registration at the installed image, as the tunnel services are handled with sc.exe.
        /// </summary>
        private static void EnsureService()
        {
            string image = ServiceImage;
            if (!File.Exists(image)) throw new InvalidOperationException("缺少游戏分流服务组件，请重新安装进程组件。");
            string sc = Path.Combine(Environment.SystemDirectory, "sc.exe");
            // The inner quotes keep the space in "Program Files" from splitting the image path.
            string binPath = Core.Quote("\"" + image + "\"");
            bool exists;
            using (ServiceController service = Core.FindService(ServiceName)) exists = service != null;
            CommandResult result = exists ?
                Core.Run(sc, "config " + ServiceName + " binPath= " + binPath + " start= demand", 10000) :
                Core.Run(sc, "create " + ServiceName + " binPath= " + binPath +
                    " start= demand obj= LocalSystem type= own DisplayName= " + Core.Quote("ZaldeVia Routing"), 10000);
            if (result.Code != 0)
                throw new InvalidOperationException("无法注册游戏分流服务（代码 " + result.Code + "）。请检查 Windows 服务管理权限。");
        }
    }
}
