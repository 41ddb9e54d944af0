/*
 * Exercises IPv4 and IPv6 CIDR parsing and merging, destination matching in PolicySnapshot, export
 * and input validation in RoutingPolicy, and the install and reload path for rule snapshots,
 * reporting each result through the check delegate. Run is the entry point; midway it calls
 * CoverageTests for a seeded randomized merge check, and it finishes with SnapshotTests, which
 * works in a fresh temporary directory and deletes it afterwards. Snapshot tests build a manifest
 * of hashes over in-memory payloads, then install, replace, tamper with and reload the files on
 * disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ZaldeVia
{
    internal static class RoutingPolicyTests
    {
        /// <summary>
        /// Counts FormatException, InvalidDataException or InvalidOperationException as a rejection
        /// and a normal return as acceptance; any other exception escapes and stops Run.
        /// </summary>
        private static bool Rejects(Action action)
        {
            try { action(); return false; }
            catch (FormatException) { return true; }
            catch (InvalidDataException) { return true; }
            catch (InvalidOperationException) { return true; }
        }

        public static void Run(Action<bool, string> check)
        {
            // A /23 keeps the top 23 bits, so the low bit of the third octet and the whole last
            // octet are cleared: third octet 9 becomes 8 and 55 becomes 0.
            Cidr4 canonical = Cidr4.Parse("8.8.9.55/23");
            check(canonical.ToString() == "8.8.8.0/23",
                "CIDR canonicalization clears host bits using network byte order");
            // A /0 must contain the highest IPv4 value, and a /32 at the top of the range must end
            // at uint.MaxValue, the end of the 32-bit space.
            Cidr4 all = Cidr4.Parse("0.0.0.0/0");
            check(all.Contains(IPAddress.Parse("255.255.255.255"))
                && Cidr4.Parse("255.255.255.255/32").LastAddress == uint.MaxValue,
                "IPv4 /0 and /32 arithmetic handles the full unsigned boundary");
            // Parsing refuses three dotted parts, a leading zero, an octet above 255 and a prefix
            // above 32.
            check(Rejects(delegate { Cidr4.Parse("1.2.3/24"); })
                && Rejects(delegate { Cidr4.Parse("01.2.3.4/24"); })
                && Rejects(delegate { Cidr4.Parse("256.1.1.1/8"); })
                && Rejects(delegate { Cidr4.Parse("1.2.3.4/33"); }),
                "CIDRs reject abbreviated, octal-like, overflowing and oversized input");
            // The two /25 halves form a /24, and the /32 and the repeated /24 lie inside it, so
            // one entry remains.
            Cidr4[] joined = Cidr4.Normalize(new string[] { "8.8.8.0/25", "8.8.8.128/25", "8.8.8.20/32", "8.8.8.0/24" });
            check(joined.Select(delegate(Cidr4 x) { return x.ToString(); }).SequenceEqual(new string[] { "8.8.8.0/24" }),
                "CIDR union merges adjacent siblings and removes redundant contained entries");
            // The two /1 halves join into /0, which also absorbs the /31; the merge must reach the
            // full 2^32 span without wrapping.
            Cidr4 wide = Cidr4.Normalize(new string[] { "255.255.255.254/31", "0.0.0.0/1", "128.0.0.0/1" }).Single();
            check(wide.ToString() == "0.0.0.0/0", "CIDR merge does not overflow at 2^32");
            CoverageTests(check);
            // Host bits beyond the /48 prefix are cleared, as in the IPv4 case.
            check(Cidr6.Parse("2001:db8:1234:ffff::1/48").ToString() == "2001:db8:1234::/48"
                && Cidr6.Parse("2001:db8::/32").Contains(IPAddress.Parse("2001:db8:abcd::7")),
                "IPv6 prefixes parse, canonicalize and match without silently becoming IPv4");
            // A neighbouring /32 differing in one bit falls outside the rule; IPv4-mapped and
            // zone-qualified prefixes must be refused.
            check(!Cidr6.Parse("2001:db8::/32").Contains(IPAddress.Parse("2001:db9::1"))
                && Rejects(delegate { Cidr6.Parse("::ffff:1.2.3.4/120"); })
                && Rejects(delegate { Cidr6.Parse("fe80::1%3/64"); }),
                "IPv6 rejects mapped-address rules and zone-qualified rules and respects prefix boundaries");

            // Going by the Match results below, the first list acts as the country policy and the
            // second as the cloud policy; each mixes one IPv4 and one IPv6 prefix.
            PolicySnapshot policy = new PolicySnapshot("test", new string[] { "8.8.8.0/24", "2404:6800::/32" },
                new string[] { "8.8.9.0/24", "2600:1900:9000::/44" });
            // Domain matching ignores case and a trailing dot but only accepts whole-label
            // suffixes: a name that merely ends with the same letters, or carries the suffix in
            // the middle, does not match, and the shorter parent domain is not included.
            check(policy.MatchesGameDomain("lineageclassic.plaync.com")
                && policy.MatchesGameDomain("PLAYNC.COM.")
                && policy.MatchesGameDomain("www.ncsoft.com")
                && !policy.MatchesGameDomain("evilplaync.com")
                && !policy.MatchesGameDomain("plaync.com.evil.test")
                && !policy.MatchesGameDomain("nc.com"),
                "publisher domain matching uses exact DNS suffix boundaries and avoids broad nc.com");
            // The observed game target is matched by host and port: the same host on another port
            // and the next host on the same port both fall back to Direct; the last two arguments
            // enable the country and cloud policies.
            check(policy.Match(IPAddress.Parse("209.35.97.15"), 12000, "tcp", false, false)
                    == DestinationPolicy.ObservedGame
                && policy.Match(IPAddress.Parse("209.35.97.15"), 443, "tcp", false, false) == DestinationPolicy.Direct
                && policy.Match(IPAddress.Parse("209.35.97.16"), 12000, "tcp", false, false) == DestinationPolicy.Direct,
                "observed game targets retain exact IP and port instead of promoting a whole prefix");
            check(policy.Match(IPAddress.Parse("8.8.8.2"), 443, "tcp", true, false) == DestinationPolicy.KoreaCountry
                && policy.Match(IPAddress.Parse("8.8.8.2"), 443, "tcp", false, false) == DestinationPolicy.Direct
                && policy.Match(IPAddress.Parse("8.8.9.2"), 443, "tcp", false, true) == DestinationPolicy.SeoulCloud,
                "country and cloud destination policies are independently optional");
            // IPv6 addresses in an enabled list give BlockUnsupportedIpv6 rather than Direct, for
            // both the country and cloud lists.
            check(policy.Match(IPAddress.Parse("2404:6800::1"), 443, "tcp", true, false) == DestinationPolicy.BlockUnsupportedIpv6
                && policy.Match(IPAddress.Parse("2600:1900:9001::1"), 443, "tcp", false, true)
                    == DestinationPolicy.BlockUnsupportedIpv6,
                "enabled IPv6 destination matches explicitly block instead of falling back direct");

            // With both policies enabled, the adjacent IPv4 /24s from the two lists merge into one
            // /23, and the two IPv6 prefixes are reported separately as blocks.
            CidrSnapshot exported = RoutingPolicy.ExportCidrSnapshot(policy, true, true);
            check(exported.Ipv4Cidrs.SequenceEqual(new string[] { "8.8.8.0/23" }) && exported.BlockedIpv6Cidrs.Length == 2
                && exported.Ipv6Status.Contains("阻断"),
                "native export unifies IPv4 routing coverage and separately exposes IPv6 blocks");
            // Writing into the array read from Ipv4Cidrs must not change the value read from the
            // property afterwards.
            string[] exportedArray = exported.Ipv4Cidrs;
            exportedArray[0] = "0.0.0.0/0";
            check(exported.Ipv4Cidrs[0] == "8.8.8.0/23", "exported snapshots cannot be mutated through returned arrays");
            // Every observed fallback entry must be a single-host /32.
            check(RoutingPolicy.ExportObservedGameCidrs(policy).All(delegate(string x) { return x.EndsWith("/32", StringComparison.Ordinal); }),
                "initial observed fallback route export contains host routes only");
            // A file fails as a whole when it holds a default route, a private range, or one bad
            // line after valid ones.
            check(Rejects(delegate { RoutingPolicy.ParseCidrFile(Encoding.UTF8.GetBytes("0.0.0.0/0\n")); })
                && Rejects(delegate { RoutingPolicy.ParseCidrFile(Encoding.UTF8.GetBytes("10.1.0.0/16\n")); })
                && Rejects(delegate { RoutingPolicy.ParseCidrFile(Encoding.UTF8.GetBytes("8.8.8.0/24\ninvalid\n")); }),
                "downloaded country data rejects default routes, private space and partially valid files");
            // Bytes that are not valid UTF-8, and a buffer one byte over MaximumDownloadBytes, are
            // both refused.
            check(Rejects(delegate { RoutingPolicy.ParseCidrFile(new byte[] { 0xff, 0xfe, 0xfd }); })
                && Rejects(delegate { RoutingPolicy.ParseCidrFile(new byte[RoutingPolicy.MaximumDownloadBytes + 1]); }),
                "country data rejects invalid UTF-8 and oversized payloads");
            // Each URI differs from the accepted form in one respect: plain HTTP, another host, an
            // explicit port, or a query string.
            check(Rejects(delegate { RoutingPolicy.ValidateUpdateUri(new Uri("http://rules-update.example/rules/manifest.sha256")); })
                && Rejects(delegate { RoutingPolicy.ValidateUpdateUri(new Uri("https://evil.test/rules/manifest.sha256")); })
                && Rejects(delegate { RoutingPolicy.ValidateUpdateUri(new Uri("https://rules-update.example:8443/rules/manifest.sha256")); })
                && Rejects(delegate { RoutingPolicy.ValidateUpdateUri(new Uri("https://rules-update.example/rules/manifest.sha256?redirect=1")); }),
                "rule updates reject insecure schemes, foreign hosts, alternate ports and query redirects");
            // Acceptance is shown only by the call returning; a throw here escapes Run instead of
            // recording a failed check.
            RoutingPolicy.ValidateUpdateUri(new Uri("https://rules-update.example/rules/v1/manifest.sha256"));
            check(true, "rule updates accept the fixed official HTTPS rule namespace");

            SnapshotTests(check);
        }

        private static void CoverageTests(Action<bool, string> check)
        {
            // A fixed seed makes the randomized cases identical on every run.
            Random random = new Random(1731);
            bool coverage = true;
            // Each of 30 rounds draws 12 prefixes of length 25 to 32 inside one /24, so everything
            // they cover lies in that /24 and can be checked address by address.
            for (int round = 0; round < 30; round++)
            {
                List<Cidr4> original = new List<Cidr4>();
                for (int i = 0; i < 12; i++)
                    original.Add(Cidr4.Parse("8.8.8." + random.Next(256) + "/" + random.Next(25, 33)));
                Cidr4[] merged = Cidr4.Normalize(original);
                // Each of the 256 addresses must be covered by the merged list exactly when it is
                // covered by the original list.
                for (int last = 0; last < 256; last++)
                {
                    IPAddress ip = IPAddress.Parse("8.8.8." + last);
                    if (original.Any(delegate(Cidr4 x) { return x.Contains(ip); }) !=
                        merged.Any(delegate(Cidr4 x) { return x.Contains(ip); })) coverage = false;
                }
                // Merged entries must be sorted and disjoint: each must end before the next one's
                // network address.
                for (int i = 1; i < merged.Length; i++)
                    if (merged[i - 1].LastAddress >= merged[i].Network) coverage = false;
            }
            check(coverage, "CIDR normalization preserves randomized host coverage with sorted disjoint output");
        }

        private static void SnapshotTests(Action<bool, string> check)
        {
            // A unique directory per run keeps runs apart, and the finally block removes it with
            // everything inside.
            string root = Path.Combine(Path.GetTempPath(), "ZaldeVia-routing-policy-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            string target = Path.Combine(root, "rules");
            try
            {
                // The meta payload carries the version string that loaded snapshots report.
                Dictionary<string, byte[]> payload = new Dictionary<string, byte[]> {
                    { "kr.txt", Encoding.UTF8.GetBytes("8.8.8.0/24\n2404:6800::/32\n") },
                    { "seoul-cloud.txt", Encoding.UTF8.GetBytes("8.8.9.0/24\n") },
                    { "snapshot.meta", Encoding.UTF8.GetBytes("version=test-first\n") }
                };
                // The manifest has one line per file, ordered by name with ordinal comparison,
                // each holding the payload hash, a space and the filename, with a final newline;
                // rebuilding it after a payload change yields a new manifest and hash.
                Func<byte[]> manifestBytes = delegate {
                    return Encoding.ASCII.GetBytes(string.Join("\n", payload.OrderBy(delegate(KeyValuePair<string, byte[]> x) { return x.Key; }, StringComparer.Ordinal)
                        .Select(delegate(KeyValuePair<string, byte[]> x) { return RoutingPolicy.Hash(x.Value) + " " + x.Key; })) + "\n");
                };
                byte[] firstManifest = manifestBytes();
                // The manifest's own hash is passed alongside it, and loading checks the manifest
                // against that value.
                string firstHash = RoutingPolicy.Hash(firstManifest);
                Dictionary<string, int> reads = new Dictionary<string, int>(StringComparer.Ordinal);
                // The reader counts reads per name and returns the real payload only the first
                // time; later reads return a default route, which validation rejects, so any
                // second read would fail the load or show in the counts.
                PolicySnapshot parsed = RoutingPolicy.LoadValidatedSnapshot(RoutingPolicy.ParseManifest(firstManifest, firstHash),
                    delegate(string name) {
                        int previous; reads.TryGetValue(name, out previous); reads[name] = previous + 1;
                        return previous == 0 ? payload[name] : Encoding.UTF8.GetBytes("0.0.0.0/0\n");
                    });
                check(reads.Count == 3 && reads.Values.All(delegate(int n) { return n == 1; })
                    && parsed.Version == "test-first" && parsed.Match(IPAddress.Parse("8.8.8.3"), 80, "tcp", true, false) == DestinationPolicy.KoreaCountry,
                    "snapshot parsing uses each exact validated buffer once without a path reopen race");

                // Installing writes the files under target; LoadSnapshot then reads them back from
                // disk and checks them against the same manifest hash.
                PolicySnapshot installed = RoutingPolicy.InstallApprovedSnapshot(target, firstManifest, firstHash, payload);
                check(installed.Version == "test-first"
                    && RoutingPolicy.LoadSnapshot(target, firstHash).Match(IPAddress.Parse("8.8.8.3"), 80, "tcp", true, false) == DestinationPolicy.KoreaCountry,
                    "approved data installs and reloads without any network operation");
                // The active file's bytes are kept to show a failed install leaves them untouched.
                byte[] activeKr = File.ReadAllBytes(Path.Combine(target, "kr.txt"));

                // Replacing one payload in a copy makes its hash disagree with the manifest line
                // and its content a default route.
                Dictionary<string, byte[]> broken = new Dictionary<string, byte[]>(payload);
                broken["kr.txt"] = Encoding.UTF8.GetBytes("0.0.0.0/0\n");
                check(Rejects(delegate { RoutingPolicy.InstallApprovedSnapshot(target, firstManifest, firstHash, broken); })
                    && File.ReadAllBytes(Path.Combine(target, "kr.txt")).SequenceEqual(activeKr),
                    "failed hash or data validation preserves the active snapshot exactly");
                // A hash that differs from the installed manifest's must be refused.
                check(Rejects(delegate { RoutingPolicy.LoadSnapshot(target, new string('0', 64)); }),
                    "snapshot loader refuses a remotely supplied or mismatched manifest hash");
                // A manifest line whose name climbs to the parent directory is refused even though
                // the manifest hash itself matches.
                string traversal = RoutingPolicy.Hash(payload["kr.txt"]) + " ../kr.txt\n";
                check(Rejects(delegate { RoutingPolicy.ParseManifest(Encoding.ASCII.GetBytes(traversal), RoutingPolicy.Hash(Encoding.ASCII.GetBytes(traversal))); }),
                    "manifest paths cannot escape the three approved snapshot filenames");

                // Changing only the meta payload produces a second manifest; installing it moves
                // the first generation aside into a sibling directory.
                payload["snapshot.meta"] = Encoding.UTF8.GetBytes("version=test-second\n");
                byte[] secondManifest = manifestBytes(); string secondHash = RoutingPolicy.Hash(secondManifest);
                RoutingPolicy.InstallApprovedSnapshot(target, secondManifest, secondHash, payload);
                string[] previousGenerations = Directory.GetDirectories(root, "rules.previous-*");
                // Exactly one earlier generation exists, and each directory still loads under its
                // own manifest hash.
                check(previousGenerations.Length == 1
                    && RoutingPolicy.LoadSnapshot(previousGenerations[0], firstHash).Version == "test-first"
                    && RoutingPolicy.LoadSnapshot(target, secondHash).Version == "test-second",
                    "atomic snapshot replacement retains the previous validated directory for rollback");
                // Appending a line to an installed file changes its hash, so loading under the
                // second manifest hash must fail.
                File.AppendAllText(Path.Combine(target, "kr.txt"), "8.8.10.0/24\n");
                check(Rejects(delegate { RoutingPolicy.LoadSnapshot(target, secondHash); }),
                    "snapshot loader detects post-install data tampering");
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
