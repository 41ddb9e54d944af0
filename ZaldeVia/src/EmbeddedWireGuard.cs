using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZaldeVia
{
    /// <summary>
    /// The built-in tunnel engine: WireGuard's tunnel.dll hosted by ZaldeVia.Service.exe, one
    /// demand-start service per line, and a machine-wide store of DPAPI-encrypted lines.
    /// </summary>
    internal static class EmbeddedWireGuard
    {
        // Machine-wide because the elevated window, the tunnel host and the routing service run
        // under different accounts and share this folder. GetFolderPath cannot throw, which
        // matters because RoutingServiceFiles reads DataDir in a static initializer.
        internal static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZaldeVia");
        private static readonly string StoreDirectory = Path.Combine(DataDir, "Configurations");
        // Copies in the format tunnel.dll reads (<tunnel>.conf.dpapi), regenerated at every start.
        private static readonly string TunnelDirectory = Path.Combine(DataDir, "Tunnels");
        internal static readonly string RuntimeDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ZaldeVia", "Tunnel");
        private static readonly string[] Components = { "ZaldeVia.Service.exe", "tunnel.dll", "wireguard.dll" };
        private const string StoreSuffix = ".conf.dpapi";
        internal const int MaximumStoredBytes = 262144;
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private static readonly object Gate = new object();
        private static readonly object LibraryGate = new object();
        private static bool libraryLoaded;

        private static string PayloadDirectory { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "tunnel"); } }

        /// <summary>The packager placed the tunnel runtime next to the program.</summary>
        public static bool Bundled { get { return Components.All(c => File.Exists(Path.Combine(PayloadDirectory, c))); } }

        /// <summary>
        /// An installed runtime is present. Only existence is checked because this is read on the
        /// UI thread; EnsureRuntime verifies every hash before a tunnel starts.
        /// </summary>
        public static bool Ready { get { return Components.All(c => File.Exists(Path.Combine(RuntimeDirectory, c))); } }

        /// <summary>
        /// Display names may be Chinese or longer than WireGuard allows for tunnel names
        /// ([A-Za-z0-9_=+.-], at most 32), so the tunnel, its service and its adapter are named
        /// after a hash of the upper-cased line name: names compare case-insensitively everywhere.
        /// </summary>
        private static string TunnelName(string name)
        {
            using (SHA256 sha = SHA256.Create())
                return "JN-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(name.ToUpperInvariant())), 0, 10).Replace("-", "");
        }

        public static string ServiceName(string name) { return Core.ServicePrefix + TunnelName(name); }

        /// <summary>tunnel.dll names the adapter after the tunnel.</summary>
        public static string AdapterName(string name) { return TunnelName(name); }

        public static bool IsManagedServiceName(string service)
        {
            return service != null && Regex.IsMatch(service, "\\AWireGuardTunnel\\$JN-[0-9A-F]{20}\\z", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Line names become file names, so they must be safe ones on Windows. The name is returned
        /// unchanged; callers trim and normalise first.
        /// </summary>
        public static string ValidateName(string name)
        {
            string[] reserved = { "CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
                "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9" };
            // Windows also treats "CON.txt" as the device, so the part before the first dot counts.
            if (string.IsNullOrEmpty(name) || name.Length > 32 || name != name.Trim() || name.EndsWith(".", StringComparison.Ordinal) ||
                name.Any(char.IsControl) || name.IndexOfAny("\\/:*?\"<>|".ToCharArray()) >= 0 ||
                reserved.Contains(name.Split('.')[0].TrimEnd(' '), StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException("线路名称无效：最多 32 个字符，不能包含 \\ / : * ? \" < > | 等字符，也不能是系统保留名称。");
            return name;
        }

        /// <summary>
        /// LocalMachine scope, so the SYSTEM tunnel host and routing service can read what the
        /// elevated window stored. The line name is the entropy: a file renamed to another line
        /// fails to decrypt.
        /// </summary>
        public static byte[] Protect(byte[] data, string name) { return ProtectedData.Protect(data, Entropy(name), DataProtectionScope.LocalMachine); }
        public static byte[] Unprotect(byte[] data, string name) { return ProtectedData.Unprotect(data, Entropy(name), DataProtectionScope.LocalMachine); }
        private static byte[] Entropy(string name) { return Encoding.UTF8.GetBytes("ZaldeVia line\n" + name.ToUpperInvariant()); }

        private static string StorePath(string name) { return Path.Combine(StoreDirectory, ValidateName(name) + StoreSuffix); }

        public static List<Profile> Profiles()
        {
            var profiles = new List<Profile>();
            if (!Directory.Exists(StoreDirectory)) return profiles;
            var states = new Dictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);
            foreach (ServiceController sc in ServiceController.GetServices())
                using (sc) if (IsManagedServiceName(sc.ServiceName)) states[sc.ServiceName] = sc.Status;
            foreach (string file in Directory.GetFiles(StoreDirectory))
            {
                string fileName = Path.GetFileName(file);
                if (!fileName.EndsWith(StoreSuffix, StringComparison.OrdinalIgnoreCase)) continue;
                string name = fileName.Substring(0, fileName.Length - StoreSuffix.Length);
                ServiceControllerStatus status;
                // Pending states count as running, as Core counts them for legacy tunnels.
                bool running = states.TryGetValue(ServiceName(name), out status) && (status == ServiceControllerStatus.Running ||
                    status == ServiceControllerStatus.StartPending || status == ServiceControllerStatus.StopPending);
                profiles.Add(new Profile { Name = name, Path = file, Encrypted = true, Running = running });
            }
            return profiles;
        }

        /// <summary>Profile has no engine flag; embedded lines are the ones stored in this store.</summary>
        public static bool IsManaged(Profile p)
        {
            return p != null && !string.IsNullOrEmpty(p.Path) &&
                string.Equals(Path.GetDirectoryName(Path.GetFullPath(p.Path)), Path.GetFullPath(StoreDirectory), StringComparison.OrdinalIgnoreCase);
        }

        public static string Read(string name)
        {
            string path = StorePath(name);
            EnsureTrustedPath(path);
            byte[] cipher = ReadBounded(path, MaximumStoredBytes, "线路配置文件过大或已损坏。"), plain = null;
            try { plain = Unprotect(cipher, name); return StrictUtf8.GetString(plain); }
            finally { Array.Clear(cipher, 0, cipher.Length); if (plain != null) Array.Clear(plain, 0, plain.Length); }
        }

        public static string Import(string file)
        {
            string name = ValidateName(Path.GetFileNameWithoutExtension(file));
            byte[] bytes = ReadBounded(file, 65536, "配置文件为空、过大或格式无效。");
            string content;
            try { content = StrictUtf8.GetString(bytes).TrimStart('\uFEFF'); }
            catch (ArgumentException) { throw new InvalidDataException("配置文件不是有效的 UTF-8 文本。"); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
            Core.ValidateConfig(content);
            Store(name, content, false);
            return name;
        }

        /// <summary>Migration keeps the legacy line, so the new name must be free.</summary>
        public static void ImportContent(string name, string content)
        {
            ValidateName(name);
            Core.ValidateConfig(content);
            Store(name, content, false);
        }

        /// <summary>
        /// All or nothing: every entry is encrypted into its own staged file first, and Publish
        /// moves them into place or takes back the ones it already moved.
        /// </summary>
        public static LineCodeImportPlan ImportLineCodes(LineCodeItem[] items)
        {
            lock (Gate)
            {
                EnsureStore();
                // Legacy lines only reserve their names; their contents stay with WireGuard.
                var existing = Core.ReadSnapshot().Profiles.Select(p => new SavedConfiguration { Name = p.Name, Content = IsManaged(p) ? Read(p.Name) : null }).ToList();
                LineCodeImportPlan plan = LineCodeImport.Prepare(items, existing);
                var staged = new List<Tuple<string, string>>();
                try
                {
                    foreach (SavedConfiguration entry in plan.Entries)
                    {
                        string temp = Path.Combine(StoreDirectory, Guid.NewGuid().ToString("N") + ".stage");
                        staged.Add(Tuple.Create(temp, StorePath(entry.Name)));
                        byte[] plain = Encoding.UTF8.GetBytes(entry.Content), cipher = null;
                        try { cipher = Protect(plain, entry.Name); WriteNew(temp, cipher); }
                        finally { Array.Clear(plain, 0, plain.Length); if (cipher != null) Array.Clear(cipher, 0, cipher.Length); }
                    }
                    LineCodeImport.Publish(staged, File.Move, File.Delete, File.Exists);
                }
                finally
                {
                    foreach (var item in staged) if (File.Exists(item.Item1)) File.Delete(item.Item1);
                }
                return plan;
            }
        }

        /// <summary>The batch dialog maps many codes through this, so a bad code gives a result, never an exception.</summary>
        public static Result ImportLineCode(string code)
        {
            try
            {
                LineCodeItem item = LineCodes.Read(code);
                LineCodeImportPlan plan = ImportLineCodes(new[] { item });
                // The dialog counts duplicates by this exact prefix.
                if (plan.Entries.Count == 0) return new Result { Ok = false, Message = "该线路已在列表中：" + item.Name };
                return new Result { Ok = true, Message = "已导入线路：" + plan.Entries[0].Name };
            }
            catch (Exception error) { return new Result { Ok = false, Message = error.Message }; }
        }

        public static Result ImportBundleFile(string path)
        {
            byte[] bytes = ReadBounded(path, LineCodes.MaximumBatchBytes, "线路文件过大，请分批导入。");
            LineCodeItem[] items;
            try { items = LineCodes.ReadBatch(bytes); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
            LineCodeImportPlan plan = ImportLineCodes(items);
            return new Result
            {
                Ok = plan.Entries.Count > 0,
                Message = "已导入 " + plan.Entries.Count + " 条线路" + (plan.Duplicates > 0 ? "，跳过 " + plan.Duplicates + " 条已有线路" : "") + "。"
            };
        }

        /// <summary>Encrypts and atomically writes one stored line; a new line never overwrites an existing one.</summary>
        internal static void Store(string name, string content, bool replace)
        {
            lock (Gate)
            {
                EnsureStore();
                string target = StorePath(name);
                RejectReparsePath(target);
                if (!replace && File.Exists(target)) throw new InvalidOperationException("已有同名线路，请先重命名后再导入。");
                string temp = Path.Combine(StoreDirectory, Guid.NewGuid().ToString("N") + ".tmp");
                byte[] plain = Encoding.UTF8.GetBytes(content), cipher = null;
                try
                {
                    cipher = Protect(plain, name);
                    WriteNew(temp, cipher);
                    if (replace && File.Exists(target)) File.Replace(temp, target, null);
                    else File.Move(temp, target);
                }
                finally
                {
                    Array.Clear(plain, 0, plain.Length);
                    if (cipher != null) Array.Clear(cipher, 0, cipher.Length);
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }
        }

        /// <summary>
        /// Restarting a running line is a no-op, as for legacy lines. withoutDefaultRoute is the
        /// routing service's mode: the tunnel installs no routes ("Table = off"), because
        /// InterfaceRouteLease refuses a tunnel that already carries the default traffic, and sets
        /// no DNS servers.
        /// </summary>
        public static void Start(Profile p, bool withoutDefaultRoute)
        {
            lock (Gate)
            {
                EnsureRuntime();
                EnsureStore();
                string service = ServiceName(p.Name);
                using (ServiceController existing = Core.FindService(service))
                {
                    if (existing != null)
                    {
                        existing.Refresh();
                        if (existing.Status == ServiceControllerStatus.Running) return;
                        if (existing.Status == ServiceControllerStatus.StopPending) existing.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                    }
                }
                // Every start writes the current stored configuration, so an edit takes effect on
                // the next connect.
                string conf = WriteTunnelCopy(p.Name, withoutDefaultRoute);
                string sc = Path.Combine(Environment.SystemDirectory, "sc.exe");
                using (ServiceController existing = Core.FindService(service))
                {
                    if (existing == null)
                    {
                        string command = Core.Quote(Path.Combine(RuntimeDirectory, "ZaldeVia.Service.exe")) + " /service " + Core.Quote(conf);
                        CommandResult create = Core.Run(sc, "create " + Core.Quote(service) + " binPath= " + Core.Quote(command) +
                            " type= own start= demand depend= Nsi/TcpIp DisplayName= " + Core.Quote("ZaldeVia Tunnel " + TunnelName(p.Name)), 10000);
                        if (create.Code != 0) throw new InvalidOperationException("内置隧道服务创建失败（代码 " + create.Code + "）。请检查 Windows 服务管理权限。");
                        // tunnel.dll's firewall rules are bound to the service SID, which exists
                        // only with an unrestricted SID type.
                        CommandResult sid = Core.Run(sc, "sidtype " + Core.Quote(service) + " unrestricted", 10000);
                        if (sid.Code != 0)
                        {
                            Core.Run(sc, "delete " + Core.Quote(service), 10000);
                            throw new InvalidOperationException("无法配置内置隧道服务，已撤销该服务。请检查 Windows 服务管理权限。");
                        }
                    }
                }
                using (ServiceController controller = new ServiceController(service))
                {
                    controller.Refresh();
                    if (controller.Status == ServiceControllerStatus.Stopped) controller.Start();
                    // tunnel.dll reports Running once the adapter is up; a tunnel that fails to
                    // start stops again, which is reported instead of waiting out the timeout.
                    for (int waited = 0; ; waited += 250)
                    {
                        Thread.Sleep(250);
                        controller.Refresh();
                        if (controller.Status == ServiceControllerStatus.Running) return;
                        if (controller.Status == ServiceControllerStatus.Stopped || waited > 20000)
                            throw new InvalidOperationException("内置隧道未能启动，请检查线路配置或查看 Windows 事件日志。");
                    }
                }
            }
        }

        /// <summary>
        /// tunnel.dll decrypts &lt;tunnel&gt;.conf.dpapi with CryptUnprotectData and requires the
        /// description to equal the tunnel name, which ProtectedData cannot set.
        /// </summary>
        private static string WriteTunnelCopy(string name, bool withoutDefaultRoute)
        {
            string tunnel = TunnelName(name);
            string target = Path.Combine(TunnelDirectory, tunnel + StoreSuffix);
            string temp = Path.Combine(TunnelDirectory, Guid.NewGuid().ToString("N") + ".tmp");
            RejectReparsePath(target);
            string content = Read(name);
            // The routing service resolves DNS itself, so the route-less copy also leaves out the
            // line's DNS servers, which the tunnel would otherwise set on its adapter.
            if (withoutDefaultRoute) content = Regex.Replace(Regex.Replace(content, "^[ \\t]*DNS[ \\t]*=[^\\n]*(\\n|\\z)", "", RegexOptions.IgnoreCase | RegexOptions.Multiline), "^[ \\t]*\\[Interface\\][^\\n]*\\n", "$0Table = off\n", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            byte[] plain = Encoding.UTF8.GetBytes(content), cipher = null;
            try
            {
                cipher = TunnelProtect(plain, tunnel);
                WriteNew(temp, cipher);
                if (File.Exists(target)) File.Replace(temp, target, null);
                else File.Move(temp, target);
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
                if (cipher != null) Array.Clear(cipher, 0, cipher.Length);
                if (File.Exists(temp)) File.Delete(temp);
            }
            return target;
        }

        /// <summary>Stopping an absent or stopped tunnel is a no-op; tunnel.dll removes its adapter on stop.</summary>
        public static void Stop(Profile p)
        {
            Core.StopService(ServiceName(p.Name));
        }

        /// <summary>Also the cleanup path: parts that are already gone are skipped.</summary>
        public static void Delete(string name)
        {
            lock (Gate)
            {
                string service = ServiceName(name);
                using (ServiceController sc = Core.FindService(service))
                {
                    if (sc != null)
                    {
                        // 1072: already marked for deletion.
                        CommandResult removed = Core.Run(Path.Combine(Environment.SystemDirectory, "sc.exe"), "delete " + Core.Quote(service), 10000);
                        if (removed.Code != 0 && removed.Code != 1072) throw new InvalidOperationException("无法删除内置隧道服务（代码 " + removed.Code + "）。");
                    }
                }
                foreach (string path in new[] { Path.Combine(TunnelDirectory, TunnelName(name) + StoreSuffix), StorePath(name) })
                {
                    RejectReparsePath(path);
                    if (File.Exists(path)) File.Delete(path);
                }
            }
        }

        /// <summary>
        /// Reads the live counters from WireGuardNT. Units follow Core.ParseDump: Unix seconds of
        /// the newest handshake, byte sums over peers, and the last peer's endpoint.
        /// </summary>
        public static TunnelStats ReadStats(Profile p)
        {
            LoadDriverLibrary();
            IntPtr adapter = WireGuardOpenAdapter(AdapterName(p.Name));
            if (adapter == IntPtr.Zero) throw new Win32Exception();
            byte[] buffer = null;
            try
            {
                int size = 4096;
                for (;;)
                {
                    buffer = new byte[size];
                    if (WireGuardGetConfiguration(adapter, buffer, ref size)) break;
                    if (Marshal.GetLastWin32Error() != 234) throw new Win32Exception();
                }
                // Layout of wireguard.h on x64: WIREGUARD_INTERFACE is 80 bytes with PeersCount at
                // 72; each WIREGUARD_PEER is 136 bytes (Endpoint at 76, TxBytes 104, RxBytes 112,
                // LastHandshake 120, AllowedIPsCount 128) followed by 24-byte allowed IPs.
                var stats = new TunnelStats();
                uint peers = BitConverter.ToUInt32(buffer, 72);
                int offset = 80;
                for (uint index = 0; index < peers; index++)
                {
                    if (offset < 0 || offset > Math.Min(size, buffer.Length) - 136) throw new InvalidDataException("隧道统计数据无效。");
                    int family = BitConverter.ToUInt16(buffer, offset + 76), port = buffer[offset + 78] << 8 | buffer[offset + 79];
                    if (family == 2) stats.Endpoint = new IPAddress(buffer.Skip(offset + 80).Take(4).ToArray()) + ":" + port;
                    else if (family == 23) stats.Endpoint = "[" + new IPAddress(buffer.Skip(offset + 84).Take(16).ToArray()) + "]:" + port;
                    stats.Tx = Add(stats.Tx, BitConverter.ToUInt64(buffer, offset + 104));
                    stats.Rx = Add(stats.Rx, BitConverter.ToUInt64(buffer, offset + 112));
                    // LastHandshake is a FILETIME; zero means no handshake yet.
                    ulong handshake = BitConverter.ToUInt64(buffer, offset + 120);
                    if (handshake > 116444736000000000UL) stats.Handshake = Math.Max(stats.Handshake, (long)((handshake - 116444736000000000UL) / 10000000UL));
                    offset += 136 + (int)Math.Min(BitConverter.ToUInt32(buffer, offset + 128), 1000000u) * 24;
                }
                return stats;
            }
            finally
            {
                // The configuration carries the private key.
                if (buffer != null) Array.Clear(buffer, 0, buffer.Length);
                WireGuardCloseAdapter(adapter);
            }
        }

        private static long Add(long total, ulong value)
        {
            return value >= (ulong)(long.MaxValue - total) ? long.MaxValue : total + (long)value;
        }

        /// <summary>
        /// wireguard.dll lives in the installed runtime, not beside elvivel.exe. Loading it by full
        /// path first makes the DllImports below bind to that module.
        /// </summary>
        private static void LoadDriverLibrary()
        {
            lock (LibraryGate)
            {
                if (libraryLoaded) return;
                string library = Path.Combine(RuntimeDirectory, "wireguard.dll");
                EnsureTrustedPath(library);
                if (LoadLibraryEx(library, IntPtr.Zero, 0) == IntPtr.Zero) throw new Win32Exception();
                libraryLoaded = true;
            }
        }

        /// <summary>
        /// Mirrors ProcessRouting.EnsureRuntime: a verified install returns at once; otherwise the
        /// pinned payload is staged with secure ACLs, hash-checked while copied, verified and
        /// swapped in, keeping the previous folder.
        /// </summary>
        public static void EnsureRuntime()
        {
            if (Directory.Exists(RuntimeDirectory))
            {
                EnsureTrustedPath(RuntimeDirectory);
                bool valid = false;
                try { VerifyRuntime(RuntimeDirectory); valid = true; }
                catch (InvalidOperationException) { }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                if (valid) return;
            }
            if (!Core.Admin) throw new InvalidOperationException("安装内置隧道组件需要管理员授权。");
            // Running tunnels hold tunnel.dll and wireguard.dll open.
            foreach (ServiceController service in ServiceController.GetServices())
                using (service)
                    if (IsManagedServiceName(service.ServiceName) && service.Status != ServiceControllerStatus.Stopped)
                        throw new InvalidOperationException("请先断开内置引擎线路，再安装或修复隧道组件。");
            Dictionary<string, string> files = Manifest();
            string runtimeRoot = Path.GetDirectoryName(RuntimeDirectory);
            if (!Directory.Exists(runtimeRoot)) Directory.CreateDirectory(runtimeRoot, FolderSecurity(true));
            EnsureTrustedPath(runtimeRoot);
            string staging = RuntimeDirectory + ".stage-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(staging, FolderSecurity(true));
            EnsureTrustedPath(staging);
            foreach (var item in files)
            {
                string source = Path.Combine(PayloadDirectory, item.Key);
                string target = Path.GetFullPath(Path.Combine(staging, item.Key));
                if (!target.StartsWith(staging + "\\", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("隧道组件路径越界。");
                string targetDirectory = Path.GetDirectoryName(target);
                if (!Directory.Exists(targetDirectory)) Directory.CreateDirectory(targetDirectory, FolderSecurity(true));
                EnsureTrustedPath(targetDirectory);
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (var sha = SHA256.Create())
                    {
                        if (!BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").Equals(item.Value, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("发布包中的隧道组件校验失败。");
                    }
                    // The checked stream itself is copied, so the file cannot change in between.
                    input.Position = 0L;
                    using (var output = new FileStream(target, FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 8192, FileOptions.None, ProcessRouting.PayloadFileSecurity()))
                    {
                        input.CopyTo(output);
                        output.Flush(true);
                    }
                }
            }
            VerifyRuntime(staging);
            string backup = null;
            if (Directory.Exists(RuntimeDirectory))
            {
                backup = RuntimeDirectory + ".previous-" + Guid.NewGuid().ToString("N");
                Directory.Move(RuntimeDirectory, backup);
            }
            try { Directory.Move(staging, RuntimeDirectory); }
            catch { if (backup != null && !Directory.Exists(RuntimeDirectory)) Directory.Move(backup, RuntimeDirectory); throw; }
            VerifyRuntime(RuntimeDirectory);
        }

        /// <summary>"&lt;sha256 hex&gt; &lt;relative path&gt;" lines, written by the build from the packager's runtime/tunnel folder.</summary>
        private static Dictionary<string, string> Manifest()
        {
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TunnelRuntime.sha256"))
            {
                if (stream == null) throw new InvalidOperationException("发布包缺少隧道组件完整性清单。");
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        int split = line.IndexOf(' ');
                        if (split != 64 || line.Take(64).Any(c => !Uri.IsHexDigit(c))) throw new InvalidOperationException("隧道组件清单格式无效。");
                        string path = line.Substring(split).Trim().TrimStart('*').Replace('/', Path.DirectorySeparatorChar);
                        if (path.Length == 0 || Path.IsPathRooted(path) || path.Split('\\', '/').Any(x => x == ".." || x == ".") ||
                            path.IndexOf(':') >= 0 || files.ContainsKey(path))
                            throw new InvalidOperationException("隧道组件清单路径无效。");
                        files.Add(path, line.Substring(0, 64));
                    }
                }
            }
            if (Components.Any(c => !files.ContainsKey(c))) throw new InvalidOperationException("发布清单缺少隧道组件。");
            return files;
        }

        private static void VerifyRuntime(string directory)
        {
            EnsureTrustedPath(directory);
            var actual = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string root = Path.GetFullPath(directory).TrimEnd('\\') + "\\";
            foreach (var item in Manifest())
            {
                string path = Path.GetFullPath(Path.Combine(directory, item.Key));
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("隧道组件清单超出安装目录。");
                EnsureTrustedPath(path);
                using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path))
                {
                    if (!BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").Equals(item.Value, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("内置隧道组件校验失败，请重新安装完整发布包。");
                }
                actual.Add(path);
            }
            // The service host loads whatever sits beside it, so nothing unlisted may.
            foreach (string path in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
            {
                string ext = Path.GetExtension(path);
                if ((ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) || ext.Equals(".dll", StringComparison.OrdinalIgnoreCase) ||
                     ext.Equals(".config", StringComparison.OrdinalIgnoreCase)) && !actual.Contains(Path.GetFullPath(path)))
                    throw new InvalidOperationException("隧道组件目录中存在未验证的可执行文件。");
            }
        }

        private static void EnsureStore()
        {
            foreach (string directory in new[] { DataDir, StoreDirectory, TunnelDirectory })
            {
                RejectReparsePath(directory);
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory, FolderSecurity(false));
                EnsureTrustedPath(directory);
            }
        }

        /// <summary>Administrators and SYSTEM only; program folders also let Users read and run.</summary>
        private static DirectorySecurity FolderSecurity(bool usersRead)
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            foreach (WellKnownSidType sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            if (usersRead)
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
            return security;
        }

        private static void WriteNew(string path, byte[] bytes)
        {
            var security = new FileSecurity();
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            foreach (WellKnownSidType sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, AccessControlType.Allow));
            using (var output = new FileStream(path, FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, security))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
        }

        private static byte[] ReadBounded(string path, int maximum, string message)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > maximum) throw new InvalidDataException(message);
                byte[] bytes = new byte[(int)stream.Length];
                int read = 0, count;
                while (read < bytes.Length && (count = stream.Read(bytes, read, bytes.Length - read)) > 0) read += count;
                if (read != bytes.Length) throw new InvalidDataException(message);
                return bytes;
            }
        }

        /// <summary>
        /// Walks from the full path up to the root. Parts that do not exist yet are skipped, since
        /// callers check before creating files.
        /// </summary>
        public static void RejectReparsePath(string path)
        {
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("路径包含链接或重解析点，已拒绝：" + current);
        }

        /// <summary>
        /// Files that the elevated program or SYSTEM services load or trust must be owned by
        /// Administrators, SYSTEM or TrustedInstaller, and no other account may change them.
        /// </summary>
        public static void EnsureTrustedPath(string fileOrDir)
        {
            RejectReparsePath(fileOrDir);
            string path = Path.GetFullPath(fileOrDir);
            FileSystemSecurity security;
            if (Directory.Exists(path)) security = Directory.GetAccessControl(path, AccessControlSections.Owner | AccessControlSections.Access);
            else if (File.Exists(path)) security = File.GetAccessControl(path, AccessControlSections.Owner | AccessControlSections.Access);
            else throw new FileNotFoundException("未找到组件或数据文件。", path);
            var owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (owner == null || !TrustedAccount(owner)) throw new InvalidOperationException("组件或数据路径的所有者不受信任：" + path);
            // Generic write and all bits that allow changing content, deleting or re-permissioning.
            // Inherit-only entries (CREATOR OWNER under Program Files) do not apply to the path itself.
            const FileSystemRights unsafeRights = FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes |
                FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles |
                FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership | (FileSystemRights)0x50000000;
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                var sid = rule.IdentityReference as SecurityIdentifier;
                if (rule.AccessControlType == AccessControlType.Allow && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 && (sid == null || !TrustedAccount(sid)) && (rule.FileSystemRights & unsafeRights) != 0)
                    throw new InvalidOperationException("组件或数据路径权限不安全，非管理员账户可以修改：" + path);
            }
        }

        private static bool TrustedAccount(SecurityIdentifier sid)
        {
            return sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || sid.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
                sid.Value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
        }

        private static byte[] TunnelProtect(byte[] data, string description)
        {
            GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                var input = new DataBlob { Size = data.Length, Data = pin.AddrOfPinnedObject() };
                DataBlob output;
                // LocalMachine so that the SYSTEM tunnel service can decrypt what the window wrote.
                if (!CryptProtectData(ref input, description, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x1 | 0x4, out output)) throw new Win32Exception();
                try
                {
                    byte[] result = new byte[output.Size];
                    Marshal.Copy(output.Data, result, 0, output.Size);
                    return result;
                }
                finally { LocalFree(output.Data); }
            }
            finally { pin.Free(); }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DataBlob { public int Size; public IntPtr Data; }

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CryptProtectData(ref DataBlob input, string description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);
        [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr LoadLibraryEx(string path, IntPtr file, int flags);
        [DllImport("wireguard.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr WireGuardOpenAdapter(string name);
        [DllImport("wireguard.dll")] private static extern void WireGuardCloseAdapter(IntPtr adapter);
        [DllImport("wireguard.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool WireGuardGetConfiguration(IntPtr adapter, [Out] byte[] configuration, ref int bytes);
    }
}
