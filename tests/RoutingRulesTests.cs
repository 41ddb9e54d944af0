using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;
using ZaldeVia;

namespace ZaldeVia.Tests
{
    public class RoutingRulesTests
    {
        [Fact]
        public void RoutingPolicySuitePasses()
        {
            ZaldeVia.RoutingPolicyTests.Run((ok, name) => Assert.True(ok, name));
        }

        // The Rules folder that ships with elvivel.exe (copied beside the tests) loads under the
        // pinned manifest hash, and its Korea list drives the KoreaCountry decision.
        [Fact]
        public void ShippedRulesLoadUnderThePinnedHash()
        {
            string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Rules");
            PolicySnapshot shipped = RoutingPolicy.LoadSnapshot(directory);
            string first = File.ReadAllLines(Path.Combine(directory, "kr.txt")).Select(x => x.Trim())
                .First(x => x.Length > 0 && !x.StartsWith("#", StringComparison.Ordinal) && !x.Contains(':'));
            IPAddress address = IPAddress.Parse(first.Split('/')[0]);
            Assert.Equal(RoutingPolicy.SnapshotVersion, shipped.Version);
            Assert.Equal(DestinationPolicy.KoreaCountry, shipped.Match(address, 443, "tcp", true, false));
            Assert.Equal(DestinationPolicy.Direct, shipped.Match(address, 443, "tcp", false, false));
        }
    }
}
