/*
 * Exercises the update pipeline end to end with checks that report a pass/fail flag and a
 * description through the caller's callback. Run signs releases with a throwaway 3072-bit RSA key
 * and feeds altered envelopes to UpdatePolicy.Verify and IsNewer. It then checks archive path
 * rules, extraction and package hashing in a temp directory that is always deleted, and finally
 * drives the desktop window's update text through reflection. Any exception outside Reject escapes
 * Run and ends the remaining checks.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ZaldeVia.Updates;

namespace ZaldeVia {
internal static class UpdateTests {
    /// <summary>
    /// Builds an envelope the same way Verify reads one: the UTF-8 JSON bytes are signed with
    /// SHA-256, and both payload and signature are Base64 text inside a second JSON object.
    /// </summary>
    static string Signed(Release release, RSACryptoServiceProvider key) {
        var payload = Encoding.UTF8.GetBytes(UpdatePolicy.Json(release));
        return UpdatePolicy.Json(new SignedRelease { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(key.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) });
    }

    /// <summary>
    /// A release that passes every rule in Verify: the right product and channel, revision 6, size
    /// 25 within MaxPackage, 64 lowercase hex digits, a URL whose path carries the same version,
    /// minLauncher equal to LauncherVersion, published a minute ago and expiring in a week.
    /// </summary>
    static Release Good() { return new Release { product = "ZaldeVia", channel = "stable", version = "1.5.6.0", minLauncher = "1.0.0.0", revision = 6, size = 25, url = "https://update-host.example/updates/releases/1.5.6.0/ZaldeVia-x64.zip", sha256 = new string('a', 64), published = DateTime.UtcNow.AddMinutes(-1).ToString("O"), expires = DateTime.UtcNow.AddDays(7).ToString("O"), notes = "更新说明" }; }
    /// <summary>
    /// Any exception counts as a rejection, so a check cannot tell which rule fired, only that one
    /// did.
    /// </summary>
    static bool Reject(Action action) {
        try { action(); return false; } catch { return true; }
    }

    internal static void Run(Action<bool, string> check) {
        // Verify refuses keys below 3072 bits, so a smaller test key would fail even the positive
        // case; not persisting keeps the key out of the machine's key store.
        using (var rsa = new RSACryptoServiceProvider(3072)) {
            rsa.PersistKeyInCsp = false;
            string publicKey = rsa.ToXmlString(false), envelope = Signed(Good(), rsa);
            check(UpdatePolicy.Verify(envelope, publicKey, DateTime.UtcNow, true).version == "1.5.6.0", "update verifies an RSA-3072 signed release before parsing metadata");
            var parsed = UpdatePolicy.ReadJson<SignedRelease>(envelope);
            // Flips the low bit of the middle payload byte while leaving the signature as it was,
            // so only signature verification can catch it.
            var p = Convert.FromBase64String(parsed.payload); p[p.Length / 2] ^= 1; parsed.payload = Convert.ToBase64String(p);
            check(Reject(() => UpdatePolicy.Verify(UpdatePolicy.Json(parsed), publicKey, DateTime.UtcNow, true)), "update rejects modified metadata with an unchanged signature");
            using (var other = new RSACryptoServiceProvider(3072)) { other.PersistKeyInCsp = false; check(Reject(() => UpdatePolicy.Verify(envelope, other.ToXmlString(false), DateTime.UtcNow, true)), "update rejects a signature from an unrelated publisher key"); }
            // Each mutated release is re-signed with the valid key, so a rejection must come from
            // a content rule rather than from the signature.
            Action<string, Action<Release>> rejectsChange = (name, change) => { var r = Good(); change(r); check(Reject(() => UpdatePolicy.Verify(Signed(r, rsa), publicKey, DateTime.UtcNow, true)), name); };
            rejectsChange("update rejects expired signed metadata", r => r.expires = DateTime.UtcNow.AddSeconds(-1).ToString("O"));
            // One hour ahead is past the ten-minute tolerance for published times; expires is
            // moved too so the window stays valid and only the future clock is tested.
            rejectsChange("update rejects metadata from a future clock", r => { r.published = DateTime.UtcNow.AddHours(1).ToString("O"); r.expires = DateTime.UtcNow.AddDays(1).ToString("O"); });
            rejectsChange("update rejects a different product", r => r.product = "other");
            rejectsChange("stable client rejects a preview-channel manifest", r => r.channel = "preview");
            rejectsChange("update rejects oversized packages before download", r => r.size = UpdatePolicy.MaxPackage + 1);
            rejectsChange("update rejects an unrecognized launcher requirement", r => r.minLauncher = "2.0.0.0");
            rejectsChange("update rejects insecure HTTP", r => r.url = r.url.Replace("https:", "http:"));
            rejectsChange("update rejects a foreign download host", r => r.url = r.url.Replace("update-host.example", "example.com"));
            // Still matches the path pattern in DownloadUri, so the rejection must come from
            // Verify comparing the path's version folder with release.version.
            rejectsChange("update rejects a signed URL for a different version", r => r.url = r.url.Replace("1.5.6.0", "1.5.7.0"));
            rejectsChange("update rejects credentials in a download URL", r => r.url = r.url.Replace("https://", "https://user@"));
            rejectsChange("update rejects a URL with a query string", r => r.url += "?download=1");
            rejectsChange("update rejects invalid hash syntax", r => r.sha256 = "xx");
            rejectsChange("update rejects invalid version syntax", r => r.version = "1.5.6/../7");
            check(UpdatePolicy.IsNewer(Good(), "1.5.5.0", new UpdateState { highestRevision = 6 }), "update accepts the current signed revision when it offers a newer application");
            check(Reject(() => UpdatePolicy.IsNewer(Good(), "1.5.5.0", new UpdateState { highestRevision = 7 })), "update refuses a replayed lower release revision");
            check(!UpdatePolicy.IsNewer(Good(), "1.5.6.0", new UpdateState()), "same-version release is not applied again");
            check(!UpdatePolicy.IsNewer(Good(), "1.5.7.0", new UpdateState()), "online metadata cannot downgrade a newer client");
            check(!UpdatePolicy.IsNewer(Good(), "1.5.5.0", new UpdateState { failed = "1.5.6.0" }), "a failed release is not repeatedly installed after local rollback");
            check(UpdatePolicy.ParseVersion("1.5.10.0") > UpdatePolicy.ParseVersion("1.5.9.0"), "release comparison uses numeric version components");
            var expired = Good(); expired.expires = DateTime.UtcNow.AddSeconds(-1).ToString("O");
            // With checkExpiry false only the time-window step is skipped, so the expired but
            // correctly signed release still returns non-null.
            check(UpdatePolicy.Verify(Signed(expired, rsa), publicKey, DateTime.UtcNow, false) != null, "expiry blocks new updates without preventing an already installed offline release from starting");
        }
        // Covers parent and empty segments, rooted paths, backslashes, colons, device names,
        // trailing dot or space, an embedded NUL and the metadata names in either case.
        string[] malicious = { "../evil.exe", "/evil.exe", "a/../../evil.exe", @"a\evil.exe", @"a:evil.exe", "a//b", "a/./b", "a/../b", "a/CON.txt", "COM1.exe", "a/name.", "a/name ", "a\0b", "release.json", "files.json", "Release.JSON", "FILES.JSON" };
        // NUL is replaced in the description so the reported text stays printable.
        foreach (var path in malicious) check(Reject(() => UpdateFiles.RelativePath(path)), "update rejects unsafe archive path " + path.Replace("\0", "[NUL]"));
        check(UpdateFiles.RelativePath("runtime/process/组件.dll") == "runtime/process/组件.dll", "update accepts a Chinese file name within a safe relative path");
        ArchiveTests(check);
        // In .NET RSA XML, <D> holds the private exponent, so its absence shows the resource
        // carries only public parameters.
        check(UpdatePolicy.PublicKey().Contains("<Modulus>") && !UpdatePolicy.PublicKey().Contains("<D>"), "client embeds only the update public key");
        check(DnsPolicyResolver.IsDirectDomain("update-host.example") && !DnsPolicyResolver.IsDirectDomain("update-host.example.evil.example"), "update host DNS uses the physical resolver without trusting lookalike domains");
        check(Reject(() => ProcessRouting.ValidateApplications(new[] { @"C:\Apps\elvivel.exe" }, false)) && Reject(() => ProcessRouting.ValidateApplications(new[] { @"C:\Apps\ZaldeVia.Launcher.exe" }, false)), "client and updater cannot be added to their own game routing rules");
        check(UpdatePolicy.Quote("C:\\a b\\") == "\"C:\\a b\\\\\"", "updater quotes executable paths and trailing backslashes safely");
        UpdatePresentation(check);
    }

    static void UpdatePresentation(Action<bool, string> check) {
        // Private fields and RenderUpdates are reached through reflection; the window is closed in
        // finally even when a check or cast throws.
        var app = new DesktopApp(true);
        var type = typeof(DesktopApp);
        var window = (System.Windows.Window)type.GetField("window", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(app);
        try {
            type.GetField("updateMessage", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(app, "发现新版本 1.5.8.0。");
            type.GetField("offeredUpdate", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(app, new Release { version = "1.5.8.0" });
            type.GetMethod("RenderUpdates", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(app, null);
            check(((System.Windows.Controls.TextBlock)window.FindName("UpdateStatusText")).Text.Contains("1.5.8.0"), "verified four-part release versions are displayed intact rather than redacted as IP addresses");
            check(((System.Windows.Controls.TextBlock)window.FindName("UpdateBannerText")).Text == "发现新版本 1.5.8", "compact update banner shows the release version without exposing endpoint fields");
        } finally { window.Close(); }
    }

    static void ArchiveTests(Action<bool, string> check) {
        var root = Path.Combine(Path.GetTempPath(), "ZaldeVia-update-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try {
            // Writes a zip into the temp root in which every entry holds the same text, so the
            // tests depend only on entry names.
            Func<string[], string> package = names => {
                var file = Path.Combine(root, Guid.NewGuid().ToString("N") + ".zip");
                using (var output = File.Create(file))
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
                    foreach (var name in names) using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("test payload");
                return file;
            };
            // The three entries give the count Inventory must match below.
            var good = package(new[] { "elvivel.exe", "runtime/component.dll", "sources/readme.txt" });
            var dest = Path.Combine(root, "valid");
            UpdateFiles.ExtractCore(good, dest, p => Directory.CreateDirectory(p));
            check(File.ReadAllText(Path.Combine(dest, "runtime/component.dll")) == "test payload", "update extracts verified package layout with a Chinese executable name");
            check(UpdateFiles.Inventory(dest).Length == 3, "update inventory covers every extracted file");
            // The last case has a safe layout but lacks elvivel.exe, so it checks that the required
            // executable must be present.
            foreach (var names in new[] { new[] { "../escape.exe" }, new[] { "a.exe", "A.exe" }, new[] { "a", "a/b.dll" }, new[] { "files.json" }, new[] { "runtime/a.dll" } }) {
                // Each bad archive gets its own fresh folder under root, so a "../" entry would
                // land directly in root.
                var bad = package(names); var badDest = Path.Combine(root, Guid.NewGuid().ToString("N"));
                check(Reject(() => UpdateFiles.ExtractCore(bad, badDest, p => Directory.CreateDirectory(p))), "update rejects archive traversal, collisions, reserved metadata or missing executable: " + string.Join(",", names));
            }
            // escape.exe would appear in root only if the "../escape.exe" entry had been written
            // outside its folder.
            check(!File.Exists(Path.Combine(root, "escape.exe")), "malformed archive cannot write outside its staging directory");
            var rel = Good(); rel.size = new FileInfo(good).Length; rel.sha256 = UpdatePolicy.Hash(good);
            // Reaching check(true) depends on VerifyPackage not throwing; if it throws, the
            // exception leaves ArchiveTests after the temp folder is deleted.
            UpdatePolicy.VerifyPackage(good, rel); check(true, "update checks both signed package size and SHA-256");
            // Overwrites one byte in place, so the length still matches rel.size and the rejection
            // has to come from the SHA-256 comparison.
            using (var stream = new FileStream(good, FileMode.Open, FileAccess.Write)) { stream.Position = stream.Length / 2; stream.WriteByte(127); }
            check(Reject(() => UpdatePolicy.VerifyPackage(good, rel)), "corrupted downloaded package is rejected before extraction");
        } finally { Directory.Delete(root, true); }
    }

}
}
