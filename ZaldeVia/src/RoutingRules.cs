using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ZaldeVia
{
    // Where a destination goes in game mode. Values are only compared, never stored or cast.
    internal enum DestinationPolicy
    {
        Direct,
        ObservedGame,
        KoreaCountry,
        SeoulCloud,
        BlockUnsupportedIpv6
    }

    // One IPv4 prefix. Network and LastAddress are numbers in address order (the big-endian
    // value of the four octets), so ranges compare with plain <= and >=.
    internal sealed class Cidr4
    {
        private Cidr4(uint network, int prefixLength)
        {
            Network = network;
            PrefixLength = prefixLength;
        }

        public uint Network { get; }
        public int PrefixLength { get; }

        public uint LastAddress
        {
            // 64-bit arithmetic: a 32-bit shift by 32 would be masked to a shift by 0.
            get { return (uint)(Network | ((1UL << (32 - PrefixLength)) - 1)); }
        }

        public static Cidr4 Parse(string text)
        {
            int slash = text == null ? -1 : text.IndexOf('/');
            if (slash < 0 || slash != text.LastIndexOf('/')) throw new FormatException("IPv4 网段格式无效。");
            // Exactly four plain decimal octets: IPAddress.Parse would also take "1.2.3" or
            // "0x01.2.3.4", which a rule list must not silently reinterpret.
            string[] octets = text.Substring(0, slash).Split('.');
            if (octets.Length != 4) throw new FormatException("IPv4 网段格式无效。");
            uint address = 0;
            foreach (string octet in octets) address = (address << 8) | (uint)Decimal(octet, 255);
            int prefix = Decimal(text.Substring(slash + 1), 32);
            // Host bits are cleared, so "8.8.9.55/23" names the network 8.8.8.0/23.
            return new Cidr4(address & (uint)~((1UL << (32 - prefix)) - 1), prefix);
        }

        public static Cidr4[] Normalize(IEnumerable<string> cidrs)
        {
            return Normalize(cidrs.Select(Parse));
        }

        /// <summary>
        /// Returns the exact union of the inputs as the fewest sorted, disjoint prefixes. Ranges are
        /// merged first and then cut back into aligned blocks; all sums are 64-bit so that a range
        /// ending at 255.255.255.255 cannot wrap around.
        /// </summary>
        public static Cidr4[] Normalize(IEnumerable<Cidr4> cidrs)
        {
            var ranges = cidrs.Select(x => new KeyValuePair<ulong, ulong>(x.Network, x.LastAddress))
                .OrderBy(x => x.Key).ToArray();
            var result = new List<Cidr4>();
            int i = 0;
            while (i < ranges.Length) {
                ulong start = ranges[i].Key, end = ranges[i].Value;
                // Overlapping and directly adjacent ranges join into one.
                for (i++; i < ranges.Length && ranges[i].Key <= end + 1; i++) end = Math.Max(end, ranges[i].Value);
                while (start <= end) {
                    // The largest block that starts aligned at 'start' and still ends inside the
                    // range.
                    int prefix = 0;
                    while (prefix < 32 && ((start & ((1UL << (32 - prefix)) - 1)) != 0 ||
                        start + (1UL << (32 - prefix)) - 1 > end)) prefix++;
                    result.Add(new Cidr4((uint)start, prefix));
                    start += 1UL << (32 - prefix);
                }
            }
            return result.ToArray();
        }

        public bool Contains(IPAddress address)
        {
            if (address == null || address.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] b = address.GetAddressBytes();
            uint value = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
            return value >= Network && value <= LastAddress;
        }

        public override string ToString()
        {
            return (Network >> 24) + "." + ((Network >> 16) & 255) + "." + ((Network >> 8) & 255) + "." +
                (Network & 255) + "/" + PrefixLength;
        }

        // A plain decimal number without sign, spaces or leading zeros ("01" could be read as
        // octal by other tools), at most 'maximum'.
        internal static int Decimal(string text, int maximum)
        {
            if (text.Length == 0 || text.Length > 3 || (text.Length > 1 && text[0] == '0') ||
                text.Any(c => c < '0' || c > '9')) throw new FormatException("网段数字格式无效。");
            int value = int.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            if (value > maximum) throw new FormatException("网段数字超出范围。");
            return value;
        }
    }

    // One IPv6 prefix, kept as its 16 network bytes with the host bits cleared.
    internal sealed class Cidr6
    {
        private readonly byte[] network;

        private Cidr6(byte[] network, int prefixLength)
        {
            this.network = network;
            PrefixLength = prefixLength;
        }

        public int PrefixLength { get; }

        public static Cidr6 Parse(string text)
        {
            int slash = text == null ? -1 : text.IndexOf('/');
            if (slash <= 0 || slash != text.LastIndexOf('/')) throw new FormatException("IPv6 网段格式无效。");
            string part = text.Substring(0, slash);
            // Hex digits and colons only: this refuses zone ids ("%3"), dotted IPv4 tails and
            // brackets, none of which names a routable destination range.
            IPAddress address;
            if (part.Any(c => c != ':' && !Uri.IsHexDigit(c)) || !IPAddress.TryParse(part, out address) ||
                address.AddressFamily != AddressFamily.InterNetworkV6 || address.IsIPv4MappedToIPv6) {
                throw new FormatException("IPv6 网段格式无效。");
            }
            int prefix = Cidr4.Decimal(text.Substring(slash + 1), 128);
            byte[] bytes = address.GetAddressBytes();
            for (int bit = prefix; bit < 128; bit++) bytes[bit / 8] &= (byte)~(0x80 >> (bit % 8));
            return new Cidr6(bytes, prefix);
        }

        public bool Contains(IPAddress address)
        {
            if (address == null || address.AddressFamily != AddressFamily.InterNetworkV6) return false;
            byte[] bytes = address.GetAddressBytes();
            for (int bit = 0; bit < PrefixLength; bit++) {
                int mask = 0x80 >> (bit % 8);
                if ((bytes[bit / 8] & mask) != (network[bit / 8] & mask)) return false;
            }
            return true;
        }

        public override string ToString()
        {
            return new IPAddress(network).ToString() + "/" + PrefixLength;
        }
    }

    // A destination the game was seen to use, matched on its exact address, port and protocol.
    internal sealed class GameTarget
    {
        internal GameTarget(IPAddress address, int port, string protocol)
        {
            Address = address;
            Port = port;
            Protocol = protocol;
        }

        public IPAddress Address { get; }
        public int Port { get; }
        public string Protocol { get; }
    }

    // The validated destination rule set of one snapshot. It never changes after construction.
    internal sealed class PolicySnapshot
    {
        // Publisher domains whose DNS answers are learned as game destinations. "nc.com" is left
        // out on purpose: it is a different owner's domain and would pull unrelated sites in.
        private static readonly string[] GameDomains = { "plaync.com", "ncsoft.com", "ncpurple.com" };

        // The game server observed in use (the validation probe's "target" connects to it). It
        // stays a single host and port instead of promoting its whole prefix.
        private static readonly GameTarget[] ObservedTargets = {
            new GameTarget(IPAddress.Parse("209.35.97.15"), 12000, "tcp")
        };

        private readonly Cidr4[] country4;
        private readonly Cidr4[] cloud4;
        private readonly Cidr6[] country6;
        private readonly Cidr6[] cloud6;

        public PolicySnapshot(string version, IEnumerable<string> country, IEnumerable<string> cloud)
        {
            Version = version;
            // The IPv4 sets are kept normalized (sorted and disjoint) so that Match can search
            // them by halves; entries with a ':' are IPv6.
            string[] countryList = country.ToArray(), cloudList = cloud.ToArray();
            country4 = Cidr4.Normalize(countryList.Where(x => !x.Contains(':')));
            cloud4 = Cidr4.Normalize(cloudList.Where(x => !x.Contains(':')));
            country6 = countryList.Where(x => x.Contains(':')).Select(Cidr6.Parse).ToArray();
            cloud6 = cloudList.Where(x => x.Contains(':')).Select(Cidr6.Parse).ToArray();
        }

        public string Version { get; }
        public IEnumerable<Cidr4> Country4 { get { return Array.AsReadOnly(country4); } }
        public IEnumerable<Cidr4> Cloud4 { get { return Array.AsReadOnly(cloud4); } }
        public IEnumerable<Cidr6> Country6 { get { return Array.AsReadOnly(country6); } }
        public IEnumerable<Cidr6> Cloud6 { get { return Array.AsReadOnly(cloud6); } }
        public IEnumerable<GameTarget> GameTargets { get { return Array.AsReadOnly(ObservedTargets); } }

        /// <summary>
        /// True for a publisher domain or any name below it, compared whole-label and
        /// case-insensitively; one trailing root dot is ignored.
        /// </summary>
        public bool MatchesGameDomain(string domain)
        {
            if (string.IsNullOrEmpty(domain)) return false;
            if (domain.EndsWith(".", StringComparison.Ordinal)) domain = domain.Substring(0, domain.Length - 1);
            foreach (string suffix in GameDomains) {
                if (domain.Equals(suffix, StringComparison.OrdinalIgnoreCase) ||
                    domain.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// An observed game target wins regardless of the options. The country and cloud sets
        /// apply only when their option is on. IPv6 inside an enabled set is blocked, because the
        /// game tunnel carries IPv4 only and letting it pass would leave that traffic direct.
        /// </summary>
        public DestinationPolicy Match(IPAddress address, int port, string protocol, bool country, bool cloud)
        {
            if (address == null) return DestinationPolicy.Direct;
            foreach (GameTarget target in ObservedTargets) {
                if (target.Address.Equals(address) && target.Port == port &&
                    string.Equals(target.Protocol, protocol, StringComparison.OrdinalIgnoreCase)) {
                    return DestinationPolicy.ObservedGame;
                }
            }
            if (address.AddressFamily == AddressFamily.InterNetwork) {
                if (country && Covers(country4, address)) return DestinationPolicy.KoreaCountry;
                if (cloud && Covers(cloud4, address)) return DestinationPolicy.SeoulCloud;
            } else if ((country && country6.Any(x => x.Contains(address))) ||
                (cloud && cloud6.Any(x => x.Contains(address)))) {
                return DestinationPolicy.BlockUnsupportedIpv6;
            }
            return DestinationPolicy.Direct;
        }

        // Binary search over sorted, disjoint prefixes: the candidate is the last one starting at
        // or below the address.
        private static bool Covers(Cidr4[] sorted, IPAddress address)
        {
            byte[] b = address.GetAddressBytes();
            uint value = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
            int low = 0, high = sorted.Length - 1;
            while (low <= high) {
                int mid = low + (high - low) / 2;
                if (sorted[mid].Network <= value) low = mid + 1; else high = mid - 1;
            }
            return high >= 0 && value <= sorted[high].LastAddress;
        }
    }

    // The CIDR lists handed to the routing engine. The arrays are copied on every read so no
    // caller can change what another caller sees.
    internal sealed class CidrSnapshot
    {
        private readonly string[] ipv4;
        private readonly string[] ipv6;

        public CidrSnapshot(string version, IEnumerable<string> ipv4Cidrs, IEnumerable<string> blockedIpv6Cidrs)
        {
            Version = version;
            ipv4 = ipv4Cidrs.ToArray();
            ipv6 = blockedIpv6Cidrs.ToArray();
        }

        public string Version { get; }
        public string[] Ipv4Cidrs { get { return (string[])ipv4.Clone(); } }
        public string[] BlockedIpv6Cidrs { get { return (string[])ipv6.Clone(); } }

        public string Ipv6Status
        {
            get {
                return ipv6.Length == 0 ? "没有启用的 IPv6 目的规则。"
                    : "已阻断 " + ipv6.Length + " 个 IPv6 目的网段（游戏分流只经隧道转发 IPv4）。";
            }
        }
    }
}
