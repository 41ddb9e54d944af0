/*
 * Turns a signed update envelope into a checked Release and decides whether to apply it. Verify
 * decodes the JSON envelope, checks the RSA SHA-256 signature over the raw payload bytes, and only
 * then parses and checks the metadata, download URL and validity window. IsNewer compares versions
 * against local UpdateState, VerifyPackage compares a downloaded file's size and hash with the
 * signed values, and Quote builds a quoted command-line argument. UpdateActivity reports whether
 * the routing or tunnel services are active.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ZaldeVia.Updates {
public static class UpdateActivity {
    public static bool ServicesRunning() {
        // Each ServiceController is disposed on every path, including the early return.
        foreach (var service in ServiceController.GetServices()) using (service) {
            // Any WireGuardTunnel$ instance or the ZaldeViaRouting service counts. All other
            // services are skipped.
            if (!service.ServiceName.StartsWith("WireGuardTunnel$", StringComparison.OrdinalIgnoreCase) && service.ServiceName != "ZaldeViaRouting") continue;
            // Any state other than Stopped counts as running, including pending and paused states.
            service.Refresh(); if (service.Status != ServiceControllerStatus.Stopped) return true;
        }
        return false;
    }
}

/// <summary>
/// JavaScriptSerializer maps JSON keys to these field names; versions and timestamps stay strings
/// until Verify checks them.
/// </summary>
public sealed class Release {
    public string product, channel, version, minLauncher, url, sha256, published, expires, notes;
    public long revision, size;
}
public sealed class SignedRelease { public string payload, signature; }
public sealed class UpdateState {
    public string current, previous, pending, failed;
    public long highestRevision;
}
public sealed class FileDigest { public string path, sha256; public long size; }

public static class UpdatePolicy {
    public const string Feed = "https://update-host.example/updates/stable/latest.json", LauncherVersion = "1.0.0.0";
    /// <summary>
    /// 256 MiB is 268,435,456 bytes; Verify rejects larger signed sizes before any download starts.
    /// </summary>
    public const long MaxPackage = 256L * 1024 * 1024, MaxExpanded = 768L * 1024 * 1024;
    public static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ZaldeVia", "Client"); } }
    public static string Launcher { get { return Path.Combine(Root, "ZaldeVia.Launcher.exe"); } }
    public static string StatePath { get { return Path.Combine(Root, "state.json"); } }
    public static string VersionPath(string version) { ParseVersion(version); return Path.Combine(Root, "versions", version); }
    public static string Json(object value) { return new JavaScriptSerializer().Serialize(value); }
    public static T ReadJson<T>(string text) {
        // Length is checked before deserializing, and RecursionLimit 12 bounds how deeply nested
        // JSON can go.
        if (text == null || text.Length > UpdateFiles.MaxMetadata) throw new InvalidDataException("更新信息过大。");
        return new JavaScriptSerializer { MaxJsonLength = UpdateFiles.MaxMetadata, RecursionLimit = 12 }.Deserialize<T>(text);
    }
    public static Version ParseVersion(string value) {
        // \A and \z anchor the whole string, so no trailing newline or extra part is allowed; five
        // digits per part stay within Version's int range.
        if (value == null || !Regex.IsMatch(value, @"\A[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}\z")) throw new InvalidDataException("更新版本无效。");
        return new Version(value);
    }
    public static Uri DownloadUri(string value) {
        Uri uri;
        // The path pattern allows any digits and dots as the version folder; Verify separately
        // ties that folder to release.version.
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || !uri.IsDefaultPort || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "" || uri.Host != "update-host.example" || !Regex.IsMatch(uri.AbsolutePath, @"\A/updates/releases/[0-9.]+/ZaldeVia-x64\.zip\z")) throw new InvalidDataException("更新下载地址无效。");
        return uri;
    }
    public static string PublicKey() {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("UpdateTrust.xml")) {
            if (stream == null) throw new InvalidDataException("缺少更新验证信息。");
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }
    }
    public static Release Verify(string envelope, string publicKey, DateTime now, bool checkExpiry) {
        var signed = ReadJson<SignedRelease>(envelope);
        if (signed == null || signed.payload == null || signed.signature == null || signed.payload.Length > 100000 || signed.signature.Length > 2048) throw new InvalidDataException("更新签名无效。");
        var payload = Convert.FromBase64String(signed.payload);
        var signature = Convert.FromBase64String(signed.signature);
        using (var rsa = new RSACryptoServiceProvider()) {
            rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey);
            // A key under 3072 bits is refused even when its signature matches.
            if (rsa.KeySize < 3072 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("更新签名验证失败。");
        }
        // The strict decoder throws on invalid UTF-8 instead of substituting characters, so the
        // parsed text is exactly what was signed.
        var release = ReadJson<Release>(new UTF8Encoding(false, true).GetString(payload));
        // The hash must be lowercase hex because Hash returns lowercase and VerifyPackage compares
        // with ordinal !=.
        if (release == null || release.product != "ZaldeVia" || release.channel != "stable" || release.revision < 1 || release.size < 1 || release.size > MaxPackage || !Regex.IsMatch(release.sha256 ?? "", "\\A[0-9a-f]{64}\\z") || release.notes == null || release.notes.Length > 8000) throw new InvalidDataException("更新内容无效。");
        ParseVersion(release.version);
        if (ParseVersion(release.minLauncher) > new Version(LauncherVersion)) throw new InvalidDataException("该更新需要新版启动程序。");
        var uri = DownloadUri(release.url);
        if (!uri.AbsolutePath.StartsWith("/updates/releases/" + release.version + "/", StringComparison.Ordinal)) throw new InvalidDataException("更新地址与版本不一致。");
        DateTime published, expires;
        // With RoundtripKind, only strings ending in "Z" parse as Utc; offsets or no suffix give
        // another Kind and are rejected.
        if (!DateTime.TryParseExact(release.published, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out published) || !DateTime.TryParseExact(release.expires, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires) || published.Kind != DateTimeKind.Utc || expires.Kind != DateTimeKind.Utc || expires <= published) throw new InvalidDataException("更新有效期无效。");
        // Published times may be up to ten minutes ahead of the local clock; expiry exactly at now
        // already counts as expired.
        if (checkExpiry && (published > now.AddMinutes(10) || expires <= now)) throw new InvalidDataException("更新信息已过期或本机时间不正确。");
        return release;
    }
    public static bool IsNewer(Release release, string current, UpdateState state) {
        // A lower revision throws instead of returning false; an equal revision is allowed.
        if (state != null && release.revision < state.highestRevision) throw new InvalidDataException("拒绝过期的更新版本信息。");
        return ParseVersion(release.version) > ParseVersion(current) && (state == null || state.failed != release.version);
    }
    public static string Hash(string path) { using (var stream = File.OpenRead(path)) return Hash(stream); }
    /// <summary>
    /// Produces 64 lowercase hex characters without dashes, the same form Verify requires of
    /// release.sha256.
    /// </summary>
    public static string Hash(Stream stream) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    public static void VerifyPackage(string file, Release release) {
        // The size test runs first, so a file with the wrong length is rejected without being
        // hashed.
        var info = new FileInfo(file); if (!info.Exists || info.Length != release.size || Hash(file) != release.sha256) throw new InvalidDataException("更新文件不完整或校验失败。");
    }
    /// <summary>
    /// Backslashes are counted and written out only when the next character shows their role:
    /// before a quote they are doubled plus one escape, before other characters they stay as they
    /// are, and at the end they are doubled before the closing quote. Example: C:\a b\ becomes
    /// "C:\a b\\".
    /// </summary>
    public static string Quote(string value) {
        var result = new StringBuilder("\""); int slashes = 0;
        foreach (var c in value) {
            if (c == '\\') slashes++; else {
                if (c == '"') { result.Append('\\', slashes * 2 + 1); result.Append(c); } else { result.Append('\\', slashes); result.Append(c); }
                slashes = 0;
            }
        }
        result.Append('\\', slashes * 2);
        return result.Append('"').ToString();
    }
}
}
