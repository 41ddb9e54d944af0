using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ZaldeVia.Updates {
/// <summary>
/// The two requests of the updater, under the same rules as RoutingPolicy.Download: TLS 1.2 only,
/// no proxy, no redirect, strict certificates and bounded bodies.
/// </summary>
internal static class UpdateNetwork {
    static readonly object Gate = new object();

    /// <summary>
    /// Returns the signed envelope as text; the caller verifies it.
    /// </summary>
    public static string Feed() {
        string text = null;
        Get(new Uri(UpdatePolicy.Feed), response => {
            if (response.ContentLength > UpdateFiles.MaxMetadata) throw new InvalidDataException("更新信息过大。");
            using (var stream = response.GetResponseStream())
            using (var output = new MemoryStream()) {
                var buffer = new byte[8192]; int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    if (output.Length + read > UpdateFiles.MaxMetadata) throw new InvalidDataException("更新信息过大。");
                    output.Write(buffer, 0, read);
                }
                // The strict decoder throws on invalid UTF-8 instead of replacing bytes.
                text = new UTF8Encoding(false, true).GetString(output.ToArray());
            }
        });
        return text;
    }

    /// <summary>
    /// Streams the package to a temp file beside path and moves it there only after
    /// VerifyPackage, so path never holds an unverified archive.
    /// </summary>
    public static void Download(Release release, string path, Action<int> percent) {
        var uri = UpdatePolicy.DownloadUri(release.url);
        if (release.size < 1 || release.size > UpdatePolicy.MaxPackage) throw new InvalidDataException("更新文件大小无效。");
        string temp = path + ".part-" + Guid.NewGuid().ToString("N");
        try {
            Get(uri, response => {
                // The signed size is the only length accepted, so a server cannot stream more.
                if (response.ContentLength != release.size) throw new InvalidDataException("更新下载响应无效。");
                using (var stream = response.GetResponseStream())
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    var buffer = new byte[81920]; long total = 0; int read, shown = -1;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                        if (total + read > release.size) throw new InvalidDataException("更新下载超过签名大小。");
                        output.Write(buffer, 0, read); total += read;
                        int now = (int)(total * 100 / release.size);
                        // Only changes are reported, so the window gets at most 101 updates.
                        if (now != shown) { shown = now; percent(now); }
                    }
                    output.Flush(true);
                }
            });
            UpdatePolicy.VerifyPackage(temp, release);
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        } finally {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    static void Get(Uri uri, Action<HttpWebResponse> read) {
        lock (Gate) {
            // SecurityProtocol is process-wide; the lock serializes the updater's requests and the
            // finally restores the previous value.
            var previous = ServicePointManager.SecurityProtocol;
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.AllowAutoRedirect = false;
                request.Timeout = 15000;
                request.ReadWriteTimeout = 30000;
                request.Proxy = null;
                request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors) {
                    return errors == System.Net.Security.SslPolicyErrors.None;
                };
                using (var response = (HttpWebResponse)request.GetResponse()) {
                    if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("更新服务器响应无效。");
                    read(response);
                }
            } finally {
                ServicePointManager.SecurityProtocol = previous;
            }
        }
    }
}
}
