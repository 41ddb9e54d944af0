// Stand-ins for the outside servers that ZaldeVia.ProcessProbe.exe and ZaldeVia.ValidationProbe.exe
// reach (1.1.1.1 / 8.8.8.8 over HTTPS, the two STUN servers, 192.168.100.1:53, 209.35.97.15:12000),
// which no run or test here may call. All four listen on 127.0.0.1; the probes' appSettings point
// them here. Not a product part: only for running the probes on this machine.
//
//   mono ProbeStandIns.exe [--stun PORT] [--https PORT] [--dns PORT] [--game PORT]
//
// Defaults 3478, 8443, 10053, 12000; 0 takes a free port. Once everything listens, one line
// "READY stun=<port> https=<port> dns=<port> game=<port>" goes to stdout. Runs until Ctrl+C or
// kill (SIGINT/SIGTERM), which also take the certificate back out of the user's Mono trust store.
using System;
using System.Collections.Generic;
using Mono.Unix;
using Mono.Unix.Native;

namespace ZaldeVia
{
    internal static class ProbeStandIns
    {
        public static int Main(string[] args)
        {
            Dictionary<string, int> ports = new Dictionary<string, int> { { "--stun", 3478 }, { "--https", 8443 }, { "--dns", 10053 }, { "--game", 12000 } };
            for (int i = 0; i < args.Length; i += 2)
            {
                int port;
                if (!ports.ContainsKey(args[i]) || i + 1 >= args.Length || !int.TryParse(args[i + 1], out port) || port < 0 || port > 65535)
                {
                    Console.Error.WriteLine("usage: ProbeStandIns.exe [--stun PORT] [--https PORT] [--dns PORT] [--game PORT]");
                    return 2;
                }
                ports[args[i]] = port;
            }
            StunResponder stun = new StunResponder(ports["--stun"]);
            TraceHttpsEndpoint https = new TraceHttpsEndpoint(ports["--https"]);
            DnsResponder dns = new DnsResponder(ports["--dns"]);
            GameListener game = new GameListener(ports["--game"]);
            // SIGINT (Ctrl+C) and SIGTERM (kill) end the run normally so the trusted certificate
            // does not stay in the store; Console.CancelKeyPress is not raised under Mono when the
            // output is redirected.
            UnixSignal[] stop = { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            https.Trust();
            Console.WriteLine("READY stun=" + stun.Port + " https=" + https.Port + " dns=" + dns.Port + " game=" + game.Port);
            Console.Out.Flush();
            // Waits in bounded steps: an unbounded WaitAny never returned under Mono 6.8.
            while (!stop[0].IsSet && !stop[1].IsSet) UnixSignal.WaitAny(stop, 1000);
            https.Untrust();
            return 0;
        }
    }
}
