using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

internal static class RoutingValidationProbe {
    public static int Main(string[] args) {
        if (args.Length != 2) return 2;
        try {
            if (args[0] == "dns") {
                byte[] query = new byte[] { 83,49,1,0,0,1,0,0,0,0,0,0,3,119,119,119,5,98,97,105,100,117,3,99,111,109,0,0,1,0,1 };
                using (UdpClient client = new UdpClient(AddressFamily.InterNetwork)) {
                    client.Client.ReceiveTimeout = 6000;
                    client.Connect(IPAddress.Parse("192.168.100.1"), 53);
                    client.Send(query, query.Length);
                    IPEndPoint remote = null;
                    byte[] response = client.Receive(ref remote);
                    if (response.Length < 12 || response[0] != query[0] || response[1] != query[1] || (response[2] & 0x80) == 0 || (response[3] & 0x0f) != 0)
                        throw new IOException("Invalid domestic DNS response");
                    File.WriteAllText(args[1], "PASS domestic DNS via captured UDP53", Encoding.ASCII);
                    return 0;
                }
            }
            if (args[0] == "target") {
                using (TcpClient client = new TcpClient(AddressFamily.InterNetwork)) {
                    IAsyncResult connect = client.BeginConnect(IPAddress.Parse("203.0.113.15"), 12000, null, null);
                    using (connect.AsyncWaitHandle) if (!connect.AsyncWaitHandle.WaitOne(6000)) throw new TimeoutException();
                    client.EndConnect(connect);
                    File.WriteAllText(args[1], "PASS unselected executable connected game destination", Encoding.ASCII);
                    Thread.Sleep(1200);
                    return 0;
                }
            }
            return 2;
        } catch (Exception ex) {
            File.WriteAllText(args[1], "FAIL " + ex.GetType().Name, Encoding.ASCII);
            return 1;
        }
    }
}
