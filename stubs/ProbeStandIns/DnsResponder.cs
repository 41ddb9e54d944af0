// Stand-in for the domestic DNS server 192.168.100.1:53 that RoutingValidationProbe "dns" queries:
// answers every query with the same ID, QR set and RCODE 0, the question echoed and, for an A
// question, one A record of 127.0.0.1. It resolves nothing for real.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZaldeVia
{
    internal sealed class DnsResponder
    {
        private readonly UdpClient socket;
        internal readonly int Port;

        internal DnsResponder(int port)
        {
            socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Port = ((IPEndPoint)socket.Client.LocalEndPoint).Port;
            new Thread(Serve) { IsBackground = true, Name = "dns" }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                IPEndPoint remote = null;
                byte[] query;
                try { query = socket.Receive(ref remote); }
                catch (SocketException) { continue; }
                byte[] response = Answer(query);
                if (response != null) socket.Send(response, response.Length, remote);
            }
        }

        private static byte[] Answer(byte[] query)
        {
            // One question is expected; a datagram without a complete one is dropped.
            if (query.Length < 17 || (query[2] & 0x80) != 0 || query[4] != 0 || query[5] != 1) return null;
            int end = 12;
            while (end < query.Length && query[end] != 0) end += query[end] + 1;
            if (end + 5 > query.Length) return null;
            int question = end + 5;
            bool typeA = query[end + 1] == 0 && query[end + 2] == 1;
            byte[] response = new byte[question + (typeA ? 16 : 0)];
            Array.Copy(query, response, question);
            // QR and RA set, opcode and RD kept from the query, RCODE 0.
            response[2] = (byte)(0x80 | (query[2] & 0x79));
            response[3] = 0x80;
            response[6] = 0; response[7] = (byte)(typeA ? 1 : 0);
            response[8] = response[9] = response[10] = response[11] = 0;
            if (typeA)
            {
                byte[] record = { 0xc0, 0x0c, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 127, 0, 0, 1 };
                Array.Copy(record, 0, response, question, record.Length);
            }
            return response;
        }
    }
}
