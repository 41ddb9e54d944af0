using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldeVia
{
    /// <summary>Offline checks of what the embedded engine decides; no service, adapter or store is touched.</summary>
    internal static class EmbeddedTests
    {
        private static bool Rejects(Action action)
        {
            try { action(); return false; }
            catch (InvalidOperationException) { return true; }
            catch (CryptographicException) { return true; }
        }

        internal static void Run(Action<bool, string> check)
        {
            string[] good = { "KR-Test-01", "KR-01-2", "韩国 专线 01", new string('x', 32), "JN-Test-0123456789", new string('a', 26) + "-JN999" };
            check(good.All(name => EmbeddedWireGuard.ValidateName(name) == name), "safe line names up to 32 characters are accepted unchanged");
            string[] bad = { "", "..", ".", "../escape", "a\\b", "a:b", "CON", "com1.txt", "Lpt9 ", "name.", " name", "a\tb", new string('x', 33) };
            check(bad.All(name => Rejects(() => EmbeddedWireGuard.ValidateName(name))), "path, reserved, control, trailing and over-long line names are refused");

            string service = EmbeddedWireGuard.ServiceName("KR-01");
            check(Regex.IsMatch(service, "\\AWireGuardTunnel\\$JN-[0-9A-F]{20}\\z") && service == EmbeddedWireGuard.ServiceName("kr-01") &&
                service != EmbeddedWireGuard.ServiceName("KR-02") && service == EmbeddedWireGuard.ServiceName("KR-01"),
                "tunnel service names are stable, case-insensitive and distinct per line");
            // tunnel.dll names the service WireGuardTunnel$<tunnel> and the adapter <tunnel>, and
            // accepts at most 32 characters from [A-Za-z0-9_=+.-] as a tunnel name.
            string adapter = EmbeddedWireGuard.AdapterName("韩国 专线 01");
            check(Regex.IsMatch(adapter, "\\A[A-Za-z0-9_=+.-]{1,32}\\z") && Core.ServicePrefix + adapter == EmbeddedWireGuard.ServiceName("韩国 专线 01"),
                "adapter is the valid WireGuard tunnel name its service is named after");
            check(EmbeddedWireGuard.IsManagedServiceName(service) && !EmbeddedWireGuard.IsManagedServiceName("WireGuardTunnel$KR-01") &&
                !EmbeddedWireGuard.IsManagedServiceName("WireGuardTunnel$JN-Test-01"), "only engine-created services are excluded from legacy lines");

            byte[] plain = Encoding.UTF8.GetBytes("[Interface]\nPrivateKey = AQIDBAUGBwgJCgsMDQ4PEBESExQVFhcYGRobHB0eHyA=\n");
            byte[] cipher = EmbeddedWireGuard.Protect(plain, "KR-01");
            check(EmbeddedWireGuard.Unprotect(cipher, "KR-01").SequenceEqual(plain) && !Encoding.UTF8.GetString(cipher).Contains("PrivateKey"),
                "stored line round-trips through DPAPI without readable configuration text");
            check(Rejects(() => EmbeddedWireGuard.Unprotect(cipher, "KR-02")), "a stored line does not decrypt under another line's name");

            string root = Path.Combine(Path.GetTempPath(), "ZaldeVia-reparse-" + Guid.NewGuid().ToString("N"));
            string target = Path.Combine(root, "target"), link = Path.Combine(root, "link");
            Directory.CreateDirectory(target);
            try
            {
                // A junction needs no elevation on Windows. The suite also runs under Mono in CI,
                // where a symbolic link is what reports ReparsePoint.
                CommandResult made = Path.DirectorySeparatorChar == '\\'
                    ? Core.Run(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/c mklink /J " + Core.Quote(link) + " " + Core.Quote(target), 10000)
                    : Core.Run("/bin/ln", "-s " + Core.Quote(target) + " " + Core.Quote(link), 10000);
                check(made.Code == 0 && Rejects(() => EmbeddedWireGuard.RejectReparsePath(Path.Combine(link, "missing", "file.conf"))) &&
                    !Rejects(() => EmbeddedWireGuard.RejectReparsePath(Path.Combine(target, "missing", "file.conf"))),
                    "paths through a link are refused while not-yet-created plain paths pass");
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
