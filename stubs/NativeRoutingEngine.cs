// Stand-in for the Windows packet-capture engine of the layered game mode (the native side that
// would drive the ndisrd / NDISAPI redirector from ProcessRouting.EngineDirectory and hand the
// captured IPv4 flows of the selected programs, their application job and the destination rules
// to the loopback SOCKS5 relay). That engine is outside code that cannot be had here, so this
// class captures no packets at all. It keeps only the contract LayeredRoutingSession relies on:
// networks are stored and each strictly increasing version is applied and acknowledged or
// refused (IOException), Block/IsBlocked, Start/IsStarted, SetApplicationJob and an idempotent
// Dispose that runs after the relay is gone.
using System;
using System.IO;
using System.Linq;

namespace ZaldeVia
{
    internal sealed class NativeRoutingEngine : IDisposable
    {
        private readonly object gate = new object();
        private readonly string directory;
        private readonly InterfaceSocksProxy proxy;
        private readonly string[] applications;
        private string applicationJob;
        private string[] ipv4 = new string[0];
        private string[] blockedIpv6 = new string[0];
        private string[] direct = new string[0];
        private ulong applied;
        private bool started;
        // Fail closed until the caller explicitly opens the policy after Start.
        private bool blocked = true;
        private bool disposed;

        internal NativeRoutingEngine(string directory, InterfaceSocksProxy proxy, string[] applications)
        {
            this.directory = directory;
            this.proxy = proxy;
            this.applications = (string[])applications.Clone();
        }

        internal bool IsStarted { get { lock (gate) return started && !disposed; } }

        internal bool IsBlocked { get { lock (gate) return blocked || disposed; } }

        internal void SetApplicationJob(string name)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("NativeRoutingEngine");
                // The job is part of the capture set the engine starts with; it cannot change under
                // a running capture.
                if (started) throw new InvalidOperationException("分流引擎已启动，不能更换游戏进程组。");
                applicationJob = name;
            }
        }

        internal void SetNetworks(string[] ipv4, string[] blockedIpv6, string[] direct, ulong version)
        {
            string[] four, six, excluded;
            try
            {
                // The native side refuses a set it cannot parse instead of applying part of it.
                four = ipv4.Select(x => Cidr4.Parse(x).ToString()).ToArray();
                six = blockedIpv6.Select(x => Cidr6.Parse(x).ToString()).ToArray();
                excluded = direct.Select(x => Cidr4.Parse(x).ToString()).ToArray();
            }
            catch (FormatException)
            {
                throw new IOException("分流引擎拒绝了无效的网络策略。");
            }
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("NativeRoutingEngine");
                // A version that does not move forward would let a late update overwrite a newer
                // one, so it is refused rather than acknowledged.
                if (version == 0 || version <= applied)
                    throw new IOException("分流引擎拒绝了过期的策略版本。");
                this.ipv4 = four;
                this.blockedIpv6 = six;
                this.direct = excluded;
                applied = version;
            }
        }

        internal void Block(bool value)
        {
            lock (gate)
            {
                // Blocking a stopped engine is already true; only opening needs a live engine.
                if (disposed)
                {
                    if (value) return;
                    throw new ObjectDisposedException("NativeRoutingEngine");
                }
                blocked = value;
            }
        }

        internal void Start()
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("NativeRoutingEngine");
                if (started) return;
                // Starting without an acknowledged policy would capture with no rules at all.
                if (applied == 0) throw new IOException("分流引擎尚未收到网络策略。");
                started = true;
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                started = false;
                blocked = true;
            }
        }
    }
}
