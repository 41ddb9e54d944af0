/*
 * Installs, checks and configures a process-routing engine kept in a fixed folder under Program
 * Files. A SHA-256 manifest embedded in the assembly drives everything: Manifest parses it,
 * VerifyPayload checks a folder against it, and EnsureRuntime copies the bundled payload through a
 * staging folder when that check fails. GetSetupIssue reports the first problem it finds, or an
 * empty string when there is none. The two validation methods filter the user's chosen
 * executables, and Configuration turns them into the engine's JSON settings with a local SOCKS5
 * endpoint. The ACL helpers give created folders and files owner and access rules built from
 * scratch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace ZaldeVia
{
    internal static class ProcessRouting
    {
        /// <summary>
        /// Fixed install location. Its parent folder is created by EnsureRuntime, and the staging
        /// and backup folders are built next to it by adding suffixes to this path.
        /// </summary>
        public static readonly string EngineDirectory = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ProgramFiles), "ZaldeVia", "ProcessEngine");
        /// <summary>
        /// User-facing text that describes the limits of process routing. Its content is not used
        /// anywhere in this class.
        /// </summary>
        public const string Limitations =
            "优先游戏程序，其次游戏目标和可选韩国网段；公网 DNS 经隧道。" +
            "选中程序及命中国家规则的 IPv6 暂停。规则变更后重启游戏。";

        /// <summary>
        /// True when a device driver service named ndisrd is registered. Each ServiceController is
        /// disposed as the loop moves past it.
        /// </summary>
        public static bool DriverInstalled
        {
            get
            {
                foreach (ServiceController service in ServiceController.GetDevices())
                {
                    using (service)
                    {
                        if (service.ServiceName.Equals("ndisrd", StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Checks run in a fixed order (payload hashes, then the driver, then the routing service's
        /// firewall state), and the first failure's message is returned.
        /// </summary>
        public static string GetSetupIssue()
        {
            try { VerifyPayload(EngineDirectory); }
            catch (Exception ex) { return ex.Message; }
            if (!DriverInstalled) return "尚未安装进程分流驱动，请运行安装进程组件脚本后重试。";
            string fw = ProcessFirewall.GetIssue(Path.Combine(EngineDirectory, "ZaldeVia.RoutingService.exe"));
            if (fw != "") return fw;
            return "";
        }

        /// <summary>
        /// Each manifest line holds 64 hex digits, one space, an optional '*', and a relative path.
        /// For example, a 64-digit hash followed by " *bin/a.dll" becomes the key "bin\a.dll"
        /// mapped to that hash. Keys are compared case-insensitively.
        /// </summary>
        private static Dictionary<string, string> Manifest()
        {
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                "ProcessRuntime.sha256"))
            {
                if (stream == null) throw new InvalidOperationException("发布包缺少进程组件完整性清单。");
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        int split = line.IndexOf(' ');
                        // The first space must sit exactly at index 64, so a hash that is shorter
                        // or longer than 64 characters, or that contains a non-hex character,
                        // rejects the whole manifest.
                        if (split != 64 || line.Take(64).Any(c => !Uri.IsHexDigit(c)))
                            throw new InvalidOperationException("进程组件清单格式无效。");
                        string path = line.Substring(split).Trim().TrimStart('*').Replace('/', Path.DirectorySeparatorChar);
                        // Rejects empty, rooted, "." or "..", drive-qualified (':') and duplicate
                        // paths, so every key stays relative to whichever folder it is later
                        // combined with.
                        if (path.Length == 0 || Path.IsPathRooted(path) ||
                            path.Split(new[]{'\\', '/'}).Any(x => x == ".." || x == ".") ||
                            path.IndexOf(':') >= 0 || files.ContainsKey(path))
                            throw new InvalidOperationException("进程组件清单路径无效。");
                        files.Add(path, line.Substring(0, 64));
                    }
                }
            }
            // The manifest is accepted only if it lists the engine executable at the folder root.
            if (!files.ContainsKey("ProxiFyre.exe"))
                throw new InvalidOperationException("发布清单缺少进程分流引擎。");
            return files;
        }

        /// <summary>
        /// Security for created folders. SetAccessRuleProtection(true, false) drops all inherited
        /// rules, so only the entries below apply, and they inherit to subfolders and files.
        /// </summary>
        private static DirectorySecurity FolderSecurity()
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            foreach (WellKnownSidType sid in new[]{ WellKnownSidType.LocalSystemSid,
                WellKnownSidType.BuiltinAdministratorsSid })
            {
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                    FileSystemRights.FullControl, InheritanceFlags.ContainerInherit |
                    InheritanceFlags.ObjectInherit, PropagationFlags.None,
                    AccessControlType.Allow));
            }
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit |
                InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow));
            // S-1-3-4 is the well-known Owner Rights SID. Granting it only ReadPermissions limits
            // what the owner's implicit rights allow.
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier("S-1-3-4"), FileSystemRights.ReadPermissions,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            return security;
        }

        /// <summary>
        /// The file-level counterpart of FolderSecurity, without inheritance flags or the Owner
        /// Rights entry.
        /// </summary>
        internal static FileSecurity PayloadFileSecurity()
        {
            var security = new FileSecurity();
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(new SecurityIdentifier(
                WellKnownSidType.BuiltinAdministratorsSid, null));
            foreach (WellKnownSidType sid in new[]{ WellKnownSidType.LocalSystemSid,
                WellKnownSidType.BuiltinAdministratorsSid })
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                    AccessControlType.Allow));
            }
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.ReadAndExecute, AccessControlType.Allow));
            return security;
        }

        public static void EnsureRuntime()
        {
            // Fast path: if the installed folder already verifies, only the firewall rule is
            // ensured and nothing is copied. Verification failures fall through to a reinstall,
            // while other exceptions propagate.
            if (Directory.Exists(EngineDirectory))
            {
                EmbeddedWireGuard.EnsureTrustedPath(EngineDirectory);
                bool valid = false;
                try { VerifyPayload(EngineDirectory); valid = true; }
                catch (InvalidOperationException) { }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                if (valid)
                {
                    ProcessFirewall.Ensure(Path.Combine(EngineDirectory, "ZaldeVia.RoutingService.exe"));
                    return;
                }
            }
            // A reinstall needs administrator rights, and it refuses to run while the engine or
            // its services are active, because their files would be replaced.
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
                throw new InvalidOperationException("安装进程分流组件需要管理员授权。");
            if (EngineActive()) throw new InvalidOperationException("请先停止进程分流组件，再安装或修复组件。");
            Dictionary<string, string> files = Manifest();
            string runtimeRoot = Path.GetDirectoryName(EngineDirectory);
            // The parent folder gets the restricted security only when this code creates it, but
            // an existing parent must still pass EnsureTrustedPath.
            if (!Directory.Exists(runtimeRoot)) Directory.CreateDirectory(runtimeRoot, FolderSecurity());
            EmbeddedWireGuard.EnsureTrustedPath(runtimeRoot);
            // A random suffix gives each attempt a fresh staging folder next to the final one, so
            // the later Directory.Move stays on the same volume.
            string staging = EngineDirectory + ".stage-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(staging, FolderSecurity());
            EmbeddedWireGuard.EnsureTrustedPath(staging);
            string sourceRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "process", "payload");
            foreach (var item in files)
            {
                string source = Path.Combine(sourceRoot, item.Key);
                string target = Path.GetFullPath(Path.Combine(staging, item.Key));
                // A second containment check is made on the resolved full path, so a key can never
                // write outside the staging folder.
                if (!target.StartsWith(staging + "\\", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("进程组件路径越界。");
                string targetDirectory = Path.GetDirectoryName(target);
                if (!Directory.Exists(targetDirectory)) Directory.CreateDirectory(targetDirectory, FolderSecurity());
                EmbeddedWireGuard.EnsureTrustedPath(targetDirectory);
                FileSecurity fileSecurity = PayloadFileSecurity();
                // The source is opened once with FileShare.Read, and the same handle is hashed and
                // then copied. The bytes written are therefore the bytes that were checked.
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (var sha = SHA256.Create())
                    {
                        if (!BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "")
                            .Equals(item.Value, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("发布包中的进程组件校验失败。");
                    }
                    // Hashing leaves the stream at its end. Without this rewind, CopyTo would
                    // write an empty file.
                    input.Position = 0L;
                    // CreateNew fails if the target already exists, and the file is created with
                    // PayloadFileSecurity rather than inheriting from the folder.
                    using (var output = new FileStream(target, FileMode.CreateNew, FileSystemRights.Write,
                        FileShare.None, 8192, FileOptions.None, fileSecurity))
                    {
                        input.CopyTo(output);
                        // Flush(true) forces the data to disk before the folder is verified and
                        // swapped into place.
                        output.Flush(true);
                    }
                }
            }
            // The staging folder must pass the same full check as an installed one, including the
            // scan for unlisted binaries, before it replaces anything.
            VerifyPayload(staging);
            string backup = null;
            // Any existing installation is moved aside rather than deleted. If the swap fails, it
            // is moved back as long as nothing has taken the target name.
            if (Directory.Exists(EngineDirectory))
            {
                backup = EngineDirectory + ".previous-" + Guid.NewGuid().ToString("N");
                Directory.Move(EngineDirectory, backup);
            }
            try { Directory.Move(staging, EngineDirectory); }
            catch { if (backup != null && !Directory.Exists(EngineDirectory)) Directory.Move(backup, EngineDirectory); throw; }
            // After the move, the installed folder is verified again and then the routing
            // service's firewall rule is ensured.
            VerifyPayload(EngineDirectory);
            ProcessFirewall.Ensure(Path.Combine(EngineDirectory, "ZaldeVia.RoutingService.exe"));
        }

        /// <summary>
        /// True if any process with either engine name is running, or either named service is in
        /// any state other than Stopped. Paused and pending states count as active.
        /// </summary>
        internal static bool EngineActive()
        {
            Process[] running = Process.GetProcessesByName("ProxiFyre")
                .Concat(Process.GetProcessesByName("ZaldeVia.RoutingService"))
                .ToArray();
            bool seen = running.Length > 0;
            foreach (Process process in running) process.Dispose();
            if (seen) return true;
            foreach (ServiceController service in ServiceController.GetServices())
            {
                using (service)
                {
                    if ((service.ServiceName.Equals("ProxiFyreService", StringComparison.OrdinalIgnoreCase) ||
                         service.ServiceName.Equals("ZaldeViaRouting", StringComparison.OrdinalIgnoreCase)) &&
                        service.Status != ServiceControllerStatus.Stopped)
                        seen = true;
                }
            }
            return seen;
        }

        /// <summary>
        /// Each entry must be a rooted drive path such as "C:\a.exe", contain no wildcards, quotes,
        /// line breaks or NUL, and not start with "\\". A single bad entry rejects the whole list.
        /// </summary>
        public static string[] ValidateApplications(IEnumerable<string> paths, bool requireFiles)
        {
            if (paths == null) throw new InvalidOperationException("请先添加要使用隧道的程序。");
            var checkedPaths = new List<string>();
            foreach (string raw in paths)
            {
                if (string.IsNullOrWhiteSpace(raw) || raw.IndexOfAny(new[]{'*','?','\r','\n','\0','"'}) >= 0 || raw.StartsWith("\\\\", StringComparison.Ordinal))
                    throw new InvalidOperationException("程序规则必须是本机 .exe 的完整路径，不能使用通配符或全部程序规则。");
                // Requires a drive letter followed by ':'. The length of at least 4 means
                // something must follow "C:\".
                if (!Path.IsPathRooted(raw) || raw.Length < 4 || raw[1] != ':')
                    throw new InvalidOperationException("请选择程序的完整路径。");
                string path = Path.GetFullPath(raw);
                if (!Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                    requireFiles && !File.Exists(path))
                    throw new InvalidOperationException("未找到程序，请重新选择 .exe 文件。");
                string name = Path.GetFileNameWithoutExtension(path);
                // Matched against the file name without ".exe", case-insensitively. These are
                // remote-control tools and the tunnel's own components, which must stay on a
                // direct connection.
                string[] blocked = { "todesk", "awesun", "sunloginclient", "gameviewer", "mstsc",
                    "wireguard", "proxifyre", "elvivel1.0", "elvivel", "ZaldeVia.Launcher",
                    "ZaldeVia.RoutingService", "ZaldeVia.Service" };
                if (blocked.Contains(name, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidOperationException("远控软件和隧道组件必须保持直连，不能加入游戏分流列表。");
                // Duplicates are dropped case-insensitively before counting. Thirty-two distinct
                // paths pass, the 33rd throws, and repeated entries never count toward the limit.
                if (!checkedPaths.Contains(path, StringComparer.OrdinalIgnoreCase)) checkedPaths.Add(path);
                if (checkedPaths.Count > 32) throw new InvalidOperationException("一次最多选择 32 个程序。");
            }
            // An input with no entries, or null input, yields the same "add a program first"
            // error.
            if (checkedPaths.Count == 0) throw new InvalidOperationException("请先添加要使用隧道的程序。");
            return checkedPaths.ToArray();
        }

        internal static string Json(string value)
        {
            var builder = new StringBuilder("\"");
            foreach (char c in value ?? "")
            {
                if (c == '"' || c == '\\') builder.Append('\\').Append(c);
                else if (c < ' ') builder.AppendFormat(CultureInfo.InvariantCulture, "\\u{0:x4}", (int)c);
                else builder.Append(c);
            }
            return builder.Append('"').ToString();
        }

        internal static string Configuration(string[] paths, int port, string username, string password)
        {
            // The port must lie in 1–65535 because it is written directly into the endpoint
            // string.
            if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException("port");
            paths = ValidateEngineApplications(paths, false);
            string apps = string.Join(",", paths.Select(Json));
            return "{\"logLevel\":\"Info\",\"bypassLan\":true,\"proxies\":[{\"appNames\":[" + apps +
                "],\"socks5ProxyEndpoint\":\"127.0.0.1:" + port +
                "\",\"username\":" + Json(username) + ",\"password\":" + Json(password) +
                ",\"socks5Transport\":\"TCP\",\"supportedProtocols\":[\"TCP\",\"UDP\"]," +
                "\"supportedAddressFamilies\":[\"IPv4\"]}],\"excludes\":[\"ProxiFyre.exe\",\"ZaldeVia.Service.exe\",\"elvivel1.0.exe\",\"wireguard.exe\",\"ToDesk.exe\",\"SunloginClient.exe\",\"AweSun.exe\",\"GameViewer.exe\",\"mstsc.exe\"]}";
        }

        /// <summary>
        /// The probe executable inside the engine folder is taken out before general validation and
        /// added back last. It therefore avoids the blocked-name and count checks, and with
        /// requireFiles it must exist.
        /// </summary>
        internal static string[] ValidateEngineApplications(IEnumerable<string> paths, bool requireFiles)
        {
            string probe = Path.Combine(EngineDirectory, "ZaldeVia.ProcessProbe.exe");
            var values = paths.ToArray();
            bool selected = values.Any(path => string.Equals(path, probe, StringComparison.OrdinalIgnoreCase));
            string[] checkedPaths = ValidateApplications(values.Where(path => !string.Equals(
                path, probe, StringComparison.OrdinalIgnoreCase)), requireFiles);
            // If the probe was the only entry, ValidateApplications has already thrown because no
            // program was left.
            if (!selected) return checkedPaths;
            if (requireFiles && !File.Exists(probe))
                throw new InvalidOperationException("缺少连接检查组件，请更新完整发布包。");
            return checkedPaths.Concat(new[] { probe }).ToArray();
        }

        /// <summary>
        /// Both directions are checked: every manifest entry must exist with a matching hash, and
        /// every .exe, .dll or .config under the folder must be one of those verified entries.
        /// </summary>
        internal static void VerifyPayload(string directory)
        {
            EmbeddedWireGuard.EnsureTrustedPath(directory);
            Dictionary<string, string> files = Manifest();
            var actual = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in files)
            {
                string hash = item.Value;
                string relative = item.Key;
                // Keys from Manifest already passed these checks. They are repeated here before a
                // key is combined with the directory.
                if (relative.Length == 0 || Path.IsPathRooted(relative) || relative.Split(new[]{'\\','/'}).Any(x => x == ".."))
                    throw new InvalidOperationException("进程组件清单路径无效。");
                string path = Path.GetFullPath(Path.Combine(directory, relative));
                // Appending a backslash to the trimmed folder path makes "C:\x\Engine2" fail the
                // prefix test against "C:\x\Engine".
                if (!path.StartsWith(Path.GetFullPath(directory).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("组件清单超出安装目录。");
                EmbeddedWireGuard.EnsureTrustedPath(path);
                using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path))
                {
                    if (!BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "")
                        .Equals(hash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("进程分流组件校验失败，请重新安装完整发布包。");
                }
                // The set collects the full paths of verified files for the scan of unlisted files
                // that follows.
                actual.Add(path);
            }
            if (!actual.Contains(Path.Combine(directory, "ProxiFyre.exe")))
                throw new InvalidOperationException("清单中缺少进程分流引擎。");
            // Subfolders are scanned recursively, and only the three extensions above are checked.
            // Files with any other extension may exist without a manifest entry.
            foreach (string path in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
            {
                string ext = Path.GetExtension(path);
                if (string.Equals(path, Assembly.GetExecutingAssembly().Location, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(path, Path.Combine(EngineDirectory, "ZaldeVia.RoutingService.exe"), StringComparison.OrdinalIgnoreCase)) continue;
                if ((ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                     ext.Equals(".dll", StringComparison.OrdinalIgnoreCase) ||
                     ext.Equals(".config", StringComparison.OrdinalIgnoreCase)) && !actual.Contains(path))
                    throw new InvalidOperationException("进程组件目录中存在未验证的可执行文件。");
            }
        }
    }
}
