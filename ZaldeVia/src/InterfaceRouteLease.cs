using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace ZaldeVia
{
    // Low-priority default route on the chosen adapter, kept only while the per-process session is active.
    internal sealed class InterfaceRouteLease : IDisposable
    {
        private Row row;
        private bool installed;
        private readonly int interfaceIndex;
        private readonly System.Net.IPAddress sourceAddress;
        private readonly string adapterId;
        [StructLayout(LayoutKind.Sequential)]
        // Must exactly match iphlpapi MIB_IPFORWARD_ROW2 on Windows 10/11.
        internal struct Row
        {
            public ulong Luid;
            public uint Index;
            public Prefix Destination;
            public Sockaddr NextHop;
            public byte SitePrefix;
            public uint Valid;
            public uint Preferred;
            public uint Metric;
            public uint Protocol;
            public byte Loopback;
            public byte Autoconfigure;
            public byte Publish;
            public byte Immortal;
            public uint Age;
            public uint Origin;
        }
        [StructLayout(LayoutKind.Explicit, Size = 28)]
        internal struct Sockaddr
        {
            [FieldOffset(0)] public ushort Family;
            [FieldOffset(4)] public uint Address;
        }
        internal struct Prefix { public Sockaddr Address; public byte Length; }
        [DllImport("iphlpapi.dll")] static extern void InitializeIpForwardEntry(out Row row);
        [DllImport("iphlpapi.dll")] static extern uint CreateIpForwardEntry2(ref Row row);
        [DllImport("iphlpapi.dll")] static extern uint DeleteIpForwardEntry2(ref Row row);
        [DllImport("iphlpapi.dll")]
        static extern uint GetBestInterfaceEx(ref Sockaddr destination, out uint index);

        [DllImport("iphlpapi.dll")]
        static extern uint GetBestRoute2(IntPtr interfaceLuid, uint interfaceIndex,
            ref Sockaddr source, ref Sockaddr destination, uint sortOptions,
            out Row bestRoute, out Sockaddr bestSource);
        [DllImport("iphlpapi.dll")] static extern uint GetIpForwardTable2(ushort family, out IntPtr table);
        [DllImport("iphlpapi.dll")] static extern void FreeMibTable(IntPtr table);
        /// <summary>
        /// BitConverter copies the address bytes in network order into the field, which is how the
        /// native socket address expects them. Family 2 is IPv4. Any nonzero status throws.
        /// </summary>
        internal static uint BestInterface(string ip) { Sockaddr d = new Sockaddr { Family = 2, Address = BitConverter.ToUInt32(System.Net.IPAddress.Parse(ip).GetAddressBytes(), 0) }; uint i; uint r = GetBestInterfaceEx(ref d, out i); if (r != 0) throw new Win32Exception((int)r); return i; }
        internal InterfaceRouteLease(int interfaceIndex, System.Net.IPAddress address)
        {
            if (interfaceIndex < 1 || address == null || address.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException("invalid tunnel interface");
            var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(
                n => n.OperationalStatus == OperationalStatus.Up &&
                     n.GetIPProperties().GetIPv4Properties() != null &&
                     n.GetIPProperties().GetIPv4Properties().Index == interfaceIndex &&
                     n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(address)));
            if (adapter == null) throw new InvalidOperationException("未找到该线路的 IPv4 隧道接口。");
            this.interfaceIndex = interfaceIndex;
            this.sourceAddress = address;
            this.adapterId = adapter.Id;
            string[] probeDestinations = { "9.9.9.9", "203.0.113.251" };
            var baseline = probeDestinations.Select(BestInterface).ToArray();
            // If the tunnel already carries the general default traffic, process mode cannot be
            // told apart from global mode, so it refuses.
            if (baseline.Any(i => (int)i == interfaceIndex))
                throw new InvalidOperationException("当前默认网络已经经过该隧道，请断开全局模式后再启用进程分流。");
            IntPtr table; uint status = GetIpForwardTable2(2, out table);
            if (status != 0) throw new Win32Exception((int)status);
            try
            {
                int count = Marshal.ReadInt32(table);
                int size = Marshal.SizeOf(typeof(Row));
                for (int i = 0; i < count; i++)
                {
                    // Rows start at offset 8 because the table's 32-bit count is padded to the
                    // 8-byte alignment that the row's 64-bit Luid field needs.
                    Row existing = (Row)Marshal.PtrToStructure(IntPtr.Add(table, 8 + i * size), typeof(Row));
                    // A prefix length of 0 is a default route. If one already exists on the
                    // tunnel, the lease refuses rather than adding a second one it would not own.
                    if ((int)existing.Index == interfaceIndex && existing.Destination.Length == 0)
                        throw new InvalidOperationException("隧道已有默认路由，请重新连接后再启用进程模式。");
                }
            }
            finally { FreeMibTable(table); }
            InitializeIpForwardEntry(out row);
            row.Index = (uint)interfaceIndex;
            row.Destination = new Prefix { Address = new Sockaddr { Family = 2 }, Length = 0 };
            row.NextHop = new Sockaddr { Family = 2 };
            // The metric is high so the existing default routes keep priority. Only traffic bound
            // to the tunnel address should pick this route.
            row.Metric = 60000;
            row.Protocol = 3;
            // The route never expires on its own; only Dispose removes it.
            row.Immortal = 1;
            row.Valid = uint.MaxValue;
            row.Preferred = uint.MaxValue;
            status = CreateIpForwardEntry2(ref row);
            if (status != 0) throw new Win32Exception((int)status);
            installed = true;
            try
            {
                // The route is already installed at this point, so if its high metric still wins
                // the general probes, the catch below deletes it.
                for (int i = 0; i < probeDestinations.Length; i++)
                    if (BestInterface(probeDestinations[i]) != baseline[i])
                        throw new InvalidOperationException("进程路由改变了原网络出口，已自动撤销。");
                var source = new Sockaddr { Family = 2, Address = BitConverter.ToUInt32(address.GetAddressBytes(), 0) };
                var remote = new Sockaddr { Family = 2, Address = BitConverter.ToUInt32(System.Net.IPAddress.Parse("9.9.9.9").GetAddressBytes(), 0) };
                Row best; Sockaddr bestSource;
                // Asking for the best route from the tunnel address on the tunnel interface proves
                // that bound traffic will use the new route and keep that source address.
                status = GetBestRoute2(IntPtr.Zero, (uint)interfaceIndex, ref source, ref remote, 0, out best, out bestSource);
                if (status != 0 || (int)best.Index != interfaceIndex || bestSource.Address != source.Address)
                    throw new InvalidOperationException("无法确认指定程序的流量会使用隧道接口，已撤销路由。");
            }
            catch { Dispose(); throw; }
        }
        internal static bool DirectSelectionHealthy(uint wgIndex,
            IEnumerable<uint> directInterfaces, bool adapterUsable)
        {
            // An interface index of 0 or the tunnel index means the original network lost its
            // route. An empty sequence leaves the result to adapterUsable alone.
            return adapterUsable && directInterfaces.All(i => i != 0 && i != wgIndex);
        }

        internal bool IsDirectRouteHealthy
        {
            get
            {
                try
                {
                    var adapters = NetworkInterface.GetAllNetworkInterfaces();
                    bool usable = adapters.Any(n =>
                        n.Id == adapterId &&
                        n.OperationalStatus == OperationalStatus.Up &&
                        n.GetIPProperties().GetIPv4Properties() != null &&
                        n.GetIPProperties().GetIPv4Properties().Index == interfaceIndex &&
                        n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(sourceAddress)));
                    return installed && DirectSelectionHealthy((uint)interfaceIndex,
                        new[] { BestInterface("9.9.9.9"), BestInterface("203.0.113.251") }, usable);
                }
                catch { return false; }
            }
        }
        public void Dispose()
        {
            if (!installed) return;
            uint result = DeleteIpForwardEntry2(ref row);
            // 1168 is the Win32 not-found code. A route that is already gone counts as cleaned up.
            // Other failures leave installed true and throw.
            if (result != 0 && result != 1168)
                throw new Win32Exception((int)result, "未能清理进程模式路由，请断开隧道。");
            installed = false;
        }
    }
}
