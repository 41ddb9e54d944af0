using System.Net;

namespace ZaldeVia {
    // An IP learned from a site's DNS response, so that site's actual hosts can be
    // routed without being hard-coded.
    internal sealed class DnsLearnedAddress {
        public readonly string Domain;
        public readonly IPAddress Address;
        /// <summary>
        /// Taken from the response unclamped; LearnedDnsRouteCache.Learn clamps it.
        /// </summary>
        public readonly int TtlSeconds;
        /// <summary>
        /// Always true: every learned address is routed through the tunnel.
        /// </summary>
        public readonly bool RouteViaTunnel = true;
        internal DnsLearnedAddress(string domain, IPAddress address, int ttlSeconds) { Domain = domain; Address = address; TtlSeconds = ttlSeconds; }
    }
}
