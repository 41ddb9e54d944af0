/*
 * Loads, checks, downloads and installs the IP-range rule snapshot used for routing, and holds
 * small helpers for the routing service: non-blocking socket send and receive loops, a runtime
 * version check, DNS snapshot comparison, status publishing, log tail reading, recovery
 * validation, and the XML session request and status files. Rule data is accepted only through a
 * manifest whose SHA-256 must equal an approved hash, and that manifest in turn fixes the hash of
 * each of the three rule files. LoadSnapshot reads an installed directory. UpdateSnapshot
 * downloads the manifest and the files over HTTPS, checks them in memory and passes them to
 * InstallApprovedSnapshot, which writes a sibling stage directory, reloads it from disk and swaps
 * it into place. Session request and status objects pass through RoutingServiceFiles as XML,
 * written by replacing the whole file, under a directory whose ACL is set when it is created.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Runtime.Serialization.Json;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;

namespace ZaldeVia
{
    /// <summary>
    /// Every entry point checks the approved manifest hash and each file hash before any rule text
    /// is parsed or returned.
    /// </summary>
    internal static class RoutingPolicy
    {
        /// <summary>
        /// The exact set of file names a manifest must list, each once; ParseManifest rejects any
        /// other name, so no other path is ever read or downloaded.
        /// </summary>
        private static readonly string[] RuleFiles = {"kr.txt", "seoul-cloud.txt", "snapshot.meta"};
        public const string SnapshotVersion = "20261101-kr-20261012-cloud-20261031";
        /// <summary>
        /// The approved manifest hash used by the one-argument LoadSnapshot overload.
        /// </summary>
        public const string PinnedManifestSha256 = "5fd2e8215d1c8097bc4f03917308e8302443becc266a3a26595c23eb8e6aa7a2";
        /// <summary>
        /// Serializes downloads, because Download changes the process-wide
        /// ServicePointManager.SecurityProtocol and restores it afterwards.
        /// </summary>
        private static readonly object UpdateGate = new object();
        /// <summary>
        /// The 8 MiB limit for the two CIDR files; the manifest and snapshot.meta are held to 64
        /// KiB instead.
        /// </summary>
        public const int MaximumDownloadBytes = 8 * 1024 * 1024;

        public static PolicySnapshot LoadSnapshot(string directory)
        {
            return LoadSnapshot(directory, PinnedManifestSha256);
        }

        /// <summary>
        /// Reads the manifest with a 64 KiB limit, checks it against the approved hash, then reads
        /// each listed file through ReadBounded with that file's own size limit.
        /// </summary>
        public static PolicySnapshot LoadSnapshot(string directory, string approvedManifestHash)
        {
            ValidateHash(approvedManifestHash);
            RejectReparse(directory);
            var manifest = ReadBounded(Path.Combine(directory, "manifest.sha256"), 64 * 1024);
            var entries = ParseManifest(manifest, approvedManifestHash);
            return LoadValidatedSnapshot(entries, name => ReadBounded(
                Path.Combine(directory, name),
                name == "snapshot.meta" ? 64 * 1024 : MaximumDownloadBytes));
        }

        /// <summary>
        /// The read delegate lets a caller supply the bytes; every listed file is re-hashed here,
        /// so the delegate's source doesn't need to be trusted.
        /// </summary>
        internal static PolicySnapshot LoadValidatedSnapshot(
            IDictionary<string, string> entries, Func<string, byte[]> read)
        {
            var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var item in entries) {
                var bytes = read(item.Key);
                // A null result, an oversized file or a hash mismatch on any single file rejects
                // the whole snapshot.
                if (bytes == null || bytes.Length > (item.Key == "snapshot.meta" ? 65536 : MaximumDownloadBytes) ||
                    !Hash(bytes).Equals(item.Value, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("规则数据校验失败：" + item.Key);
                }
                // Stores a copy, so later changes to the array the delegate returned cannot alter
                // data that has already been checked.
                files.Add(item.Key, (byte[])bytes.Clone());
            }
            // The strict decoder throws on invalid UTF-8; the indexers below expect entries to
            // contain all three names, which ParseManifest ensures.
            var meta = new UTF8Encoding(false, true).GetString(files["snapshot.meta"]).Split('\n');
            var version = meta.FirstOrDefault(x => x.StartsWith("version=", StringComparison.Ordinal));
            // "version=" is 8 characters, so at least 9 are needed for a non-empty value. For
            // "version=abc\r" the length is 12, and Substring(8).Trim() yields "abc" because the
            // split on '\n' leaves the '\r' behind.
            if (version == null || version.Length < 9 || version.Length > 160) {
                throw new InvalidDataException("规则版本信息无效。");
            }
            return new PolicySnapshot(version.Substring(8).Trim(),
                ParseCidrFile(files["kr.txt"]), ParseCidrFile(files["seoul-cloud.txt"]));
        }

        /// <summary>
        /// Builds a flat list of range strings from the country set, the cloud set, or both; with
        /// both flags false the result is empty.
        /// </summary>
        public static CidrSnapshot ExportCidrSnapshot(
            PolicySnapshot snapshot, bool includeCountry, bool includeCloud)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            var v4 = new List<Cidr4>();
            var v6 = new List<Cidr6>();
            if (includeCountry) { v4.AddRange(snapshot.Country4); v6.AddRange(snapshot.Country6); }
            if (includeCloud) { v4.AddRange(snapshot.Cloud4); v6.AddRange(snapshot.Cloud6); }
            // IPv4 ranges go through Cidr4.Normalize, while IPv6 ranges are only deduplicated by
            // their text and sorted ordinally.
            return new CidrSnapshot(snapshot.Version,
                Cidr4.Normalize(v4).Select(x => x.ToString()),
                v6.Select(x => x.ToString()).Distinct(StringComparer.Ordinal)
                    .OrderBy(x => x, StringComparer.Ordinal));
        }

        /// <summary>
        /// Each observed game target address becomes a single-host /32 string, duplicates removed,
        /// first-seen order kept.
        /// </summary>
        public static string[] ExportObservedGameCidrs(PolicySnapshot snapshot)
        {
            return snapshot.GameTargets
                .Select(x => x.Address + "/32")
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Returns the canonical text of every accepted range. Blank lines and lines starting with
        /// '#' are skipped, and any other bad line rejects the whole file.
        /// </summary>
        internal static string[] ParseCidrFile(byte[] bytes)
        {
            if (bytes == null || bytes.Length > MaximumDownloadBytes) {
                throw new InvalidDataException("规则文件过大。");
            }
            string text;
            try {
                // A leading byte-order mark is stripped after strict decoding, so files with or
                // without one parse alike.
                text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
            } catch (DecoderFallbackException ex) {
                throw new InvalidDataException("规则文件必须使用有效 UTF-8。", ex);
            }
            var values = new List<string>();
            foreach (var line in text.Split('\n')) {
                var t = line.Trim();
                if (t.Length == 0 || t.StartsWith("#", StringComparison.Ordinal)) continue;
                if (t.Length > 160 || t.Any(char.IsWhiteSpace) || values.Count >= 200000) {
                    throw new InvalidDataException("规则行格式或数量无效。");
                }
                try {
                    // A colon marks IPv6; anything else is parsed as IPv4.
                    if (t.Contains(':')) {
                        var cidr6 = Cidr6.Parse(t);
                        var start = IPAddress.Parse(cidr6.ToString().Split('/')[0]);
                        // The range must start inside 2000::/3 and have a prefix of at least /12,
                        // so /8 or the link-local fe80::/10 both fail.
                        if (cidr6.PrefixLength < 12 || !Cidr6.Parse("2000::/3").Contains(start)) {
                            throw new FormatException("IPv6 rule is not public unicast.");
                        }
                        values.Add(cidr6.ToString());
                    } else {
                        var cidr4 = Cidr4.Parse(t);
                        if (cidr4.PrefixLength < 8 || OverlapsReserved(cidr4)) {
                            throw new FormatException("IPv4 rule overlaps non-public space.");
                        }
                        values.Add(cidr4.ToString());
                    }
                } catch (FormatException ex) {
                    throw new InvalidDataException("规则包含无效或非公网 CIDR。", ex);
                }
            }
            // A file holding only IPv6 ranges is rejected.
            if (!values.Any(x => !x.Contains(':'))) {
                throw new InvalidDataException("规则必须包含有效 IPv4 目的网段。");
            }
            // Distinct keeps the first occurrence, so the output order follows the file.
            return values.Distinct(StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Returns true if the range shares even one address with any listed non-public IPv4 block.
        /// </summary>
        private static bool OverlapsReserved(Cidr4 value)
        {
            string[] reservedCidrs = new string[] {
                "0.0.0.0/8","10.0.0.0/8","100.64.0.0/10","127.0.0.0/8","169.254.0.0/16",
                "172.16.0.0/12","192.0.0.0/24","192.0.2.0/24","192.168.0.0/16","198.18.0.0/15",
                "198.51.100.0/24","203.0.113.0/24","224.0.0.0/3"
            };
            foreach (var entry in reservedCidrs) {
                var reserved = Cidr4.Parse(entry);
                // Standard inclusive-interval intersection: two ranges overlap when each one
                // starts at or before the other one ends.
                if (value.Network <= reserved.LastAddress && reserved.Network <= value.LastAddress) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a map from file name to expected hash. Each non-blank line must be exactly "hash
        /// name", separated by spaces or tabs.
        /// </summary>
        internal static Dictionary<string, string> ParseManifest(byte[] bytes, string approvedHash)
        {
            ValidateHash(approvedHash);
            // The manifest bytes themselves must hash to the approved value; the manifest carries
            // no signature, so this hash is the only thing tying it to an approved release.
            if (bytes == null || bytes.Length > (64 * 1024) ||
                !Hash(bytes).Equals(approvedHash, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("规则清单不符合本版本批准的哈希。");
            }
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            var text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
            foreach (var raw in text.Split('\n')) {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                // Trim also drops a trailing '\r', so CRLF manifests parse the same as LF
                // manifests.
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Unknown names and repeated names are both rejected, so a manifest cannot list
                // one file twice with two hashes.
                if (parts.Length != 2 || !RuleFiles.Contains(parts[1], StringComparer.Ordinal) ||
                    result.ContainsKey(parts[1])) {
                    throw new InvalidDataException("规则清单条目无效。");
                }
                ValidateHash(parts[0]);
                result.Add(parts[1], parts[0]);
            }
            // Together with the duplicate check, this requires every name in RuleFiles to appear
            // exactly once.
            if (result.Count != RuleFiles.Length) {
                throw new InvalidDataException("规则清单不完整。");
            }
            return result;
        }

        internal static string Hash(byte[] bytes)
        {
            using (var sha = SHA256.Create()) {
                // Yields 64 lowercase hex characters; callers compare case-insensitively, so
                // uppercase hashes in a manifest still match.
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Accepts only exactly 64 hex digits in either case; null, empty or shorter input throws.
        /// </summary>
        private static void ValidateHash(string hash)
        {
            if (hash == null || hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c))) {
                throw new InvalidDataException("缺少经过批准的 SHA-256；远端清单并未经过服务器签名。");
            }
        }

        /// <summary>
        /// The size is checked from file metadata before reading, so an oversized file is never
        /// loaded into memory.
        /// </summary>
        private static byte[] ReadBounded(string path, int maximum)
        {
            RejectReparse(path);
            var info = new FileInfo(path);
            // A missing file and an oversized file produce the same error.
            if (!info.Exists || info.Length > maximum) {
                throw new InvalidDataException("规则文件缺失或过大。");
            }
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Walks from the full path up to the root and throws if any existing component, the path
        /// itself included, is a reparse point such as a junction or symbolic link.
        /// </summary>
        private static void RejectReparse(string path)
        {
            var fullName = Path.GetFullPath(path);
            // GetDirectoryName returns null at the root, which ends the loop.
            for (var current = fullName; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
                if (File.Exists(current) || Directory.Exists(current)) {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
                        throw new IOException("规则目录不能包含重解析路径。");
                    }
                }
            }
        }

        /// <summary>
        /// Only an absolute https URI on port 443 with no user info, query or fragment, on the one
        /// fixed host and under the /rules/ path, passes.
        /// </summary>
        internal static void ValidateUpdateUri(Uri source) {
            if (source == null || !source.IsAbsoluteUri || source.Scheme != "https" ||
                !source.IsDefaultPort || !string.IsNullOrEmpty(source.UserInfo) ||
                !string.IsNullOrEmpty(source.Query) || !string.IsNullOrEmpty(source.Fragment) ||
                !source.Host.Equals("rules-update.example", StringComparison.OrdinalIgnoreCase) ||
                !source.AbsolutePath.StartsWith("/rules/", StringComparison.Ordinal)) {
                throw new InvalidOperationException(
                    "规则更新只允许官网 HTTPS /rules/ 地址，且需要预先批准的哈希。");
            }
        }

        /// <summary>
        /// Returns the full body of a 200 response, never more than maximum bytes.
        /// </summary>
        private static byte[] Download(Uri source, int maximum)
        {
            ValidateUpdateUri(source);
            lock (UpdateGate) {
                var previousProtocol = ServicePointManager.SecurityProtocol;
                try {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    var request = (HttpWebRequest)WebRequest.Create(source);
                    // With redirects off, a 3xx response fails the status check, so no request is
                    // sent to a URI that ValidateUpdateUri has not checked.
                    request.AllowAutoRedirect = false;
                    request.Timeout = 15000;
                    request.ReadWriteTimeout = 15000;
                    // A null proxy makes the request connect directly instead of through the
                    // system proxy.
                    request.Proxy = null;
                    // The certificate is accepted only when normal chain and name validation
                    // report no errors.
                    request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate,
                        X509Chain chain, System.Net.Security.SslPolicyErrors errors) {
                        return errors == System.Net.Security.SslPolicyErrors.None;
                    };
                    using (var response = (HttpWebResponse)request.GetResponse()) {
                        // ContentLength is -1 when the server sends none; that passes here, and
                        // the read loop below enforces the limit instead.
                        if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > maximum) {
                            throw new InvalidDataException("规则下载响应无效或过大。");
                        }
                        using (var stream = response.GetResponseStream())
                        using (var output = new MemoryStream()) {
                            var buffer = new byte[8192];
                            int read;
                            // The 30 s total limit is checked only after each read returns; a
                            // single stalled read is bounded by ReadWriteTimeout.
                            var timer = Stopwatch.StartNew();
                            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                                if (timer.ElapsedMilliseconds > 30000) throw new System.TimeoutException("规则下载超时。");
                                // Throws before writing, so the buffer never grows past maximum.
                                if (output.Length + read > maximum) throw new InvalidDataException("规则下载超过大小限制。");
                                output.Write(buffer, 0, read);
                            }
                            return output.ToArray();
                        }
                    }
                } finally {
                    // Restores the previous protocol setting even when the download throws.
                    ServicePointManager.SecurityProtocol = previousProtocol;
                }
            }
        }

        /// <summary>
        /// Every file is downloaded, hashed and, for the .txt files, parsed before anything on disk
        /// changes; any failure leaves the installed snapshot as it was.
        /// </summary>
        public static PolicySnapshot UpdateSnapshot(
            string directory, Uri manifestUri, string approvedManifestHash)
        {
            ValidateUpdateUri(manifestUri);
            ValidateHash(approvedManifestHash);
            RejectReparse(directory);
            var manifest = Download(manifestUri, 65536);
            var entries = ParseManifest(manifest, approvedManifestHash);
            var staged = new Dictionary<string, byte[]>();
            foreach (var item in entries) {
                var data = Download(new Uri(manifestUri, item.Key),
                    item.Key == "snapshot.meta" ? 65536 : MaximumDownloadBytes);
                if (!Hash(data).Equals(item.Value, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("更新规则的哈希不匹配。");
                }
                // Parsing here only validates; the result is discarded.
                if (item.Key.EndsWith(".txt", StringComparison.Ordinal)) ParseCidrFile(data);
                staged.Add(item.Key, data);
            }
            return InstallApprovedSnapshot(directory, manifest, approvedManifestHash, staged);
        }

        /// <summary>
        /// Re-checks the manifest and payload itself, so a caller holding bytes from any source
        /// still gets only approved data installed.
        /// </summary>
        internal static PolicySnapshot InstallApprovedSnapshot(
            string directory, byte[] manifest, string approvedManifestHash,
            IDictionary<string, byte[]> payload)
        {
            RejectReparse(directory);
            var entries = ParseManifest(manifest, approvedManifestHash);
            foreach (var item in entries) {
                byte[] data;
                if (!payload.TryGetValue(item.Key, out data) || data == null ||
                    data.Length > MaximumDownloadBytes ||
                    !Hash(data).Equals(item.Value, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("候选规则数据不完整或校验失败。");
                }
                // Entries in payload that are not named in the manifest are ignored and never
                // written.
                if (item.Key.EndsWith(".txt", StringComparison.Ordinal)) ParseCidrFile(data);
            }
            // Trimming a trailing separator makes the stage and backup names siblings of the
            // target: "C:\r\" becomes "C:\r", so the stage is "C:\r.stage-…" and not a folder
            // inside the target.
            var target = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            var stage = target + ".stage-" + Guid.NewGuid().ToString("N");
            string backup = null;
            Directory.CreateDirectory(stage);
            foreach (var item in entries) File.WriteAllBytes(Path.Combine(stage, item.Key), payload[item.Key]);
            File.WriteAllBytes(Path.Combine(stage, "manifest.sha256"), manifest);
            // Reloading the written stage from disk checks the bytes as stored, including the 64
            // KiB limit on snapshot.meta, before the live directory is touched.
            var result = LoadSnapshot(stage, approvedManifestHash);
            // The current directory is moved aside under a unique name, not deleted, so it can be
            // restored.
            if (Directory.Exists(target)) {
                backup = target + ".previous-" + Guid.NewGuid().ToString("N");
                Directory.Move(target, backup);
            }
            try {
                Directory.Move(stage, target);
            } catch {
                // Restores the previous directory only when the failed move left no target behind.
                if (backup != null && !Directory.Exists(target)) Directory.Move(backup, target);
                throw;
            }
            return result;
        }
    }

    /// <summary>
    /// Send and receive loops for sockets that may be non-blocking; cancellation is reported as
    /// ObjectDisposedException.
    /// </summary>
    internal static class RelaySocketTransport
    {
        /// <summary>
        /// Returns the byte count from Socket.Receive, which is 0 when the peer shuts down.
        /// Would-block errors wait up to 250 ms for readability and retry, with no overall timeout.
        /// </summary>
        internal static int Receive(Socket socket, byte[] buffer, Func<bool> cancelled) {
            while (true) {
                if (cancelled()) throw new ObjectDisposedException("relay");
                try { return socket.Receive(buffer); }
                catch (SocketException ex) {
                    if (ex.SocketErrorCode != SocketError.WouldBlock &&
                        ex.SocketErrorCode != SocketError.IOPending) throw;
                    socket.Poll(250000, SelectMode.SelectRead);
                }
            }
        }

        /// <summary>
        /// Sends exactly count bytes or throws. The timer is never reset after partial progress, so
        /// the timeout covers the whole buffer, not each chunk.
        /// </summary>
        internal static void Send(Socket socket, byte[] buffer, int count, Func<bool> cancelled) {
            var sent = 0;
            var timer = Stopwatch.StartNew();
            // A SendTimeout of 0, meaning none, falls back to 12 s.
            var timeout = socket.SendTimeout > 0 ? socket.SendTimeout : 12000;
            while (sent < count) {
                if (cancelled()) throw new ObjectDisposedException("relay");
                try {
                    var n = socket.Send(buffer, sent, count - sent, SocketFlags.None);
                    if (n <= 0) throw new EndOfStreamException();
                    sent += n;
                } catch (SocketException ex) {
                    if (ex.SocketErrorCode != SocketError.WouldBlock && ex.SocketErrorCode != SocketError.IOPending) throw;
                    if (timer.ElapsedMilliseconds >= timeout) throw new SocketException((int)SocketError.TimedOut);
                    var remaining = timeout - (int)timer.ElapsedMilliseconds;
                    // Poll takes microseconds: with a 12000 ms timeout and 11900 ms elapsed, 100
                    // ms remain and the wait is 100000 µs; the Max(1, …) keeps the wait from being
                    // zero or negative.
                    socket.Poll(Math.Min(250000, Math.Max(1, remaining) * 1000), SelectMode.SelectWrite);
                }
            }
        }
    }

    internal static class RoutingRuntimeVersion
    {
        internal static string Current
        {
            get { return typeof(RoutingRuntimeVersion).Assembly.GetName().Version.ToString(); }
        }

        /// <summary>
        /// An ordinal match against this assembly's version string; null returns false.
        /// </summary>
        internal static bool IsCurrent(string value)
        {
            return string.Equals(value, Current, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// One adapter's DNS state, used to detect when the adapter, source address or server list has
    /// changed.
    /// </summary>
    internal sealed class PhysicalDnsSnapshot
    {
        internal readonly int Index;
        internal readonly string Adapter;
        internal readonly IPAddress Source;
        internal readonly IPAddress[] Servers;

        internal PhysicalDnsSnapshot(int index, string adapter, IPAddress source,
            IEnumerable<IPAddress> servers) {
            Index = index; Adapter = adapter; Source = source;
            // A null server list becomes empty, null entries are dropped, and Distinct keeps
            // first-seen order.
            Servers = (servers ?? Enumerable.Empty<IPAddress>()).Where(ip => ip != null).Distinct().ToArray();
        }

        /// <summary>
        /// Order-sensitive: the same servers listed in a different order count as a change.
        /// </summary>
        internal bool SameAs(PhysicalDnsSnapshot other) {
            return other != null && Index == other.Index && Adapter == other.Adapter &&
                Source.Equals(other.Source) && Servers.SequenceEqual(other.Servers);
        }
    }

    internal static class RoutingStatusPublisher
    {
        /// <summary>
        /// Only IO and access errors become false; any other exception from write propagates.
        /// </summary>
        internal static bool TryPublish(Action write) {
            try { write(); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }

    /// <summary>
    /// Returns up to the last 120 lines of the health logs, or an empty string when the logs can't
    /// be read or checked.
    /// </summary>
    internal static class RoutingDiagnosticReader
    {
        internal static string Recent() {
            try {
            EmbeddedWireGuard.EnsureTrustedPath(RoutingServiceFiles.DirectoryPath);
            var lines = new List<string>();
            // The previous log is read first, so lines come out oldest first across the log
            // rotation.
            foreach (var name in new[] { "health-events.previous.log", "health-events.log" }) {
                var path = Path.Combine(RoutingServiceFiles.DirectoryPath, name);
                if (!File.Exists(path)) continue;
                EmbeddedWireGuard.EnsureTrustedPath(path);
                // An oversized log is skipped whole, and lines above LogLineLimit are dropped one
                // by one.
                if (new FileInfo(path).Length > RoutingWindowsService.LogFileLimit) continue;
                // Sharing ReadWrite and Delete lets the service keep appending to or rotating the
                // log while it is read.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream)) {
                    string line;
                    while ((line = reader.ReadLine()) != null) {
                        if (line.Length <= RoutingWindowsService.LogLineLimit) lines.Add(line);
                    }
                }
            }
            return string.Join(Environment.NewLine, lines.Skip(Math.Max(0, lines.Count - 120)));
            } catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
            catch (InvalidOperationException) { return ""; }
        }
    }

    internal static class RoutingRecoveryValidation
    {
        /// <summary>
        /// Returns null when both checks pass, or the probe result of a failure that is not
        /// local-critical once local safety has been confirmed. Every other failure runs protect
        /// and rethrows.
        /// </summary>
        internal static ConnectivityProbeResult Run(Action validate, Action ensureLocalSafety, Action protect) {
            try {
                validate();
                ensureLocalSafety();
                return null;
            } catch (ConnectivityProbeException ex) {
                // validate may have thrown before ensureLocalSafety ran, so local safety is
                // checked here before the failure is treated as non-fatal.
                if (!ex.Result.IsLocalCritical) {
                    try { ensureLocalSafety(); }
                    catch { protect(); throw; }
                    return ex.Result;
                }
                // A local-critical probe failure is not recoverable in place, so protect runs and
                // the exception propagates.
                protect();
                throw;
            } catch {
                protect();
                throw;
            }
        }
    }

    /// <summary>
    /// The desired session state that the XML files carry to the service; its public fields are the
    /// serialized form.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1819:PropertiesShouldNotReturnArrays", Justification = "These value objects are the serialized, stable desired-state contract for an elevated local service.")]
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", Justification = "Session.Id is the serialized local 32-hex session identifier, not an abstraction identifier.")]
    public sealed class RoutingSessionRequest
    {
        public string Id;
        public string Profile;
        public string ApplicationJob;
        /// <summary>
        /// XmlSerializer builds instances with the default constructor, so both rule sets stay
        /// enabled when their elements are missing from the XML.
        /// </summary>
        public bool Korea = true;
        public bool SeoulCloud = true;
        public List<string> Applications = new List<string>();
    }

    /// <summary>
    /// The session state the service reports, stored as XML in StatusPath.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1819:PropertiesShouldNotReturnArrays", Justification = "These value objects are the serialized, stable desired-state contract for an elevated local service.")]
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", Justification = "Session.Id is the serialized local 32-hex session identifier, not an abstraction identifier.")]
    public sealed class RoutingSessionStatus
    {
        public string Id;
        public string Profile;
        public string Phase;
        public string Message;
        public string Exit;
        public string Rules;
        public string ApplicationJob;
        public string BackendVersion;
        public int DestinationRules;
        public int Applications;
        public int RecoveryAttempts;
        public int ProbeFailures;
        public string HealthCode;
        public long UpdatedUtc;
        public long LastHealthUtc;
        public long RecoveryAfterUtc;
    }

    /// <summary>
    /// Paths and XML read/write helpers for the session files under the service data directory.
    /// </summary>
    internal static class RoutingServiceFiles
    {
        internal static readonly string DirectoryPath = Path.Combine(EmbeddedWireGuard.DataDir, "RoutingSession");
        internal static string RequestPath { get { return Path.Combine(DirectoryPath, "request.xml"); } }
        internal static string StatusPath { get { return Path.Combine(DirectoryPath, "status.xml"); } }

        /// <summary>
        /// The ACL is applied only when the directory is created; an existing directory is left as
        /// it is and then passed to EnsureTrustedPath.
        /// </summary>
        internal static void EnsureDirectory() {
            EmbeddedWireGuard.RejectReparsePath(DirectoryPath);
            var security = new DirectorySecurity();
            // Turns off inheritance from the parent and drops inherited rules, so only the two
            // entries added below apply.
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid }) {
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                    FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            }
            if (!Directory.Exists(DirectoryPath)) Directory.CreateDirectory(DirectoryPath, security);
            EmbeddedWireGuard.EnsureTrustedPath(EmbeddedWireGuard.DataDir);
            EmbeddedWireGuard.EnsureTrustedPath(DirectoryPath);
        }

        /// <summary>
        /// Serializes to a uniquely named temp file beside the target, then swaps it in, so readers
        /// never see a partly written file.
        /// </summary>
        internal static void Write<T>(string path, T value) {
            EnsureDirectory();
            EmbeddedWireGuard.RejectReparsePath(path);
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // CreateNew fails instead of overwriting if a file with that name already exists.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    new System.Xml.Serialization.XmlSerializer(typeof(T)).Serialize(stream, value);
                    // Flush(true) writes the data to disk before the file is swapped in.
                    stream.Flush(true);
                }
                EmbeddedWireGuard.EnsureTrustedPath(temp);
                // File.Replace swaps in the new file over an existing target; Move is used for the
                // first write.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            } finally {
                // Removes the temp file if the replace or move did not consume it, for example
                // after a serialization failure.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Both the directory and the file are checked before reading; files over 128 KiB are
        /// refused.
        /// </summary>
        internal static T Read<T>(string path) {
            EmbeddedWireGuard.EnsureTrustedPath(DirectoryPath);
            EmbeddedWireGuard.EnsureTrustedPath(path);
            if (new FileInfo(path).Length > 131072) throw new InvalidOperationException("后台会话文件过大。");
            // DTDs are prohibited, no external resolver is used and the document is capped at
            // 131072 characters, matching the byte limit above.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = System.Xml.XmlReader.Create(stream,
                new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                    XmlResolver = null, MaxCharactersInDocument = 131072 })) {
                return (T)new System.Xml.Serialization.XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
