using System;
using System.IO;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;

namespace ZaldeVia
{
    /// <summary>Outcome of one import shown by the import dialogs.</summary>
    internal sealed class Result
    {
        public bool Ok;
        public string Message = "";
    }

    /// <summary>
    /// The current Windows account's own encrypted copy of a line's configuration, kept so the
    /// window can show, edit and export lines whose original lives in another engine's store.
    /// </summary>
    internal static class ConfigVault
    {
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaldeVia", "Vault");
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Names can be long or non-ASCII, so the file is named after a hash of the upper-cased
        /// name (names compare case-insensitively) and the name itself is the DPAPI entropy.
        /// </summary>
        private static string PathOf(string name)
        {
            using (SHA256 sha = SHA256.Create())
                return Path.Combine(Folder, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(name.ToUpperInvariant()))).Replace("-", "") + ".dpapi");
        }

        private static byte[] Entropy(string name) { return Encoding.UTF8.GetBytes("ZaldeVia vault\n" + name.ToUpperInvariant()); }

        public static void Save(string name, string config)
        {
            EmbeddedWireGuard.RejectReparsePath(Folder);
            Directory.CreateDirectory(Folder);
            string target = PathOf(name), temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] plain = Encoding.UTF8.GetBytes(config), cipher = null;
            try
            {
                cipher = ProtectedData.Protect(plain, Entropy(name), DataProtectionScope.CurrentUser);
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(cipher, 0, cipher.Length);
                    output.Flush(true);
                }
                if (File.Exists(target)) File.Replace(temp, target, null);
                else File.Move(temp, target);
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
                if (cipher != null) Array.Clear(cipher, 0, cipher.Length);
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>The exact saved text, or null when this account holds no copy.</summary>
        public static string Read(string name)
        {
            string path = PathOf(name);
            EmbeddedWireGuard.RejectReparsePath(path);
            if (!File.Exists(path)) return null;
            byte[] cipher, plain = null;
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // A stored configuration is at most 64 KiB before encryption.
                if (input.Length > EmbeddedWireGuard.MaximumStoredBytes) throw new InvalidDataException("本机保存的线路配置过大或已损坏。");
                cipher = new byte[(int)input.Length];
                int read = 0, count;
                while (read < cipher.Length && (count = input.Read(cipher, read, cipher.Length - read)) > 0) read += count;
            }
            try { plain = ProtectedData.Unprotect(cipher, Entropy(name), DataProtectionScope.CurrentUser); return StrictUtf8.GetString(plain); }
            finally { Array.Clear(cipher, 0, cipher.Length); if (plain != null) Array.Clear(plain, 0, plain.Length); }
        }

        /// <summary>Runs on cleanup paths, so a missing copy is not an error.</summary>
        public static void Delete(string name)
        {
            string path = PathOf(name);
            EmbeddedWireGuard.RejectReparsePath(path);
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// The peer's public Endpoint, the only part of a configuration that goes into settings.
        /// Several peers: the last one with an endpoint, as Core.ParseDump reports it.
        /// </summary>
        public static string Endpoint(string config)
        {
            string endpoint = "", section = "";
            foreach (string raw in (config ?? "").Split('\n'))
            {
                string line = raw.Split('#')[0].Trim();
                if (line.StartsWith("[")) { section = line.ToLowerInvariant(); continue; }
                int split = line.IndexOf('=');
                if (section == "[peer]" && split > 0 && line.Substring(0, split).Trim().Equals("Endpoint", StringComparison.OrdinalIgnoreCase))
                    endpoint = line.Substring(split + 1).Trim();
            }
            return endpoint;
        }
    }

    /// <summary>Edits and deletions of stored lines, refused while the line is connected.</summary>
    internal static class Management
    {
        /// <summary>Called on the UI thread: one service lookup per engine.</summary>
        public static void EnsureInactive(string name)
        {
            foreach (string service in new[] { EmbeddedWireGuard.ServiceName(name), Core.ServicePrefix + name })
                using (ServiceController sc = Core.FindService(service))
                    if (sc != null && sc.Status != ServiceControllerStatus.Stopped)
                        throw new InvalidOperationException("请先断开线路「" + name + "」，再编辑、迁移或删除。");
        }

        /// <summary>
        /// Invalid text throws before anything is written. Embedded lines are re-encrypted in
        /// place; a legacy line's original belongs to WireGuard, so only this account's copy
        /// changes.
        /// </summary>
        public static void Replace(Profile p, string content)
        {
            Core.ValidateConfig(content);
            EnsureInactive(p.Name);
            if (!EmbeddedWireGuard.IsManaged(p)) { ConfigVault.Save(p.Name, content); return; }
            EmbeddedWireGuard.Store(p.Name, content, true);
            if (EmbeddedWireGuard.Read(p.Name) != content) throw new InvalidOperationException("线路配置保存后校验失败，请重试。");
        }

        /// <summary>Removes the line's tunnel service and every stored copy, so the list no longer shows it.</summary>
        public static void Delete(Profile p)
        {
            EnsureInactive(p.Name);
            if (EmbeddedWireGuard.IsManaged(p)) EmbeddedWireGuard.Delete(p.Name);
            else
            {
                using (ServiceController sc = Core.FindService(Core.ServicePrefix + p.Name))
                {
                    if (sc != null && Core.Run(Core.WireGuardExe, "/uninstalltunnelservice " + Core.Quote(p.Name), 20000).Code != 0)
                        throw new InvalidOperationException("无法删除官方隧道服务。请打开官方客户端查看诊断日志。");
                }
                if (!string.IsNullOrEmpty(p.Path) && File.Exists(p.Path)) File.Delete(p.Path);
            }
            ConfigVault.Delete(p.Name);
        }
    }
}
