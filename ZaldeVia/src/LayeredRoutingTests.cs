/*
 * Drives the layered routing components through a caller-supplied check callback that takes a pass
 * flag and a description. Run calls the test groups in a fixed order, and an unexpected exception
 * from one group stops the later ones. Each group builds its own fixtures from local variables
 * captured by lambdas, so fake install, block, health, wait and heartbeat delegates record calls,
 * versions and flags that later checks read back. The groups cover immutable DNS lease snapshots,
 * the blocking policy state machine, shutdown racing a late DNS worker, probe outcome
 * classification, and the bounded probe wait loop.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeVia
{
    /// <summary>
    /// Focused tests for layered allow-list synchronization, policy shutdown and connectivity probes.
    /// </summary>
    internal static class LayeredRoutingTests
    {
        /// <summary>
        /// Supplies defaults so each test varies only the domain, address or TTL it cares about.
        /// The default 30-second TTL is the baseline that the expiry checks count from.
        /// </summary>
        private static DnsLearnedAddress Answer(
            string domain = "login.plaync.com",
            string ip = "203.0.113.42",
            int ttl = 30)
        {
            return new DnsLearnedAddress(domain, System.Net.IPAddress.Parse(ip), ttl);
        }

        /// <summary>
        /// Only IOException and ArgumentOutOfRangeException count as a rejection. A normal return
        /// gives false, and any other exception type escapes the test instead of being scored.
        /// Callers add an explicit return only to make their lambda bind as an Action.
        /// </summary>
        private static bool Rejects(Action action)
        {
            try { action(); return false; }
            catch (System.IO.IOException) { return true; }
            catch (System.ArgumentOutOfRangeException) { return true; }
        }

        /// <summary>
        /// Each group creates fresh state, so the order only decides which failure surfaces first
        /// when an exception escapes a group.
        /// </summary>
        public static void Run(Action<bool, string> check)
        {
            CacheTests(check);
            PolicyTests(check);
            ShutdownTests(check);
            ProbeDiagnosticsTests(check);
            ProbeWaitTests(check);
        }

        /// <summary>
        /// Learn and Expire return new cache instances, so many checks compare an older snapshot
        /// with a newer one to prove the older one did not change. The bounds tests show that the
        /// constructor arguments cap distinct addresses, domains per address, and total leases, in
        /// that order.
        /// </summary>
        private static void CacheTests(Action<bool, string> check)
        {
            // A fixed UTC instant keeps the TTL arithmetic deterministic.
            var now = new DateTime(2026, 11, 1, 0, 0, 0, DateTimeKind.Utc);
            var empty = new LearnedDnsRouteCache(4096, 16, 16384);
            var one = empty.Learn(Answer(), now);
            check(empty.Count == 0 && one.Count == 1 && one.LeaseCount == 1 &&
                one.Cidrs.SequenceEqual(new[] { "203.0.113.42/32" }),
                "learned DNS candidates do not mutate committed route snapshots");
            // The lease is learned at now with a 30-second TTL, so it is still present at +29s and
            // gone at +30s. A lease therefore lives only while the time is before the learned time
            // plus the TTL.
            check(one.Expire(now.AddSeconds(29)).Count == 1 &&
                one.Expire(now.AddSeconds(30)).Count == 0,
                "learned DNS route expires at its exact TTL boundary");

            // The renewed lease is learned at +1s with a TTL of 2, so it ends at +3s. The earlier
            // snapshot still holds its own lease until +30s.
            var renewed = one.Learn(Answer(ttl: 2), now.AddSeconds(1));
            check(renewed.Expire(now.AddSeconds(3)).Count == 0 && one.Expire(now.AddSeconds(3)).Count == 1,
                "renewed DNS domain may shorten a lease without mutating prior snapshot");
            // Two domains share one address, with the first lease ending at +30s and the second at
            // +60s. Count tracks addresses and LeaseCount tracks domain leases, so at +30s there
            // is one address with one lease left.
            var shared = one.Learn(Answer("asset.plaync.com", ttl: 60), now);
            var afterLoginExpiry = shared.Expire(now.AddSeconds(30));
            check(shared.Count == 1 && shared.LeaseCount == 2 &&
                afterLoginExpiry.Count == 1 && afterLoginExpiry.LeaseCount == 1 &&
                afterLoginExpiry.Expire(now.AddSeconds(60)).Count == 0,
                "shared A address keeps independent domain TTLs until the last lease expires");

            // The upper-case name with a trailing dot replaces the existing lease, so LeaseCount
            // stays at 1. Its 5-second TTL takes effect even though the earlier TTL was longer.
            one = one.Learn(Answer("LOGIN.PLAYNC.COM.", ttl: 5), now);
            check(one.LeaseCount == 1 && one.Expire(now.AddSeconds(5)).Count == 0,
                "domain identity normalizes case and trailing root label");

            // A zero TTL is raised to one second, so the lease is still there at 999 ms and gone
            // at 1 s. int.MaxValue is clamped, so that lease is gone once a day has passed.
            var zero = empty.Learn(Answer(ttl: 0), now);
            var oversized = empty.Learn(Answer(ttl: int.MaxValue), now);
            check(zero.Expire(now.AddMilliseconds(999)).Count == 1 &&
                zero.Expire(now.AddSeconds(1)).Count == 0 &&
                oversized.Expire(now.AddDays(1)).Count == 0,
                "DNS TTL zero is bounded to one second and oversized TTL to one day");

            // The limits are 2 addresses, 2 domains per address and 3 leases in total. They are
            // filled with two domains on the first address and one domain on a second address.
            var bounded = new LearnedDnsRouteCache(2, 2, 3)
                .Learn(Answer(), now).Learn(Answer("two.plaync.com"), now)
                .Learn(Answer("three.plaync.com", "203.0.113.43"), now);
            // A third distinct address exceeds the address cap. The rejected call leaves the
            // existing snapshot's counts intact.
            check(Rejects(() => { bounded.Learn(Answer("four.plaync.com", "203.0.113.44"), now); return; }) &&
                bounded.Count == 2 && bounded.LeaseCount == 3,
                "learned address capacity rejects new IP without evicting active committed leases");
            // A third domain on the shared address breaks both the per-address domain cap of 2 and
            // the total lease cap of 3.
            check(Rejects(() => { bounded.Learn(Answer("four.plaync.com"), now); return; }),
                "per-IP domain and total lease limits reject unbounded aliases");
            // The address and per-address limits here are 3, so only the total lease cap of 2 can
            // reject the third answer.
            var leaseBounded = new LearnedDnsRouteCache(3, 3, 2)
                .Learn(Answer(), now).Learn(Answer("two.plaync.com", "203.0.113.43"), now);
            check(Rejects(() => { leaseBounded.Learn(Answer("three.plaync.com", "203.0.113.44"), now); return; }),
                "global lease cap is enforced independently from IP and per-IP limits");
            // One minute later, every 30-second lease has lapsed. Learn drops them before applying
            // the caps, so only the fresh address remains.
            check(bounded.Learn(Answer("fresh.plaync.com", "203.0.113.44"), now.AddMinutes(1)).Count == 1,
                "expired leases reclaim capacity before accepting a fresh DNS answer");
            // Each constructor argument is set one above its maximum of 4096, 16 or 16384 and must
            // be rejected.
            check(Rejects(() => { new LearnedDnsRouteCache(4097, 16, 16384); return; }) &&
                Rejects(() => { new LearnedDnsRouteCache(1, 17, 16384); return; }) &&
                Rejects(() => { new LearnedDnsRouteCache(1, 1, 16385); return; }),
                "cache constructor cannot exceed production address domain or lease bounds");
            // The inputs are an empty label between dots, a negative TTL, and an IPv6 address, and
            // each must be refused.
            check(Rejects(() => { empty.Learn(Answer("bad..plaync.com"), now); return; }) &&
                Rejects(() => { empty.Learn(Answer(ttl: -1), now); return; }) &&
                Rejects(() => { empty.Learn(Answer(ip: "2001:db8::1"), now); return; }),
                "cache rejects malformed domain negative TTL and unsupported IPv6 lease");

            // Cidrs hands out a separate array, so overwriting an element with a catch-all route
            // leaves the snapshot unchanged.
            var exported = shared.Cidrs;
            exported[0] = "0.0.0.0/0";
            check(shared.Cidrs.SequenceEqual(new[] { "203.0.113.42/32" }),
                "exported learned CIDRs cannot mutate an active cache snapshot");
        }

        /// <summary>
        /// The fake installer enforces strictly increasing versions and can be made to fail through
        /// the fail flag. The block delegate mirrors the policy's blocked state into a local, and
        /// the health delegate reports the direct route. The domain filter accepts only one suffix,
        /// and the fifth argument is passed as null.
        /// </summary>
        private static void PolicyTests(Action<bool, string> check)
        {
            var now = new DateTime(2026, 11, 1, 0, 0, 0, DateTimeKind.Utc);
            bool healthy = true, blocked = false, fail = false;
            int calls = 0;
            ulong previous = 0;
            string[] installed = null;
            LayeredPolicyState state = null;
            bool preAckTableUnchanged = false;
            // previous and calls are updated before the simulated failure is thrown, so a failed
            // install still uses up a version and counts as a call.
            state = new LayeredPolicyState((networks, version) => {
                if (version <= previous) throw new Exception("policy version did not advance");
                previous = version;
                calls++;
                if (fail) throw new System.IO.IOException("synthetic native ACK failure");
                // This runs inside the install callback. If a one-route table arrives while Count
                // is still 0, the learned route is committed only after the install returns.
                if (networks.Length == 1 && state.Count == 0) preAckTableUnchanged = true;
                installed = (string[])networks.Clone();
            }, value => blocked = value, () => healthy,
                domain => domain != null && domain.EndsWith(".plaync.com", StringComparison.OrdinalIgnoreCase),
                null);
            // Initialize performs the first install, with an empty table, and leaves capture
            // blocked.
            state.Initialize();
            check(blocked && state.IsBlocked && calls == 1 && installed.Length == 0,
                "policy initializes a blocked acknowledged empty dynamic snapshot");
            // Resume installs again, raising the call count to 2, and checks health before it
            // unblocks.
            state.Resume(now);
            check(!blocked && !state.IsBlocked && !state.HasFault && calls == 2,
                "resume confirms route and native policy ACK before unblocking");

            state.Learn(Answer("login.plaync.com", ttl: 5), now);
            check(preAckTableUnchanged && state.Count == 1 && installed.SequenceEqual(new[] { "203.0.113.42/32" }),
                "DNS callback exposes committed learned route only after native acknowledgement");
            int ackCalls = calls;
            // Only the TTL changes for the same domain and address, so the route set is unchanged
            // and no install is made.
            state.Learn(Answer("login.plaync.com", ttl: 3), now.AddSeconds(1));
            check(calls == ackCalls && state.Count == 1,
                "TTL-only refresh avoids unnecessary native network replacement");
            // The first answer fails the domain filter, and the second is a private address for an
            // allowed domain. Neither throws, neither installs, and neither changes Count.
            state.Learn(Answer("other.example.com", "203.0.113.70"), now);
            state.Learn(Answer("login.plaync.com", "192.168.1.2"), now);
            check(calls == ackCalls && state.Count == 1,
                "unknown-domain and private-address DNS callbacks cannot add tunnel routes");

            // A failed install for a new address throws IOException, keeps the committed single
            // route, sets the fault, and blocks capture.
            fail = true;
            check(Rejects(() => state.Learn(Answer("new.plaync.com", "203.0.113.43"), now)) &&
                state.Count == 1 && blocked && state.HasFault,
                "failed new-IP ACK preserves committed cache and blocks capture");
            // The lease was refreshed at +1s with a 3-second TTL, so it ended at +4s. At +5s,
            // removing it needs an install, which still fails, so the expired entry stays
            // committed.
            state.Tick(now.AddSeconds(5));
            check(state.Count == 1 && state.HasFault && blocked,
                "failed expiry ACK retains expired candidate for a later retry");
            fail = false;
            // The retry succeeds and empties the table, which clears the fault. Capture stays
            // blocked until an explicit Resume.
            state.Tick(now.AddSeconds(6));
            check(state.Count == 0 && installed.Length == 0 && blocked && state.IsBlocked && !state.HasFault,
                "successful expiry retry repairs the acknowledged table without automatically clearing critical suspension");
            state.Resume(now.AddSeconds(6));
            check(!state.IsBlocked && !blocked,
                "acknowledgement fault recovery requires explicit route-verified resume before unblocking");

            // After an explicit suspend, a Resume whose install fails must throw IOException and
            // leave the block and the fault in place.
            state.Suspend();
            fail = true;
            bool failedResumeThrew = false;
            try { state.Resume(now.AddSeconds(7)); }
            catch (System.IO.IOException) { failedResumeThrew = true; }
            check(failedResumeThrew && state.HasFault && state.IsBlocked && blocked,
                "resume never clears block or policy fault after a native ACK failure");
            fail = false;
            // The background Tick retries and clears the fault, but it does not lift the explicit
            // suspension.
            state.Tick(now.AddSeconds(8));
            check(!state.HasFault && state.IsBlocked && blocked,
                "background policy recovery cannot override explicit suspension");
            // With the health delegate reporting false, Resume throws InvalidOperationException
            // and capture stays blocked.
            healthy = false;
            bool healthResumeThrew = false;
            try { state.Resume(now.AddSeconds(9)); }
            catch (InvalidOperationException) { healthResumeThrew = true; }
            check(healthResumeThrew && state.IsBlocked && blocked,
                "lost direct route cannot resume capture or fall back to direct traffic");
            healthy = true;
            // Capture is resumed and holds a live lease. Health is then lost, so the next Tick
            // must block.
            state.Resume(now.AddSeconds(10));
            state.Learn(Answer(ttl: 30), now.AddSeconds(10));
            healthy = false;
            state.Tick(now.AddSeconds(11));
            check(state.IsBlocked && blocked,
                "periodic route protection blocks capture when its original route becomes unsafe");
            healthy = true;
            // Health returning is not enough for Tick to unblock; only an explicit Resume
            // unblocks.
            state.Tick(now.AddSeconds(12));
            check(state.IsBlocked && blocked,
                "route recovery requires an explicit resume rather than timer-only unblocking");
            state.Resume(now.AddSeconds(13));
            check(!state.IsBlocked && !blocked,
                "explicit resume can recover route suspension after a new policy ACK");
            // After StopAndRun, Learn throws ObjectDisposedException. Tick makes no install calls,
            // so the call count stays at its value when the policy stopped.
            state.StopAndRun(() => { });
            int stoppedCalls = calls;
            bool learnDisposed = false;
            try { state.Learn(Answer(ttl: 30), now); }
            catch (ObjectDisposedException) { learnDisposed = true; }
            state.Tick(now);
            check(learnDisposed && state.IsBlocked && calls == stoppedCalls,
                "stopped policy rejects late DNS callbacks and performs no timer updates");
        }

        /// <summary>
        /// The worker is parked on an event until the StopAndRun action releases it. The action
        /// then waits up to 2 s for the worker. If the gate that Learn uses were held while the
        /// action ran, the worker could not finish and the wait would time out. Because the policy
        /// is already stopped, the worker's Learn sees ObjectDisposedException.
        /// </summary>
        private static void ShutdownTests(Action<bool, string> check)
        {
            DateTime now = DateTime.UtcNow;
            bool blocked = false;
            int shutdowns = 0;
            ManualResetEventSlim workerStarted = null, allowWorker = null;
            Task worker = null;
            bool callbackRejected = false;
            LayeredPolicyState state = null;
            state = new LayeredPolicyState(
                (networks, version) => { }, value => blocked = value, () => true,
                domain => true, null);
            state.Initialize();
            state.Resume(now);
            workerStarted = new ManualResetEventSlim(false);
            allowWorker = new ManualResetEventSlim(false);
            worker = Task.Run(() => {
                workerStarted.Set();
                allowWorker.Wait();
                try { state.Learn(Answer(ttl: 30), now); }
                catch (ObjectDisposedException) { callbackRejected = true; }
            });
            // Waiting for the started signal fixes the interleaving through events rather than
            // timing, so the worker is known to be parked before the stop begins.
            if (!workerStarted.Wait(2000)) throw new Exception("shutdown test worker did not start");
            state.StopAndRun(() => {
                shutdowns++;
                allowWorker.Set();
                if (!worker.Wait(2000)) {
                    throw new Exception("native shutdown joined DNS callback while holding the policy gate");
                }
            });
            check(callbackRejected && blocked && shutdowns == 1,
                "native shutdown can join a late DNS worker without holding its policy gate");
            // A second StopAndRun must not run its action again, so shutdowns stays at 1.
            state.StopAndRun(() => shutdowns++);
            check(shutdowns == 1,
                "concurrent or repeated stop cannot dispose native resources twice");
            workerStarted.Dispose();
            allowWorker.Dispose();

            // The block delegate succeeds on its first call, from Initialize, and throws on every
            // later call. This makes the final block during StopAndRun the call that fails.
            bool release = false;
            int blocks = 0;
            var failing = new LayeredPolicyState(
                (networks, version) => { }, value => { blocks++; if (blocks > 1) throw new System.IO.IOException("synthetic block failure"); },
                () => true, domain => true, null);
            failing.Initialize();
            // Even when that block fails, StopAndRun still runs the release action, reports the
            // IOException, and leaves the policy blocked.
            check(Rejects(() => failing.StopAndRun(() => release = true)) &&
                release && failing.IsBlocked,
                "shutdown still releases workers and resources when final native block call fails");
        }
        /// <summary>
        /// Evaluate takes the wire result, the exit code, a third flag, TCP and UDP forwarding
        /// observations, and local health. The checks map each combination to success, failure-kind
        /// flags, criticality and a stable diagnostic code. The helper-deadline cases set the third
        /// flag.
        /// </summary>
        private static void ProbeDiagnosticsTests(Action<bool, string> check)
        {
            // The exit address carried here must never reach a message, which the leak check below
            // verifies.
            var observedSuccess = new ProbeWireResult(
                ProbeCheckStatus.Success, ProbeCheckStatus.Success, "203.0.113.9");
            // The exit code passed is 0 for a successful wire result and 1 otherwise; the last
            // two flags say whether local TCP and UDP forwarding were observed.
            Func<ProbeWireResult, bool, bool, ConnectivityProbeResult> Eval = (wire, tcp, udp) =>
                ConnectivityProbeResult.Evaluate(
                    wire, wire.Success ? 0 : 1,
                    false, tcp, udp, RoutingLocalHealth.Healthy);

            // Both transports succeed and both local counters are seen, which is the only case
            // here that yields probe-ok.
            check(Eval(observedSuccess, true, true).IsSuccess &&
                !Eval(observedSuccess, true, true).IsLocalCritical &&
                Eval(observedSuccess, true, true).DiagnosticCode == "probe-ok",
                "probe success requires both ordinary transport responses and both local forwarding counters");

            // A TCP timeout without a TCP observation is a public-side failure, recorded as Tcp
            // plus Timeout. It is not critical.
            var publicTimeout = Eval(
                new ProbeWireResult(ProbeCheckStatus.Timeout, ProbeCheckStatus.Success, null), false, true);
            check(!publicTimeout.IsSuccess && !publicTimeout.IsLocalCritical &&
                publicTimeout.FailureKind == (ConnectivityProbeFailure.Tcp | ConnectivityProbeFailure.Timeout) &&
                publicTimeout.DiagnosticCode == "probe-tcp-timeout",
                "TCP-only public deadline is diagnostic rather than evidence of a capture defect");

            // An invalid UDP response sets only the Udp flag, without Timeout, and the code names
            // the status.
            var udpProtocol = Eval(
                new ProbeWireResult(ProbeCheckStatus.Success, ProbeCheckStatus.InvalidResponse, null), true, false);
            check(!udpProtocol.IsLocalCritical && udpProtocol.FailureKind == ConnectivityProbeFailure.Udp &&
                udpProtocol.DiagnosticCode == "probe-udp-invalid-response" &&
                udpProtocol.UdpStatus == ProbeCheckStatus.InvalidResponse,
                "UDP-only invalid STUN response remains a noncritical protocol diagnostic");

            // When both sides fail, the code joins the two reasons with a plus sign and sets no
            // Capture bit.
            var publicBothTimeout = Eval(
                new ProbeWireResult(ProbeCheckStatus.Transport, ProbeCheckStatus.Timeout, null), false, false);
            check(!publicBothTimeout.IsLocalCritical &&
                (publicBothTimeout.FailureKind & ConnectivityProbeFailure.Capture) == 0 &&
                publicBothTimeout.DiagnosticCode == "probe-tcp-transport+udp-timeout",
                "two failed external requests with unchanged counters never falsely prove capture failure");

            // There is no wire result and no exit code, and the deadline flag is set. With healthy
            // local state, the outcome is a plain noncritical timeout.
            var missing = ConnectivityProbeResult.Evaluate(
                null, null, true, false, false, RoutingLocalHealth.Healthy);
            check(!missing.IsLocalCritical && missing.FailureKind == ConnectivityProbeFailure.Timeout &&
                missing.DiagnosticCode == "probe-timeout",
                "helper deadline with healthy local state does not request suspension or route removal");

            // The external requests succeed but the forwarding counters stay unchanged. That is a
            // critical capture failure, named per protocol or for both.
            var tcpCapture = Eval(observedSuccess, false, true);
            var udpCapture = Eval(observedSuccess, true, false);
            var bothCapture = Eval(observedSuccess, false, false);
            check(tcpCapture.IsLocalCritical && tcpCapture.DiagnosticCode == "capture-tcp" &&
                udpCapture.IsLocalCritical && udpCapture.DiagnosticCode == "capture-udp" &&
                bothCapture.DiagnosticCode == "capture-tcp-udp",
                "successful external probes without matching bound-proxy evidence are critical per-protocol capture failures");
            // Successful but unobserved TCP yields capture-tcp, and the unrelated UDP timeout does
            // not change the code.
            var unobservedTcp = Eval(
                new ProbeWireResult(ProbeCheckStatus.Success, ProbeCheckStatus.Timeout, null), false, false);
            check(unobservedTcp.IsLocalCritical && (unobservedTcp.FailureKind & ConnectivityProbeFailure.Capture) != 0 &&
                unobservedTcp.DiagnosticCode == "capture-tcp",
                "successful unobserved TCP still proves capture mismatch when unrelated UDP times out");

            // Enumerating RoutingLocalHealth means any added non-Healthy value is covered too.
            // Each one must override the helper deadline with a critical LocalState result whose
            // code comes from LocalCode and starts with "local-".
            bool allStateCodes = true;
            foreach (RoutingLocalHealth state in Enum.GetValues(typeof(RoutingLocalHealth))) {
                if (state == RoutingLocalHealth.Healthy) continue;
                var local = ConnectivityProbeResult.Evaluate(null, null, true, false, false, state);
                allStateCodes &= local.IsLocalCritical && local.FailureKind == ConnectivityProbeFailure.LocalState &&
                    local.DiagnosticCode == ConnectivityProbeResult.LocalCode(state) &&
                    local.DiagnosticCode.StartsWith("local-", StringComparison.Ordinal);
            }
            check(allStateCodes, "route engine policy DNS and disposed-state failures take precedence over every helper deadline or missing response");
            // Local health wins even over a fully successful probe: PolicyFault gives
            // local-policy-ack, and Suspended stays critical.
            check(ConnectivityProbeResult.Evaluate(observedSuccess, 0, false, true, true, RoutingLocalHealth.PolicyFault).DiagnosticCode == "local-policy-ack" &&
                ConnectivityProbeResult.Evaluate(observedSuccess, 0, false, true, true, RoutingLocalHealth.Suspended).IsLocalCritical,
                "external recovery cannot clear acknowledgement faults or deliberately suspended local policy");

            // A missing wire result with exit code 1, a successful result with exit code 1, and a
            // NotRun status all map to "probe-unavailable" and are not critical.
            var missingOneSide = ConnectivityProbeResult.Evaluate(
                null, 1, false, false, false, RoutingLocalHealth.Healthy);
            var inconsistentExitCode = ConnectivityProbeResult.Evaluate(
                observedSuccess, 1, false, true, true, RoutingLocalHealth.Healthy);
            var unavailableHelper = Eval(
                new ProbeWireResult(ProbeCheckStatus.NotRun, ProbeCheckStatus.Timeout, null), false, false);
            check(!missingOneSide.IsLocalCritical && !inconsistentExitCode.IsLocalCritical && !unavailableHelper.IsLocalCritical &&
                new[] { missingOneSide, inconsistentExitCode, unavailableHelper }.All(value =>
                    value.DiagnosticCode == "probe-unavailable"),
                "missing malformed inconsistent or unattempted helper results are execution diagnostics rather than invented public-network failures");
            // The capture results were built from the wire result that carries the exit address.
            // Including them shows that the address is not copied into Message.
            var allResults = new[] { publicTimeout, udpProtocol, publicBothTimeout, missing,
                tcpCapture, udpCapture, bothCapture, missingOneSide, inconsistentExitCode };
            check(allResults.All(value =>
                !value.Message.Contains("203.0.113.9") && !value.Message.Contains("PrivateKey") &&
                    !value.DiagnosticCode.Contains(" ")),
                "diagnostic messages and stable health codes never include the verified exit address or key material");
            // Every pairing of the four failure statuses must produce exactly the joined token
            // form, for example probe-tcp-timeout+udp-name-resolution. Each code may be at most 96
            // characters and may use only lowercase letters, hyphens and plus signs.
            bool codesAreBoundedTokens = true;
            var protocolStatuses = new[] {
                ProbeCheckStatus.Timeout, ProbeCheckStatus.Transport,
                ProbeCheckStatus.InvalidResponse, ProbeCheckStatus.NameResolution };
            foreach (var tcpStatus in protocolStatuses) {
                foreach (var udpStatus in protocolStatuses) {
                    string code = Eval(new ProbeWireResult(tcpStatus, udpStatus, null), false, false).DiagnosticCode;
                    if (code != "probe-tcp-" + ProbeWireResult.Token(tcpStatus) +
                            "+udp-" + ProbeWireResult.Token(udpStatus) ||
                        code.Length > 96 || code.Any(c => (c < 'a' || c > 'z') && c != '-' && c != '+')) {
                        codesAreBoundedTokens = false;
                    }
                }
            }
            // When TCP succeeds and is observed, only the UDP part appears in the code.
            check(codesAreBoundedTokens &&
                Eval(new ProbeWireResult(ProbeCheckStatus.Success, ProbeCheckStatus.NameResolution, null),
                    true, false).DiagnosticCode == "probe-udp-name-resolution",
                "persisted health codes retain each failed protocol reason using only bounded fixed lowercase tokens");

            // The exception keeps the same result object and its message, and it carries no inner
            // exception.
            var typed = new ConnectivityProbeException(publicTimeout);
            check(object.ReferenceEquals(typed.Result, publicTimeout) && typed.Message == publicTimeout.Message &&
                typed.InnerException == null,
                "typed probe exception carries structured safe outcomes without leaking raw inner exception details");
        }
        /// <summary>
        /// Wait takes a bounded wait call that reports helper completion, a cancellation query, a
        /// safety check, an optional heartbeat and a clock. It returns true when the helper
        /// finishes and false at the deadline. Each fake wait advances the fake clock by 200 ms.
        /// </summary>
        private static void ProbeWaitTests(Action<bool, string> check)
        {
            long elapsed = 0;
            int waits = 0, pulses = 0, safety = 0;
            bool bounded = true;
            // The helper completes on the 13th wait, at 2600 ms. The heartbeat fires at the 1000
            // and 2000 ms marks, giving 2 pulses, and the safety check runs at least once per
            // wait.
            bool completed = ConnectivityProbeWaiter.Wait(milliseconds => {
                bounded = bounded && milliseconds > 0 && milliseconds <= 200;
                waits++;
                elapsed += 200;
                return waits == 13;
            }, () => false, () => safety++, () => pulses++, () => elapsed);
            check(completed && bounded && pulses == 2 && safety >= waits &&
                elapsed == 2600,
                "probe wait polls local safety within 200ms and renews the service heartbeat each second");

            elapsed = 0; waits = 0;
            bool cancelled = false;
            bool stopCancelled = false;
            try {
                // Cancellation turns true during the first wait, so the next poll throws
                // OperationCanceledException after exactly one wait.
                ConnectivityProbeWaiter.Wait(milliseconds => {
                    waits++;
                    elapsed += 200;
                    cancelled = true;
                    return false;
                }, () => cancelled, () => { }, () => { }, () => elapsed);
            }
            catch (OperationCanceledException) { stopCancelled = true; }
            check(stopCancelled && waits == 1,
                "stop cancellation interrupts a running helper wait at the next bounded poll");

            bool preCancelled = false;
            waits = 0;
            try {
                // Cancellation is already set, so Wait throws before calling the wait delegate,
                // even though that delegate would report success.
                ConnectivityProbeWaiter.Wait(
                    _ => { waits++; return true; }, () => true, () => { }, null, () => 0);
            }
            catch (OperationCanceledException) { preCancelled = true; }
            check(preCancelled && waits == 0,
                "a pre-existing stop request wins before any helper wait or successful result");

            var expected = new InvalidOperationException("synthetic protected-state failure");
            Exception heartbeatFailure = null;
            // The clock starts at 1000 ms and each wait adds 1000 ms, so the heartbeat is reached
            // and throws. The exception must propagate as the same object, not wrapped.
            elapsed = 1000;
            try {
                ConnectivityProbeWaiter.Wait(_ => { elapsed += 1000; return false; }, () => false, () => { },
                    () => { throw expected; }, () => elapsed);
            }
            catch (Exception ex) { heartbeatFailure = ex; }
            check(object.ReferenceEquals(heartbeatFailure, expected),
                "heartbeat failures preserve the original caller exception for critical service handling");

            var local = new ConnectivityProbeException(ConnectivityProbeResult.Evaluate(
                null, null, true, false, false, RoutingLocalHealth.EngineStopped));
            Exception priorityFailure = null;
            try {
                // The clock already reads the 30000 ms deadline, yet the throwing safety check
                // wins. The stopped-engine exception surfaces instead of the false deadline
                // result.
                ConnectivityProbeWaiter.Wait(_ => false, () => false, () => { throw local; }, null,
                    () => 30000);
            }
            catch (Exception ex) { priorityFailure = ex; }
            check(object.ReferenceEquals(priorityFailure, local),
                "a stopped capture engine takes precedence over a simultaneous external-helper deadline");

            elapsed = 0; waits = 0;
            // 150 waits of 200 ms reach the 30000 ms deadline, and Wait returns false. The
            // heartbeat here is null and is never called.
            bool deadlineReached = !ConnectivityProbeWaiter.Wait(milliseconds => {
                waits++;
                elapsed += 200;
                return false;
            }, () => false, () => { }, null, () => elapsed);
            check(deadlineReached && elapsed == 30000 &&
                waits == 150,
                "an external helper deadline terminates the bounded wait without modifying policy state");
        }
    }
}
