using Xunit;
using ZaldeVia;

namespace ZaldeVia.Tests
{
    // ProcessRoutingTests and ProcessFirewallTests are not run here: both feed Windows drive-letter
    // paths ("C:\...", %ProgramFiles%\ZaldeVia\ProcessEngine) to ProcessRouting.ValidateApplications
    // and ProcessFirewall, which Mono treats as relative (and ProgramFiles is empty), and
    // ProcessRoutingTests also applies Windows file ACLs. The service's request/status round trip
    // through RoutingServiceFiles cannot run here either: every read and write goes through
    // EmbeddedWireGuard.EnsureTrustedPath (Directory.GetAccessControl, PlatformNotSupportedException
    // under Mono) in the machine-wide DataDir (/usr/share/ZaldeVia under Mono), and on Windows
    // creating it with an Administrators owner needs elevation. README lists them.
    public class RoutingServiceSuiteTests
    {
        [Fact]
        public void RoutingServiceSuite()
        {
            RoutingServiceTests.Run((ok, name) => Assert.True(ok, name));
        }

        [Fact]
        public void RoutingDnsSuite()
        {
            RoutingDnsTests.Run((ok, name) => Assert.True(ok, name));
        }

        [Fact]
        public void StunProbeSuite()
        {
            StunProbeTests.Run((ok, name) => Assert.True(ok, name));
        }
    }
}
