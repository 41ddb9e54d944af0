using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ZaldeVia
{
    // Parse only logfile text written after this launch; never clear the user's existing diagnostics.
    internal sealed class ProcessEngineStartupLog
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct FileInfoNative
        {
            public UInt32 Attributes, CreatedLow, CreatedHigh, AccessLow, AccessHigh,
                WriteLow, WriteHigh, Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle,
            out FileInfoNative info);
        private static string Identity(FileStream f)
        {
            FileInfoNative info;
            if (!GetFileInformationByHandle(f.SafeFileHandle, out info))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The volume serial plus the file index identify the file itself, so a new file
            // created at the same path is detected.
            return info.Volume + ":" + info.IndexHigh + ":" + info.IndexLow;
        }
        private readonly string path;
        private readonly Decoder decoder = new UTF8Encoding(false, false).GetDecoder();
        private string identity;
        private long offset;

        public ProcessEngineStartupLog(string logPath)
        {
            path = logPath;
            // Starting at the current length means only text written after this launch is parsed.
            if (File.Exists(path))
                using (var existing = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                { identity = Identity(existing); offset = existing.Length; }
        }

        public string ReadNewText()
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    string currentIdentity = Identity(stream);
                    // A different volume and file index, or a shorter file, means the log was
                    // replaced or truncated. Reading then restarts at zero with a fresh decoder.
                    if (currentIdentity != identity || stream.Length < offset)
                    { identity = currentIdentity; offset = 0; decoder.Reset(); }
                    long remaining = stream.Length - offset;
                    // More than 256 KiB of new text in one read fails the startup; the caller does the
                    // same once the accumulated text passes 512 KiB.
                    if (remaining > 256 * 1024) throw new InvalidOperationException("分流组件启动日志异常，已撤销此次启动。");
                    if (remaining <= 0) return "";
                    stream.Position = offset;
                    var data = new byte[(int)remaining];
                    int total = 0, got;
                    while (total < data.Length && (got = stream.Read(data, total, data.Length - total)) > 0)
                        total += got;
                    offset += total;
                    var chars = new char[Encoding.UTF8.GetMaxCharCount(total)];
                    // Passing false keeps an incomplete multi-byte UTF-8 sequence inside the
                    // decoder so the next read can finish it. Invalid bytes are replaced rather
                    // than thrown.
                    int count = decoder.GetChars(data, 0, total, chars, 0, false);
                    return new string(chars, 0, count);
                }
            }
            catch (FileNotFoundException) { return ""; }
            catch (DirectoryNotFoundException) { return ""; }
            catch (IOException) { return ""; }
        }

        internal static bool IsReady(string text, string[] apps, int port, out string failure)
        {
            failure = null;
            string[] failures = { "Failed to create SOCKS5 proxy", "Failed to exclude ",
                "Failed to initialize the ProxiFyre proxy engine",
                "Failed to start the ProxiFyre proxy engine", "Failed to read or parse configuration",
                "Configuration file not found:", "configuration validation failed" };
            // Any failure fragment fails startup, even if the success lines also appear.
            if (failures.Any(fragment => text.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0))
            { failure = "分流组件未能完整加载驱动或程序规则，已撤销此次启动。"; return false; }
            foreach (string app in apps)
            {
                // Every application, including the probe, needs its exact association line for
                // this port. Otherwise the engine is still starting.
                string expected = "Successfully associated " + app + " to 127.0.0.1:" + port +
                    " SOCKS5 proxy with protocols TCP, UDP and address families IPv4!";
                if (text.IndexOf(expected, StringComparison.OrdinalIgnoreCase) < 0) return false;
            }
            // Both the service line and the router line must be present.
            return text.IndexOf("ProxiFyre Service is running...", StringComparison.OrdinalIgnoreCase) >= 0 &&
                text.IndexOf("SOCKS5 Local Router instance started successfully.", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
