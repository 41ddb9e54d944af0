using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ZaldeVia.Tests
{
    // Each probe program runs as its own Mono process against the loopback stand-ins of
    // stubs/ProbeStandIns, with an .exe.config pointing its fixed addresses at them; the test reads
    // the result file and the exit code, as the routing session and the integration test do.
    public class ProbeProgramTests
    {
        [Fact]
        public void ProcessProbeReportsItsExitAddressAndAUdpTimeoutWhenStunIsSilent()
        {
            using (StandIns run = new StandIns())
            using (UdpClient silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                Dictionary<string, string> settings = new Dictionary<string, string>
                {
                    { "ProbeTraceAddress", "127.0.0.1" }, { "ProbeResolveAddress", "127.0.0.1" }, { "ProbeHttpsPort", run.Https.ToString() },
                    { "ProbeStunPrimary", "127.0.0.1" }, { "ProbeStunPrimaryPort", run.Stun.ToString() },
                    { "ProbeStunSecondary", "127.0.0.1" }, { "ProbeStunSecondaryPort", run.Stun.ToString() }
                };
                Assert.Equal("0 OK 127.0.0.1 TCP UDP", run.Probe("ZaldeVia.ProcessProbe.exe", settings));
                // Both STUN settings now lead to a socket that never answers: TCP still passes and
                // UDP is classified as a timeout.
                settings["ProbeStunPrimaryPort"] = settings["ProbeStunSecondaryPort"] = ((IPEndPoint)silent.Client.LocalEndPoint).Port.ToString();
                Assert.Equal("1 FAIL JNP1 TCP=ok UDP=timeout", run.Probe("ZaldeVia.ProcessProbe.exe", settings));
            }
        }

        [Fact]
        public void ValidationProbePassesDnsAndTargetAndFailsWhenDnsIsSilent()
        {
            using (StandIns run = new StandIns())
            using (UdpClient silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                Dictionary<string, string> settings = new Dictionary<string, string>
                {
                    { "DomesticDnsAddress", "127.0.0.1" }, { "DomesticDnsPort", run.Dns.ToString() },
                    { "GameTargetAddress", "127.0.0.1" }, { "GameTargetPort", run.Game.ToString() }
                };
                Assert.Equal("0 PASS domestic DNS via captured UDP53", run.Probe("ZaldeVia.ValidationProbe.exe", settings, "dns"));
                Assert.Equal("0 PASS unselected executable connected game destination", run.Probe("ZaldeVia.ValidationProbe.exe", settings, "target"));
                settings["DomesticDnsPort"] = ((IPEndPoint)silent.Client.LocalEndPoint).Port.ToString();
                Assert.Equal("1 FAIL SocketException", run.Probe("ZaldeVia.ValidationProbe.exe", settings, "dns"));
            }
        }

        // The stand-ins on free ports, with their certificate trusted in a Mono user store of their
        // own (XDG_CONFIG_HOME in a temporary folder) that the probes share.
        private sealed class StandIns : IDisposable
        {
            private static readonly string Output = Path.GetDirectoryName(new Uri(typeof(ProbeProgramTests).Assembly.CodeBase).LocalPath);
            private readonly string folder = Path.Combine(Path.GetTempPath(), "zaldevia-probe-" + Guid.NewGuid().ToString("N"));
            private readonly Process process;
            internal readonly int Stun, Https, Dns, Game;

            internal StandIns()
            {
                Directory.CreateDirectory(folder);
                process = Process.Start(Mono(Path.Combine(Output, "ProbeStandIns.exe"), "--stun 0 --https 0 --dns 0 --game 0"));
                string ready = process.StandardOutput.ReadLine() ?? "";
                if (!ready.StartsWith("READY ", StringComparison.Ordinal)) Dispose();
                Assert.StartsWith("READY ", ready);
                Dictionary<string, int> ports = ready.Split(' ').Skip(1).Select(p => p.Split('=')).ToDictionary(p => p[0], p => int.Parse(p[1]));
                Stun = ports["stun"]; Https = ports["https"]; Dns = ports["dns"]; Game = ports["game"];
            }

            private ProcessStartInfo Mono(string program, string arguments)
            {
                ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
                start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(folder, "config");
                return start;
            }

            // Runs a copy of the probe beside its own .exe.config and returns "<exit code> <result>".
            internal string Probe(string name, Dictionary<string, string> settings, string mode = null)
            {
                string program = Path.Combine(folder, name), result = Path.Combine(folder, "result.txt");
                File.Copy(Path.Combine(Output, name), program, true);
                File.WriteAllText(program + ".config", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration><appSettings>" + string.Concat(settings.Select(s => "<add key=\"" + s.Key + "\" value=\"" + s.Value + "\" />")) + "</appSettings></configuration>\n", Encoding.UTF8);
                File.Delete(result);
                using (Process probe = Process.Start(Mono(program, (mode == null ? "" : mode + " ") + "\"" + result + "\"")))
                {
                    Assert.True(probe.WaitForExit(30000), name + " did not finish");
                    return probe.ExitCode + " " + File.ReadAllText(result, Encoding.ASCII);
                }
            }

            public void Dispose()
            {
                if (!process.HasExited) process.Kill();
                process.WaitForExit(5000);
                process.Dispose();
                Directory.Delete(folder, true);
            }
        }
    }
}
