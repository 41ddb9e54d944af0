/*
 * Measures round-trip time through an up WireGuard adapter with a given name. Measure finds the
 * adapter and picks a target from its addresses. Probe then pings that target only if the system's
 * best route to it uses the adapter's interface index. It checks the route again after the ping,
 * so a reply taken over another path is not reported. A route mismatch, no matching adapter or an
 * error each give text without milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace ZaldeVia
{
    internal sealed class LatencyResult
    {
        public string Text;
        public string Target;
        public long? Milliseconds;
    }

    internal static class Latency
    {
        [DllImport("iphlpapi.dll")]
        private static extern uint GetBestInterface(uint destination, out uint index);

        public static IPAddress TargetFor(IEnumerable<IPAddress> addresses)
        {
            bool smartSubnet = addresses.Any(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                && ip.GetAddressBytes()[0] == 172 && ip.GetAddressBytes()[1] == 30 && ip.GetAddressBytes()[2] == 230);
            return IPAddress.Parse(smartSubnet ? "172.30.230.1" : "1.1.1.1");
        }

        public static uint BestInterface(IPAddress target)
        {
            uint index;
            uint result=GetBestInterface(BitConverter.ToUInt32(target.GetAddressBytes(),0),out index);
            // A nonzero return from GetBestInterface is an error and maps to index 0, which never
            // matches a nonzero expected index in Probe.
            return result==0?index:0;
        }

        public static LatencyResult Probe(uint expectedIndex,IPAddress target,Func<IPAddress,uint> route,Func<IPAddress,long?> ping)
        {
            string address=target.ToString();
            // An expected index of 0 means no usable interface, so nothing is pinged.
            if(expectedIndex==0||route(target)!=expectedIndex) return new LatencyResult{Text="未经过当前隧道",Target=address};
            long? milliseconds=ping(target);
            // If the route moved while the ping ran, the measured time is discarded.
            if(route(target)!=expectedIndex) return new LatencyResult{Text="等待线路就绪",Target=address};
            // Example: a round trip of 0 shows "<1 ms", 37 shows "37 ms", and null shows the
            // no-response text with Milliseconds left null.
            return new LatencyResult{Text=milliseconds.HasValue?(milliseconds.Value==0?"<1 ms":milliseconds.Value+" ms"):"暂无响应",Target=address,Milliseconds=milliseconds};
        }

        public static LatencyResult Measure(string adapterName)
        {
            try
            {
                foreach(NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only an adapter that is up, named exactly adapterName (case-insensitive)
                    // and described as WireGuard counts. If none match, the result is "waiting for
                    // the route".
                    if(!adapter.Name.Equals(adapterName,StringComparison.OrdinalIgnoreCase)||
                       adapter.Description.IndexOf("WireGuard",StringComparison.OrdinalIgnoreCase)<0||
                       adapter.OperationalStatus!=OperationalStatus.Up) continue;
                    IPInterfaceProperties properties=adapter.GetIPProperties();
                    IPAddress target=TargetFor(properties.UnicastAddresses.Select(a=>a.Address));
                    IPv4InterfaceProperties v4=properties.GetIPv4Properties();
                    return Probe((uint)v4.Index,target,BestInterface,ip=>
                    {
                        using(Ping ping=new Ping())
                        {
                            // The ping uses a 1500 ms timeout, a 32-byte payload and TTL 64 with
                            // don't-fragment set; a reply from any address other than the target
                            // counts as no response.
                            PingReply reply=ping.Send(ip,1500,new byte[32],new PingOptions(64,true));
                            return reply.Status==IPStatus.Success&&reply.Address.Equals(ip)?reply.RoundtripTime:(long?)null;
                        }
                    });
                }
            }
            catch(PingException) { return new LatencyResult{Text="暂无响应",Target=""}; }
            catch { return new LatencyResult{Text="暂不可测",Target=""}; }
            return new LatencyResult{Text="等待线路就绪",Target=""};
        }
    }
}
