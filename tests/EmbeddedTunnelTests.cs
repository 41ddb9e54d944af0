using System;
using System.Linq;
using Xunit;
using ZaldeVia;

namespace ZaldeVia.Tests
{
    // LineCodeTests has no test here: its first checks run AES-GCM through bcrypt.dll, which
    // exists only on Windows. Importing a line and listing it with Core.ReadSnapshot needs the
    // service control manager and Windows ACLs, which Mono does not implement (see README).
    public class EmbeddedTunnelTests
    {
        [Fact]
        public void LineCodeImportSuitePasses()
        {
            LineCodeImportTests.Run((ok, name) => Assert.True(ok, name));
        }

        [Fact]
        public void EmbeddedSuitePasses()
        {
            EmbeddedTests.Run((ok, name) => Assert.True(ok, name));
        }

        /// <summary>The sequence Tests.Run checks: ConfigVault is current-user DPAPI, which Mono provides.</summary>
        [Fact]
        public void ConfigVaultKeepsReplacesAndRemovesTheAccountCopy()
        {
            string key = Convert.ToBase64String(Enumerable.Range(1, 32).Select(n => (byte)n).ToArray());
            string config = "[Interface]\nPrivateKey = " + key + "\nAddress = 172.30.230.2/32\nDNS = 1.1.1.1\nMTU = 1380\n[Peer]\nPublicKey = " + key + "\nAllowedIPs = 0.0.0.0/0, ::/0\nEndpoint = vpn.example.com:28080\nPersistentKeepalive = 25\n";
            string name = "JN-Unit-" + Guid.NewGuid().ToString("N");
            try
            {
                ConfigVault.Save(name, config);
                Assert.Equal(config, ConfigVault.Read(name));
                ConfigVault.Save(name, config.Replace("MTU = 1380", "MTU = 1400"));
                Assert.Contains("MTU = 1400", ConfigVault.Read(name));
                Assert.Equal("vpn.example.com:28080", ConfigVault.Endpoint(config));
            }
            finally { ConfigVault.Delete(name); }
            Assert.Null(ConfigVault.Read(name));
        }

        [Fact]
        public void ValidateConfigAcceptsStandardAndRejectsEverythingElse()
        {
            string key = Convert.ToBase64String(Enumerable.Range(1, 32).Select(n => (byte)n).ToArray());
            string config = "[Interface]\nPrivateKey = " + key + "\nAddress = 10.0.0.2/32, fd00::2/128\nDNS = 1.1.1.1\nMTU = 1420\n" +
                "[Peer]\nPublicKey = " + key + "\nAllowedIPs = 0.0.0.0/0\nEndpoint = vpn.example.com:51820\nPersistentKeepalive = 25\n";
            string[] accepted =
            {
                config,
                config.Replace("\n", "\r\n"),
                config.Replace("vpn.example.com:51820", "[2001:db8::1]:51820"),
                "# comment\n" + config.Replace("MTU = 1420", "MTU = 1420 # trailing comment\nAddress = 10.0.0.3/32"),
                config + "[Peer]\nPublicKey = " + key + "\nAllowedIPs = 192.0.2.0/24\n",
            };
            foreach (string text in accepted) Core.ValidateConfig(text);

            string[] rejected =
            {
                "", " \n", config + new string('#', 65536), config + "\0",
                config.Replace("[Interface]", "[Unknown]"),
                config + "[Interface]\nPrivateKey = " + key + "\n",
                "[Peer]\nPublicKey = " + key + "\nAllowedIPs = 0.0.0.0/0\n" + config,
                config.Replace("MTU = 1420", "PostUp = cmd /c calc"),
                config.Replace("MTU = 1420", "MTU = 1420\nMTU = 1400"),
                config.Replace("DNS = 1.1.1.1", "DNS ="),
                config.Replace("PrivateKey = " + key, "PrivateKey = invalid"),
                config.Replace("PrivateKey = " + key, "PrivateKey = " + Convert.ToBase64String(new byte[32])),
                config.Replace("PrivateKey = " + key, "PrivateKey = " + Convert.ToBase64String(new byte[31])),
                config.Replace("10.0.0.2/32", "10.0.0.2/33"),
                config.Replace("10.0.0.2/32", "10.0.0.2"),
                config.Replace("MTU = 1420", "MTU = 575"),
                config.Replace("vpn.example.com:51820", "vpn.example.com:0"),
                config.Replace("vpn.example.com:51820", "2001:db8::1:51820"),
                config.Replace("PublicKey = " + key + "\n", ""),
                config + "[Peer]\nPublicKey = " + key + "\n",
                config.Substring(0, config.IndexOf("[Peer]", StringComparison.Ordinal)),
                "Address = 10.0.0.2/32\n" + config,
                config + string.Concat(Enumerable.Repeat("[Peer]\nPublicKey = " + key + "\nAllowedIPs = 192.0.2.0/24\n", 128)),
            };
            foreach (string text in rejected)
                Assert.Throws<InvalidOperationException>(() => Core.ValidateConfig(text));
        }
    }
}
