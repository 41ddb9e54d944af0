/*
 * Drives one RoutingHealthController through a scripted timeline on a hand-advanced TimeSpan clock
 * and reports each expectation through the caller's check delegate as a pass flag plus
 * description. The timeline runs through four stages in order: normal probing, soft probe failures
 * that never suspend, a local suspension with failed recoveries and growing backoff, then a
 * successful recovery and a second incident. Each step relies on the counts and deadlines left by
 * the step before, so reordering calls means rewriting the expected numbers. It ends by checking
 * SafeCode filtering and XML round-trips of RoutingSessionStatus.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace ZaldeVia
{
    internal static class RoutingHealthTests
    {
        /// <summary>
        /// Returns true only when the action throws InvalidOperationException; a normal return
        /// counts as not rejected, and any other exception type escapes to the caller instead of
        /// counting as a rejection.
        /// </summary>
        private static bool Rejected(Action action)
        {
            try
            {
                action();
                return false;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
        }

        internal static void Run(Action<bool, string> check)
        {
            // The controller is handed the time on every call, so the test advances this local
            // value instead of sleeping; starting at zero makes the first probe due exactly 60
            // seconds later.
            TimeSpan current = TimeSpan.Zero;
            RoutingHealthController health = new RoutingHealthController(current);
            check(!health.IsSuspended && health.HealthCode == "ok" && !health.ProbeDue(TimeSpan.FromSeconds(59.999))
                && health.ProbeDue(TimeSpan.FromSeconds(60)),
                "health checks first become due at the monotonic 60-second boundary");

            // One failure at the first due probe only raises ProbeFailures to 1; no recovery
            // deadline exists, so RecoveryDue stays false even at the same instant.
            current = TimeSpan.FromSeconds(60);
            health.ProbeFailed(current, "probe-udp-timeout");
            check(!health.IsSuspended && health.ProbeFailures == 1 && health.RecoveryAttempts == 0
                && !health.RecoveryDue(current),
                "one failed public UDP check preserves game flows and never schedules a safety pause");
            // After one failure the message must use the keep wording and not the pause wording,
            // and the next probe moves in to 5 seconds after the failure instead of the normal 60.
            check(!health.Message(current).Contains("暂停")
                && health.Message(current).Contains("保持")
                && !health.ProbeDue(current.Add(TimeSpan.FromSeconds(4.999)))
                && health.ProbeDue(current.Add(TimeSpan.FromSeconds(5))),
                "first public failure warns and schedules a bounded five-second recheck");

            // A second failure of a different kind still counts as consecutive, giving 2, and
            // keeps the 5-second recheck.
            current = current.Add(TimeSpan.FromSeconds(5));
            health.ProbeFailed(current, "probe-tcp-transport");
            check(health.ProbeFailures == 2 && !health.IsSuspended
                && health.ProbeDue(current.Add(TimeSpan.FromSeconds(5))),
                "two different public failures remain observational and retain the route");

            // A single success resets the count to zero, so a check 59 seconds later is not yet
            // due.
            current = current.Add(TimeSpan.FromSeconds(5));
            health.ProbeSucceeded(current);
            check(health.ProbeFailures == 0 && health.HealthCode == "ok" && !health.IsSuspended
                && health.Message(current) == "游戏分流正常。"
                && !health.ProbeDue(current.Add(TimeSpan.FromSeconds(59))),
                "one complete check clears consecutive failures and returns to normal cadence");

            // Four failures spaced one minute apart build a run of 4 consecutive failures.
            for (int i = 0; i < 4; i++)
            {
                current = current.Add(TimeSpan.FromSeconds(60));
                health.ProbeFailed(current, "probe-udp-timeout");
            }
            check(health.ProbeFailures == 4
                && !health.IsSuspended && health.Message(current).Contains("持续异常")
                && !health.Message(current).Contains("暂停"),
                "persistent public target failure cannot itself tear down a working game connection");
            // With 4 consecutive failures the recheck interval is 30 seconds, between the 5-second
            // first recheck and the 60-second normal cadence.
            check(!health.ProbeDue(current.Add(TimeSpan.FromSeconds(29.999)))
                && health.ProbeDue(current.Add(TimeSpan.FromSeconds(30))),
                "persistent warnings use a slower 30-second cadence instead of a probe storm");

            // Suspend returns true when it moves the controller into suspension; the health code
            // becomes the given reason, and recovery waits for a deadline, so RecoveryDue is false
            // at the same instant.
            check(health.Suspend(current, "local-policy") && health.IsSuspended
                && health.HealthCode == "local-policy" && !health.RecoveryDue(current),
                "independent local policy failure immediately enters safety suspension despite soft-warning state");
            // While suspended, both probe outcome calls must throw InvalidOperationException and
            // leave the suspension in place.
            check(Rejected(delegate { health.ProbeSucceeded(current); })
                && Rejected(delegate { health.ProbeFailed(current, "probe-udp-timeout"); })
                && health.IsSuspended,
                "a late public probe result cannot clear or replace a local safety suspension");

            // The retry deadline is 3 seconds after the first Suspend call.
            TimeSpan incidentRecovery = current.Add(TimeSpan.FromSeconds(3));
            // A second Suspend two seconds later returns false, keeps the first reason and leaves
            // the deadline at the original 3 seconds: one millisecond before it is not due, the
            // deadline itself is.
            check(!health.Suspend(current.Add(TimeSpan.FromSeconds(2)), "local-route")
                && health.HealthCode == "local-policy"
                && !health.RecoveryDue(incidentRecovery.Subtract(TimeSpan.FromMilliseconds(1)))
                && health.RecoveryDue(incidentRecovery),
                "polling the already blocked session preserves incident reason and its original three-second retry deadline");
            // BeginRecovery at the suspension instant is 3 seconds early, so it must throw and
            // leave the attempt count at 0.
            check(Rejected(delegate { health.BeginRecovery(current); }) && health.RecoveryAttempts == 0,
                "recovery cannot begin early or consume an attempt before its deadline");
            // A fixed UTC instant lets RecoveryAfterUtc be compared in exact ticks.
            DateTime nowUtc = new DateTime(2026, 11, 2, 0, 0, 0, DateTimeKind.Utc);
            // RecoveryAfterUtc maps the monotonic deadline onto the supplied wall clock: with 3
            // seconds remaining it must equal the given UTC time plus 3 seconds.
            check(health.RecoveryAfterUtc(current, nowUtc)
                    == nowUtc.AddSeconds(3).Ticks
                && !health.Message(current).Contains("正在验证"),
                "waiting status reports a real retry deadline rather than pretending a recovery is in progress");

            // Starting at the deadline counts attempt 1 and marks recovery in progress; while in
            // progress no further recovery is due even an hour later, and the wall-clock deadline
            // reads 0.
            current = incidentRecovery;
            health.BeginRecovery(current);
            check(health.IsSuspended && health.RecoveryInProgress && health.RecoveryAttempts == 1
                && !health.RecoveryDue(current.Add(TimeSpan.FromHours(1))) && health.RecoveryAfterUtc(current, nowUtc) == 0
                && health.Message(current).Contains("正在验证"),
                "only an actual recovery attempt displays verification in progress and prevents overlapping attempts");
            check(Rejected(delegate { health.BeginRecovery(current); }),
                "an in-flight recovery cannot start another attempt");
            // A failed attempt ends the in-progress state but keeps the suspension and the attempt
            // count; the next deadline is measured from this completion time.
            health.RecoveryFailed(current, "probe-udp-timeout");
            check(health.IsSuspended && !health.RecoveryInProgress && health.RecoveryAttempts == 1
                && health.Message(current).Contains("恢复验证未通过") && !health.Message(current).Contains("正在验证"),
                "public failure during strict recovery remains blocked and is labelled as unverified rather than proven tunnel failure");
            check(!health.RecoveryDue(current.Add(TimeSpan.FromSeconds(7.999)))
                && health.RecoveryDue(current.Add(TimeSpan.FromSeconds(8))),
                "failed first recovery schedules an eight-second backoff from completion");

            // Backoff grows per attempt: 8 seconds after the first failure, 20 after the second,
            // then 60 after the third.
            current = current.Add(TimeSpan.FromSeconds(8));
            health.BeginRecovery(current);
            health.RecoveryFailed(current, "local-route");
            check(health.RecoveryAttempts == 2 && !health.RecoveryDue(current.Add(TimeSpan.FromSeconds(19.999)))
                && health.RecoveryDue(current.Add(TimeSpan.FromSeconds(20))),
                "failed second recovery schedules a 20-second backoff");
            current = current.Add(TimeSpan.FromSeconds(20));
            health.BeginRecovery(current);
            health.RecoveryFailed(current, "probe-tcp-transport");
            check(health.RecoveryAttempts == 3 && !health.RecoveryDue(current.Add(TimeSpan.FromSeconds(59.999)))
                && health.RecoveryDue(current.Add(TimeSpan.FromSeconds(60))),
                "three failed quick attempts enter a 60-second retry cadence instead of permanent suspension");

            // A hundred more one-minute attempts take the count to 103 while the interval stays at
            // 60 seconds, with no cap that ends retries.
            for (int i = 0; i < 100; i++)
            {
                current = current.Add(TimeSpan.FromSeconds(60));
                health.BeginRecovery(current);
                health.RecoveryFailed(current, "probe-udp-timeout");
            }
            check(health.IsSuspended
                && health.RecoveryAttempts == 103
                && health.RecoveryDue(current.Add(TimeSpan.FromSeconds(60)))
                && !health.Message(current).Contains("正在验证"),
                "long outages retain same-line retries after the historical three-attempt limit without misleading in-progress status");

            // One successful recovery resets attempts, probe failures and health code together and
            // clears the wall-clock deadline.
            current = current.Add(TimeSpan.FromSeconds(60));
            health.BeginRecovery(current);
            health.RecoverySucceeded(current);
            check(!health.IsSuspended && !health.RecoveryInProgress && health.RecoveryAttempts == 0
                 && health.ProbeFailures == 0 && health.HealthCode == "ok"
                 && health.RecoveryAfterUtc(current, nowUtc) == 0,
                "verified recovery clears attempts, probe warnings and all suspended deadlines");
            // The next probe is measured from the recovery time at the normal 60 seconds.
            check(!health.ProbeDue(current.Add(TimeSpan.FromSeconds(59.999)))
                 && health.ProbeDue(current.Add(TimeSpan.FromSeconds(60))),
                "verified recovery restarts the normal probe interval from completion");

            // A new Suspend after success starts a new incident, so its first attempt 3 seconds
            // later counts as 1 rather than continuing the earlier count.
            health.Suspend(current, "capture-tcp");
            current = current.Add(TimeSpan.FromSeconds(3));
            health.BeginRecovery(current);
            check(health.RecoveryAttempts == 1,
                "a later independent incident receives a fresh retry sequence after earlier successful recovery");
            // Once recovered there is no attempt to complete, so a second RecoverySucceeded or any
            // RecoveryFailed must throw.
            health.RecoverySucceeded(current);
            check(Rejected(delegate { health.RecoverySucceeded(current); })
                && Rejected(delegate { health.RecoveryFailed(current, "probe-timeout"); }),
                "stale completion cannot mutate an unrelated healthy session");
            // In a healthy session both the wait and the wall-clock deadline are zero whatever
            // wall-clock time is supplied, here a year either side.
            check(health.RecoveryWaitSeconds(current) == 0
                && health.RecoveryAfterUtc(current, nowUtc.AddYears(-1)) == 0
                && health.RecoveryAfterUtc(current, nowUtc.AddYears(1)) == 0,
                "wall-clock changes cannot create a recovery deadline in a healthy session");

            // Each entry must map to the fallback code: an endpoint with a port, a key-value
            // credential, an embedded line break, a 97-character string, empty and null.
            string[] unsafeCodes = new string[] {
                "192.0.2.1:51820", "password=secret", "local-route\r\ninjected", new string('x', 97), "", null
            };
            foreach (string unsafeCode in unsafeCodes)
                check(RoutingHealthController.SafeCode(unsafeCode) == "probe-unknown",
                    "diagnostic code rejects addresses credentials unbounded or unstructured content");
            // A code made of lowercase words joined by hyphens and a plus sign passes through
            // unchanged.
            check(RoutingHealthController.SafeCode("probe-tcp-transport+udp-timeout") == "probe-tcp-transport+udp-timeout",
                "structured protocol-stage diagnostic codes remain readable without endpoint details");

            // The status is serialized with XmlSerializer into a string and read back, so any
            // field that fails to round-trip shows as a changed value.
            RoutingSessionStatus warning = new RoutingSessionStatus { Phase = "ready", ProbeFailures = 2,
                HealthCode = "probe-udp-timeout", LastHealthUtc = nowUtc.Ticks, RecoveryAfterUtc = 0 };
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(RoutingSessionStatus));
            string xml;
            using (StringWriter writer = new StringWriter()) { serializer.Serialize(writer, warning); xml = writer.ToString(); }
            RoutingSessionStatus loaded;
            using (StringReader reader = new StringReader(xml)) loaded = (RoutingSessionStatus)serializer.Deserialize(reader);
            check(loaded.Phase == "ready" && loaded.ProbeFailures == 2 && loaded.HealthCode == warning.HealthCode
                && loaded.LastHealthUtc == nowUtc.Ticks,
                "service heartbeat round-trips advisory warnings and check timestamps without changing launch-ready phase");
            // A snapshot holding only Phase must load with the numeric fields at their default 0,
            // so records written without them still deserialize.
            using (StringReader reader = new StringReader("<RoutingSessionStatus><Phase>ready</Phase></RoutingSessionStatus>"))
                loaded = (RoutingSessionStatus)serializer.Deserialize(reader);
            check(loaded.ProbeFailures == 0 && loaded.LastHealthUtc == 0 && loaded.RecoveryAfterUtc == 0,
                "new status fields preserve compatibility with older session snapshots");
        }
    }
}
