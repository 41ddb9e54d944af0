using System.Runtime.InteropServices;

namespace ZaldeVia
{
    /// <summary>
    /// Started by the service control manager as
    /// "ZaldeVia.Service.exe /service &lt;path&gt;\JN-&lt;hex&gt;.conf.dpapi". tunnel.dll connects to the
    /// service dispatcher itself, derives the service name WireGuardTunnel$JN-&lt;hex&gt; from the
    /// file name, decrypts the file and runs the tunnel until the service is stopped.
    /// </summary>
    internal static class TunnelServiceHost
    {
        // Only the folder of this executable is searched, so nothing else named tunnel.dll loads.
        [DllImport("tunnel.dll", EntryPoint = "WireGuardTunnelService", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool WireGuardTunnelService([MarshalAs(UnmanagedType.LPWStr)] string configFile);

        private static int Main(string[] args)
        {
            if (args.Length != 2 || args[0] != "/service") return 2;
            return WireGuardTunnelService(args[1]) ? 0 : 1;
        }
    }
}
