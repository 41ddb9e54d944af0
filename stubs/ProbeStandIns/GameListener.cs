// Stand-in for the game destination 209.35.97.15:12000 that RoutingValidationProbe "target"
// connects to: accepts TCP connections and holds each until the client closes it. It speaks no
// game protocol; the probe only needs the handshake to complete.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZaldeVia
{
    internal sealed class GameListener
    {
        private readonly TcpListener listener;
        internal readonly int Port;

        internal GameListener(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true, Name = "game" }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Hold(client)) { IsBackground = true }.Start();
            }
        }

        private static void Hold(TcpClient client)
        {
            using (client)
            {
                byte[] buffer = new byte[1024];
                try { while (client.GetStream().Read(buffer, 0, buffer.Length) > 0) { } }
                catch (IOException) { }
            }
        }
    }
}
