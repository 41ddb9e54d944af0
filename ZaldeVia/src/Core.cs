/*
 * Finds tunnel profiles, reports their state and traffic, starts and stops them, and checks
 * configuration text before import. ReadSnapshot merges three sources into one sorted list: config
 * files in ConfigDir, Windows services whose names carry ServicePrefix, and profiles from
 * EmbeddedWireGuard. It then fills per-tunnel statistics, either by parsing wg.exe output with
 * ParseDump or through EmbeddedWireGuard.ReadStats. Start and Stop hand profiles that
 * EmbeddedWireGuard manages to it. Other profiles go through the service controller and through
 * wireguard.exe and sc.exe, called with Run and Quote. Start reads a fresh snapshot first and
 * refuses while a different profile is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;

namespace ZaldeVia
{
    /// <summary>
    /// One tunnel entry. ReadSnapshot leaves Path null for a profile known only from its service,
    /// and it sets Running from the service state, counting pending states as running.
    /// </summary>
    sealed class Profile
    {
        public string Name; public string Path; public bool Running; public bool Encrypted;
    }

    /// <summary>
    /// Rx and Tx are sums over all peers of a tunnel. Handshake is the largest peer handshake value
    /// seen, and Endpoint is the last peer endpoint that was not "(none)".
    /// </summary>
    sealed class TunnelStats
    {
        public long Rx; public long Tx; public long Handshake; public string Endpoint = "";
    }

    sealed class Snapshot
    {
        public List<Profile> Profiles = new List<Profile>();
        /// <summary>
        /// Keyed by tunnel name without regard to case, so a lookup by Profile.Name matches however
        /// the dump spelled it.
        /// </summary>
        public Dictionary<string, TunnelStats> Stats = new Dictionary<string, TunnelStats>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set only when statistics could not be read. The profile list is still filled in when it
        /// is set.
        /// </summary>
        public string Error = "";
    }

    sealed class CommandResult
    {
        public int Code; public string Output;
    }

    static class Core
    {
        /// <summary>
        /// A service name is this prefix followed by the profile name. ReadSnapshot strips the
        /// prefix, and Start and Stop prepend it.
        /// </summary>
        public const string ServicePrefix = "WireGuardTunnel$";
        public const string WebsiteUrl = "https://vpn-portal.example";
        public static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard");
        public static readonly string WireGuardExe = Path.Combine(InstallDir, "wireguard.exe");
        public static readonly string WgExe = Path.Combine(InstallDir, "wg.exe");
        public static readonly string ConfigDir = Path.Combine(InstallDir, "Data", "Configurations");
        /// <summary>
        /// True if the embedded runtime is bundled or ready, or if both legacy executables exist on
        /// disk.
        /// </summary>
        public static bool Installed { get { return EmbeddedWireGuard.Bundled || EmbeddedWireGuard.Ready || LegacyInstalled; } }
        public static bool LegacyInstalled { get { return File.Exists(WireGuardExe) && File.Exists(WgExe); } }
        public static bool RuntimeBundled { get { return EmbeddedWireGuard.Bundled; } }
        public static bool Admin
        {
            // Checks the current process token. Without elevation, an administrator account's
            // token does not report the role, so this returns false.
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        /// <summary>
        /// Escapes one argument so a child process parses it back as a single argument. Backslashes
        /// are counted and only doubled when a quote or the closing quote follows them. Example:
        /// a\"b becomes "a\\\"b", where one slash doubled plus one escapes the quote. C:\dir\
        /// becomes "C:\dir\\", so the last slash cannot escape the closing quote.
        /// </summary>
        public static string Quote(string arg)
        {
            StringBuilder b = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\') { slashes++; continue; }
                if (c == '"') { b.Append('\\', slashes * 2 + 1); b.Append(c); slashes = 0; continue; }
                b.Append('\\', slashes); slashes = 0; b.Append(c);
            }
            b.Append('\\', slashes * 2);
            b.Append('"');
            return b.ToString();
        }

        /// <summary>
        /// Runs a program with no window and returns its exit code and standard output. Standard
        /// error is read but discarded. Timeouts raise System.TimeoutException, written in full to
        /// keep it apart from the ServiceProcess exception of the same name.
        /// </summary>
        public static CommandResult Run(string exe, string args, int timeout)
        {
            using (Process child = new Process())
            {
                child.StartInfo = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                child.Start();
                // Both streams are drained asynchronously before waiting. A child that fills one
                // pipe buffer would otherwise block and never exit.
                Task<string> output = child.StandardOutput.ReadToEndAsync();
                Task<string> error = child.StandardError.ReadToEndAsync();
                // On timeout the child is killed if possible; a failed kill is ignored so the
                // timeout error still surfaces.
                if (!child.WaitForExit(timeout)) { try { child.Kill(); } catch { } throw new System.TimeoutException("官方组件响应超时。请查看官方客户端状态后重试。"); }
                // The child has exited by now; this gives the readers up to 3 seconds to reach end
                // of stream.
                if (!Task.WaitAll(new Task[] { output, error }, 3000)) throw new System.TimeoutException("读取官方组件状态超时。");
                return new CommandResult { Code = child.ExitCode, Output = output.Result };
            }
        }

        /// <summary>
        /// Parses tab-separated dump text. Lines with 5 fields describe an interface and lines with
        /// 9 fields describe a peer; field 0 is the interface name in both. Every other line is
        /// skipped.
        /// </summary>
        public static Dictionary<string, TunnelStats> ParseDump(string dump)
        {
            Dictionary<string, TunnelStats> result = new Dictionary<string, TunnelStats>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in dump.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = line.Split('\t');
                // An interface line only creates an empty entry, so a tunnel without peers still
                // appears. A repeated interface line does not reset totals already gathered.
                if (p.Length == 5 && !result.ContainsKey(p[0])) { result[p[0]] = new TunnelStats(); continue; }
                if (p.Length != 9) continue;
                TunnelStats s;
                // A peer line for an interface not seen yet still creates its entry.
                if (!result.TryGetValue(p[0], out s)) result[p[0]] = s = new TunnelStats();
                long v; if (long.TryParse(p[5], out v) && v > s.Handshake) s.Handshake = v;
                // Only positive counts are added, which keeps Add's saturation check valid.
                // Example: two peers with 100 and 250 received bytes give Rx = 350.
                if (long.TryParse(p[6], out v) && v > 0) s.Rx = Add(s.Rx, v);
                if (long.TryParse(p[7], out v) && v > 0) s.Tx = Add(s.Tx, v);
                if (p[3] != "(none)") s.Endpoint = p[3];
            }
            return result;
        }

        /// <summary>
        /// Saturating add for non-negative b. Example: Add(long.MaxValue - 10, 20) returns
        /// long.MaxValue instead of wrapping negative.
        /// </summary>
        static long Add(long a, long b) { return a <= long.MaxValue - b ? a + b : long.MaxValue; }

        public static Snapshot ReadSnapshot()
        {
            Snapshot s = new Snapshot();
            Dictionary<string, Profile> profiles = new Dictionary<string, Profile>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(ConfigDir))
            {
                foreach (string f in Directory.GetFiles(ConfigDir))
                {
                    string n = Path.GetFileName(f);
                    bool encrypted = n.EndsWith(".conf.dpapi", StringComparison.OrdinalIgnoreCase);
                    if (!encrypted && !n.EndsWith(".conf", StringComparison.OrdinalIgnoreCase)) continue;
                    // Removes the 11-character ".conf.dpapi" or 5-character ".conf" suffix.
                    // Example: "home.conf.dpapi" gives "home".
                    string name = n.Substring(0, n.Length - (encrypted ? 11 : 5));
                    // The encrypted file wins whatever order the files are listed in. Example:
                    // with home.conf and home.conf.dpapi both present, one profile results, with
                    // Encrypted true and the .dpapi path.
                    if (!profiles.ContainsKey(name) || encrypted) profiles[name] = new Profile { Name = name, Path = f, Encrypted = encrypted };
                }
            }
            foreach (ServiceController sc in ServiceController.GetServices())
                using (sc)
                {
                    // Services that EmbeddedWireGuard manages are skipped here; they arrive
                    // through EmbeddedWireGuard.Profiles below.
                    if (!sc.ServiceName.StartsWith(ServicePrefix, StringComparison.OrdinalIgnoreCase) || EmbeddedWireGuard.IsManagedServiceName(sc.ServiceName)) continue;
                    string name = sc.ServiceName.Substring(ServicePrefix.Length);
                    Profile p;
                    // A service with no matching file still yields a profile, with a null Path.
                    if (!profiles.TryGetValue(name, out p)) profiles[name] = p = new Profile { Name = name };
                    p.Running = sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending || sc.Status == ServiceControllerStatus.StopPending;
                }
            foreach (Profile embedded in EmbeddedWireGuard.Profiles())
            {
                // An embedded profile sharing a name with a file or service profile aborts the
                // whole snapshot, since names key the dictionary and the stats map.
                if (profiles.ContainsKey(embedded.Name)) throw new InvalidOperationException("新旧线路名称冲突，请重命名新导入的线路。");
                profiles.Add(embedded.Name, embedded);
            }
            s.Profiles = new List<Profile>(profiles.Values);
            s.Profiles.Sort(delegate(Profile a, Profile b) { return StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name); });
            // wg.exe is run only when some running profile is not managed by EmbeddedWireGuard and
            // the executable exists.
            if (s.Profiles.Any(delegate(Profile p) { return p.Running && !EmbeddedWireGuard.IsManaged(p); }) && File.Exists(WgExe))
            {
                CommandResult r = Run(WgExe, "show all dump", 5000);
                // A nonzero exit keeps the empty stats map and records a message, and the profiles
                // are still returned.
                if (r.Code == 0) s.Stats = ParseDump(r.Output);
                else s.Error = "隧道服务已启用，但暂时无法读取握手和流量。";
            }
            foreach (Profile p in s.Profiles.Where(delegate(Profile item) { return item.Running && EmbeddedWireGuard.IsManaged(item); }))
            {
                // A failure for one embedded profile sets Error and moves on to the next, so a
                // later failure overwrites an earlier message.
                try { TunnelStats stats = EmbeddedWireGuard.ReadStats(p); if (stats != null) s.Stats[p.Name] = stats; }
                catch { s.Error = "隧道服务已启动，统计暂不可用。"; }
            }
            return s;
        }

        /// <summary>
        /// Returns the first service whose name matches without regard to case. The caller must
        /// dispose it, while each non-matching controller checked before it is disposed here.
        /// Returns null if none matches.
        /// </summary>
        public static ServiceController FindService(string name)
        {
            foreach (ServiceController sc in ServiceController.GetServices())
                if (string.Equals(sc.ServiceName, name, StringComparison.OrdinalIgnoreCase)) return sc;
                else sc.Dispose();
            return null;
        }

        public static void Start(Profile p)
        {
            Snapshot before = ReadSnapshot();
            // Any other running profile blocks the start, including one that is only in a pending
            // state.
            if (before.Profiles.Any(delegate(Profile x) { return x.Running && !string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase); }))
                throw new InvalidOperationException("已有其他 WireGuard 线路启用。请先断开后再切换，避免路由冲突。");
            if (EmbeddedWireGuard.IsManaged(p)) { EmbeddedWireGuard.Start(p, false); return; }
            using (ServiceController sc = FindService(ServicePrefix + p.Name))
            {
                if (sc != null)
                {
                    // Refresh is needed because the controller's cached status may be stale.
                    sc.Refresh();
                    if (sc.Status == ServiceControllerStatus.Running) return;
                    // A service that is stopping must reach Stopped before Start succeeds. After
                    // 15 seconds WaitForStatus throws. One that is already starting is only
                    // waited for.
                    if (sc.Status == ServiceControllerStatus.StopPending) sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                    // A StartPending service is not started again; it falls through to the wait
                    // below. The 20-second waits throw if Running is not reached.
                    if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                    return;
                }
            }
            // No service exists yet, so one is created from the config file, which must exist and
            // be the encrypted form.
            if (string.IsNullOrEmpty(p.Path) || !File.Exists(p.Path)) throw new InvalidOperationException("未找到线路配置，请在官方客户端检查，或重新导入配置。");
            if (!p.Encrypted) throw new InvalidOperationException("配置尚未完成官方加密保存，请稍后刷新再连接。");
            CommandResult install = Run(WireGuardExe, "/installtunnelservice " + Quote(p.Path), 30000);
            if (install.Code != 0) throw new InvalidOperationException("官方隧道服务创建失败（代码 " + install.Code + "）。请打开官方客户端查看诊断日志。");
            // Sets the new service to manual start; sc.exe needs the space after "start=".
            CommandResult sconfig = Run(Path.Combine(Environment.SystemDirectory, "sc.exe"), "config " + Quote(ServicePrefix + p.Name) + " start= demand", 10000);
            if (sconfig.Code != 0)
            {
                // Rolls back the service just installed so no tunnel is left set to its previous
                // start mode. The rollback's result is not checked.
                Run(WireGuardExe, "/uninstalltunnelservice " + Quote(p.Name), 20000);
                throw new InvalidOperationException("无法将新线路设置为手动启动，已撤销该服务。请检查 Windows 服务管理权限。");
            }
            // Nothing here calls Start on the new service; this waits up to 20 seconds for it to
            // report Running and throws otherwise.
            using (ServiceController sc = new ServiceController(ServicePrefix + p.Name)) sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
        }

        public static void Stop(Profile p)
        {
            if (EmbeddedWireGuard.IsManaged(p)) { EmbeddedWireGuard.Stop(p); return; }
            StopService(ServicePrefix + p.Name);
        }

        /// <summary>Stopping an absent or stopped service is a no-op.</summary>
        internal static void StopService(string name)
        {
            using (ServiceController sc = FindService(name))
            {
                if (sc == null) return;
                sc.Refresh();
                if (sc.Status == ServiceControllerStatus.Stopped) return;
                // A starting service is first waited for until it reaches Running. After the
                // refresh, Stop is skipped if the service is already stopping.
                if (sc.Status == ServiceControllerStatus.StartPending) sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                sc.Refresh();
                if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
                // Throws if Stopped is not reached within 20 seconds.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
            }
        }

        /// <summary>
        /// Rejects a name already used by a legacy config. Example: importing D:\x\office.conf is
        /// refused if ConfigDir holds office.conf or office.conf.dpapi; otherwise
        /// EmbeddedWireGuard.Import does the work and its result is returned.
        /// </summary>
        public static string Import(string source)
        {
            string name = Path.GetFileNameWithoutExtension(source);
            if (Directory.Exists(ConfigDir) && (File.Exists(Path.Combine(ConfigDir, name + ".conf.dpapi")) || File.Exists(Path.Combine(ConfigDir, name + ".conf"))))
                throw new InvalidOperationException("已有同名旧版线路。请先将文件重命名，或使用线路菜单中的「迁移到内置引擎」。");
            return EmbeddedWireGuard.Import(source);
        }

        /// <summary>
        /// Accepts only a narrow config form and throws InvalidOperationException at the first
        /// problem. There must be one [Interface] with a PrivateKey, placed before 1 to 128 [Peer]
        /// sections, each peer having PublicKey and AllowedIPs. Only listed keys are accepted, and
        /// their values are checked by type.
        /// </summary>
        public static void ValidateConfig(string content)
        {
            // Input must be non-blank, at most 65536 characters and free of NUL characters.
            if (string.IsNullOrWhiteSpace(content) || content.Length > 65536 || content.IndexOf('\0') >= 0) throw new InvalidOperationException("配置文件为空、过大或格式无效。");
            string section = "";
            bool haveInterface = false, havePrivateKey = false, havePublicKey = false, haveAllowedIps = false;
            int peers = 0;
            HashSet<string> options = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in content.Split('\n'))
            {
                // Text after '#' is dropped even mid-value, and Trim also removes the '\r' left by
                // splitting CRLF text on '\n'.
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("["))
                {
                    // Reaching a new header finishes the previous peer, so each peer except the
                    // last is checked here; the last is checked after the loop.
                    if (section == "peer" && (!havePublicKey || !haveAllowedIps)) throw new InvalidOperationException("每个 Peer 都需要 PublicKey 和 AllowedIPs。");
                    if (line.Equals("[Interface]", StringComparison.OrdinalIgnoreCase))
                    {
                        if (haveInterface || peers > 0) throw new InvalidOperationException("配置只能有一个 Interface，且需要放在 Peer 之前。");
                        haveInterface = true; section = "interface";
                    }
                    else if (line.Equals("[Peer]", StringComparison.OrdinalIgnoreCase))
                    {
                        // The count is raised before the limit test, so the 129th peer fails.
                        if (!haveInterface || ++peers > 128) throw new InvalidOperationException("Peer 顺序或数量无效。");
                        section = "peer"; havePublicKey = false; haveAllowedIps = false;
                    }
                    else throw new InvalidOperationException("存在无法识别的配置节。");
                    // Duplicate detection is per section; the same key may appear once in the
                    // interface and once in each peer.
                    options.Clear();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 1 || section == "") throw new InvalidOperationException("配置格式无效，请使用官方 WireGuard 的 .conf 配置。");
                string key = line.Substring(0, split).Trim().ToLowerInvariant(), value = line.Substring(split + 1).Trim();
                string[] allowed = section == "interface" ? new[] { "privatekey", "address", "dns", "mtu", "listenport" } : new[] { "publickey", "presharedkey", "endpoint", "allowedips", "persistentkeepalive" };
                if (!allowed.Contains(key)) throw new InvalidOperationException("配置含有不支持的选项：" + key + "。本程序仅接受标准 Windows WireGuard 配置，不接受脚本钩子。");
                // Address, DNS and AllowedIPs may repeat, and their values accumulate; any other
                // key may appear once per section. DNS values are only checked for being
                // non-empty.
                bool repeatable = key == "address" || key == "dns" || key == "allowedips";
                if (!options.Add(key) && !repeatable) throw new InvalidOperationException("配置中存在重复选项：" + key + "。");
                if (value.Length == 0) throw new InvalidOperationException("配置中存在空选项：" + key + "。");
                if (key == "privatekey" || key == "publickey" || key == "presharedkey")
                {
                    byte[] bytes;
                    try { bytes = Convert.FromBase64String(value); } catch { throw new InvalidOperationException("配置中的密钥格式无效。"); }
                    // Keys must decode to 32 bytes that are not all zero.
                    if (bytes.Length != 32 || bytes.All(delegate(byte b) { return b == 0; })) throw new InvalidOperationException("配置中的密钥长度或值无效。");
                    if (key == "privatekey") havePrivateKey = true;
                    if (key == "publickey") havePublicKey = true;
                }
                if (key == "address" || key == "allowedips")
                {
                    foreach (string item in value.Split(','))
                    {
                        string[] cidr = item.Trim().Split('/');
                        System.Net.IPAddress ip; int prefix;
                        if (cidr.Length != 2 || !System.Net.IPAddress.TryParse(cidr[0], out ip) ||
                            !int.TryParse(cidr[1], out prefix) || prefix < 0 || prefix > (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128))
                            throw new InvalidOperationException("配置中的 IP 地址或网段无效。");
                    }
                    if (key == "allowedips") haveAllowedIps = true;
                }
                if (key == "mtu" || key == "listenport" || key == "persistentkeepalive")
                {
                    // MTU must be 576–65535; ListenPort and PersistentKeepalive must be 0–65535.
                    int n; if (!int.TryParse(value, out n) || n < (key == "mtu" ? 576 : 0) || n > 65535)
                        throw new InvalidOperationException("配置中的端口、MTU 或保活间隔无效。");
                }
                if (key == "endpoint")
                {
                    // The port follows the last colon. Example: "[fd00::1]:51820" passes as
                    // bracketed IPv6. "fd00::1:51820" fails, because its host "fd00::1" still
                    // contains a colon. A value with no colon gives an empty host, which fails.
                    int sep = value.LastIndexOf(':');
                    string host = sep > 0 ? value.Substring(0, sep) : "";
                    bool hostValid = false;
                    if (host.StartsWith("[") && host.EndsWith("]"))
                    {
                        System.Net.IPAddress v6;
                        hostValid = System.Net.IPAddress.TryParse(host.Substring(1, host.Length - 2), out v6) &&
                            v6.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
                    }
                    else
                    {
                        hostValid = host.IndexOf(':') < 0 && Uri.CheckHostName(host) != UriHostNameType.Unknown;
                    }
                    int port;
                    if (!hostValid || !int.TryParse(value.Substring(sep + 1), out port) || port < 1 || port > 65535)
                        throw new InvalidOperationException("Endpoint 应为主机:端口，IPv6 地址请加方括号。");
                }
            }
            // Because the peer flags are reset at each [Peer], they reflect only the last peer
            // here.
            if (!haveInterface || !havePrivateKey || peers == 0 || !havePublicKey || !haveAllowedIps) throw new InvalidOperationException("配置缺少 Interface、PrivateKey、Peer、PublicKey 或 AllowedIPs。");
        }

        /// <summary>
        /// Formats a byte count in base-1024 units, with one decimal above bytes. Example: 1536
        /// gives "1.5 KB" and 1023 gives "1023 B". Negative input shows as "0 B", and the loop
        /// stops at EB.
        /// </summary>
        public static string Size(long bytes)
        {
            double v = Math.Max(0, bytes);
            string[] units = new[] { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
            int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return v.ToString(i == 0 ? "0" : "0.0", System.Globalization.CultureInfo.InvariantCulture) + " " + units[i];
        }

        /// <summary>
        /// Whole seconds since the Unix epoch, truncated toward zero.
        /// </summary>
        public static long UnixNow { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; } }
    }
}
