/*
 * Runs one network check chosen by the first argument and writes a one-line ASCII verdict to the
 * file named by the second. The dns mode sends a fixed DNS query over UDP to a configured server
 * and accepts a reply that echoes the query's first two bytes, has the response bit set and has a
 * zero result code. The target mode opens a TCP connection to a configured game address within six
 * seconds. Exit code 0 goes with a PASS line and 1 with FAIL plus the exception type name, while 2
 * means a wrong argument count or unknown mode and writes nothing.
 */
using System;
using System.IO;

static class RoutingValidationProbe
{
    public static int Main(string[] args) {
        // Exactly two arguments are required because every later write, including the failure
        // path, uses the second as its output path.
        if (args.Length != 2) {
            return 2;
        }
        try {
            if (args[0] == "dns") {
                var query = new byte[] {
                    0x53, 0x31, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0,
                    3, (byte)'w', (byte)'w', (byte)'w', 5,
                    (byte)'b',(byte)'a',(byte)'i',(byte)'d',(byte)'u',
                    3,(byte)'c',(byte)'o',(byte)'m',0,0,1,0,1
                };
                using (var client = new System.Net.Sockets.UdpClient(
                    System.Net.Sockets.AddressFamily.InterNetwork)) {
                    // Without a reply Receive throws after six seconds, and the catch turns that
                    // into a FAIL line.
                    client.Client.ReceiveTimeout = 6000;
                    // Address and port come from app settings with built-in defaults; a value that
                    // does not parse throws and is reported as FAIL.
                    client.Connect(System.Net.IPAddress.Parse(System.Configuration.ConfigurationManager.AppSettings["DomesticDnsAddress"] ?? "192.168.100.1"),
                        int.Parse(System.Configuration.ConfigurationManager.AppSettings["DomesticDnsPort"] ?? "53"));
                    client.Send(query, query.Length);
                    System.Net.IPEndPoint remote = null;
                    var response = client.Receive(ref remote);
                    // The reply must hold at least the 12-byte header, match the query's first two
                    // bytes, have the top bit of byte 2 set to mark a response, and have a zero
                    // low nibble in byte 3.
                    if (response.Length < 12 || response[0] != query[0]
                        || response[1] != query[1] || (response[2] & 0x80) == 0
                        || (response[3] & 0x0f) != 0) {
                        throw new System.IO.IOException("Invalid domestic DNS response");
                    }
                    File.WriteAllText(args[1], "PASS domestic DNS via captured UDP53",
                        System.Text.Encoding.ASCII);
                    return 0;
                }
            }
            if (args[0] == "target") {
                using (var client = new System.Net.Sockets.TcpClient(
                    System.Net.Sockets.AddressFamily.InterNetwork)) {
                    var connect = client.BeginConnect(
                        System.Net.IPAddress.Parse(System.Configuration.ConfigurationManager.AppSettings["GameTargetAddress"] ?? "209.35.97.15"),
                        int.Parse(System.Configuration.ConfigurationManager.AppSettings["GameTargetPort"] ?? "12000"),
                        null, null);
                    using (connect.AsyncWaitHandle) {
                        // WaitOne bounds the connect attempt to six seconds, and a timeout becomes
                        // a FAIL line.
                        if (!connect.AsyncWaitHandle.WaitOne(6000)) {
                            throw new TimeoutException();
                        }
                    }
                    // EndConnect rethrows a failure the finished attempt reported, so a refused
                    // connection still yields FAIL.
                    client.EndConnect(connect);
                    File.WriteAllText(args[1], "PASS unselected executable connected game destination",
                        System.Text.Encoding.ASCII);
                    // Keeps the process and its open connection alive briefly after writing PASS,
                    // so that the job integration test can still find the running probe.
                    System.Threading.Thread.Sleep(1200);
                    return 0;
                }
            }
            // An unrecognized mode returns 2 without writing the output file.
            return 2;
        } catch (Exception ex) {
            // Only the exception type name is written, not its message.
            File.WriteAllText(args[1], "FAIL " + ex.GetType().Name, System.Text.Encoding.ASCII);
            return 1;
        }
    }
}
