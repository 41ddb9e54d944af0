using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Xunit;
using ZaldeVia;

namespace ZaldeVia.Tests
{
    public class RoutingHealthSuiteTests
    {
        [Fact]
        public void RoutingHealthSuite()
        {
            RoutingHealthTests.Run((ok, name) => Assert.True(ok, name));
        }

        [Fact]
        public void RoutingReliabilitySuite()
        {
            // The suite stalls a pool thread on purpose and needs another one at once; Mono
            // ignores ThreadPool.SetMinThreads, so the test host gets MONO_THREADS_PER_CPU.
            RoutingReliabilityTests.Run((ok, name) => Assert.True(ok, name));
        }

        [Fact]
        public void LayeredRoutingSuite()
        {
            LayeredRoutingTests.Run((ok, name) => Assert.True(ok, name));
        }

        // The status passes through XmlSerializer as RoutingServiceFiles.Write and Read carry it
        // (those themselves need the machine data folder and its Windows ACL).
        private static RoutingSessionStatus Carried(RoutingSessionStatus status)
        {
            var serializer = new XmlSerializer(typeof(RoutingSessionStatus));
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, status);
                using (var reader = new StringReader(writer.ToString()))
                    return (RoutingSessionStatus)serializer.Deserialize(reader);
            }
        }

        // The service's heartbeat fills the status through RoutingWindowsService.Fill. A real
        // session needs the Windows packet engine, so this one holds only what Fill reads: no
        // destination rules and no verified exit.
        private static RoutingSessionStatus Heartbeat(RoutingHealthController health, TimeSpan now)
        {
            var session = (LayeredRoutingSession)FormatterServices.GetUninitializedObject(typeof(LayeredRoutingSession));
            Action<string, object> set = (name, value) => typeof(LayeredRoutingSession).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(session, value);
            set("policyGate", new object());
            set("ipv4Cidrs", new string[0]);
            set("blockedIpv6Cidrs", new string[0]);
            set("policy", new PolicySnapshot("test", new string[0], new string[0]));
            var status = new RoutingSessionStatus { BackendVersion = RoutingRuntimeVersion.Current };
            RoutingWindowsService.Fill(status, session, health, now);
            return Carried(status);
        }

        [Fact]
        public void WindowShowsWhatTheServicePublishes()
        {
            var request = new RoutingSessionRequest { Id = Guid.NewGuid().ToString("N"), Profile = "test" };
            var starting = Carried(RoutingWindowsService.Starting(request));
            Assert.False(RoutingStatusPresentation.CanLaunch(starting));
            Assert.Equal("", RoutingStatusPresentation.Notice(starting));
            Assert.Null(RoutingStatusPresentation.StateText(starting));
            Assert.False(RoutingStatusPresentation.NeedsRuntimeUpdate(starting));

            var now = TimeSpan.FromSeconds(60);
            var health = new RoutingHealthController(TimeSpan.Zero);
            var ready = Heartbeat(health, now);
            Assert.True(RoutingStatusPresentation.CanLaunch(ready));
            Assert.Equal("", RoutingStatusPresentation.Notice(ready));
            Assert.Null(RoutingStatusPresentation.StateText(ready));

            health.ProbeFailed(now, "probe-udp-timeout");
            var warning = Heartbeat(health, now);
            Assert.True(RoutingStatusPresentation.CanLaunch(warning));
            Assert.False(RoutingStatusPresentation.IsPaused(warning));
            Assert.Equal("探测待确认", RoutingStatusPresentation.StateText(warning));
            Assert.Equal(health.Message(now), RoutingStatusPresentation.Notice(warning));

            health.Suspend(now, "local-route");
            var paused = Heartbeat(health, now);
            Assert.False(RoutingStatusPresentation.CanLaunch(paused));
            Assert.False(RoutingStatusPresentation.IsProbeWarning(paused));
            Assert.Equal("游戏已暂停", RoutingStatusPresentation.StateText(paused));
            Assert.Equal(health.Message(now), RoutingStatusPresentation.Notice(paused));

            now += TimeSpan.FromSeconds(3);
            health.BeginRecovery(now);
            health.RecoverySucceeded(now);
            var recovered = Heartbeat(health, now);
            Assert.True(RoutingStatusPresentation.CanLaunch(recovered));
            Assert.Equal("", RoutingStatusPresentation.Notice(recovered));

            // A start failure publishes phase "failed" with the user message of the error.
            var failed = RoutingWindowsService.Starting(request);
            failed.Phase = "failed";
            failed.Message = new RoutingSafetyException("local-route").Message;
            failed = Carried(failed);
            Assert.True(RoutingStatusPresentation.IsPaused(failed));
            Assert.False(RoutingStatusPresentation.CanLaunch(failed));
            Assert.Equal(failed.Message, RoutingStatusPresentation.Notice(failed));
        }
    }
}
