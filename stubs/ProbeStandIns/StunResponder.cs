// Stand-in for the public STUN servers (stun.cloudflare.com:3478, stun.l.google.com:19302): answers
// each RFC 5389 Binding Request with a Binding Success Response carrying XOR-MAPPED-ADDRESS (the
// sender's address and port) and a closing FINGERPRINT, the shape StunProbe.TryParseResponse accepts.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZaldeVia
{
    internal sealed class StunResponder
    {
        private readonly UdpClient socket;
        internal readonly int Port;

        internal StunResponder(int port)
        {
            socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Port = ((IPEndPoint)socket.Client.LocalEndPoint).Port;
            new Thread(Serve) { IsBackground = true, Name = "stun" }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                IPEndPoint remote = null;
                byte[] request;
                try { request = socket.Receive(ref remote); }
                catch (SocketException) { continue; }
                // Only a Binding Request (type 0x0001) with the magic cookie gets an answer; anything
                // else is dropped like a real server would.
                if (request.Length < 20 || request[0] != 0 || request[1] != 1 || request[4] != 0x21 || request[5] != 0x12 || request[6] != 0xa4 || request[7] != 0x42) continue;
                byte[] response = Answer(request, remote);
                socket.Send(response, response.Length, remote);
            }
        }

        private static byte[] Answer(byte[] request, IPEndPoint remote)
        {
            byte[] response = new byte[20 + 12 + 8];
            response[0] = 0x01; response[1] = 0x01;
            response[3] = 20;
            // Cookie and transaction ID are echoed: the probe matches the reply by them.
            Array.Copy(request, 4, response, 4, 16);
            response[21] = 0x20; response[23] = 8;
            response[25] = 1;
            int port = remote.Port ^ 0x2112;
            response[26] = (byte)(port >> 8); response[27] = (byte)port;
            byte[] address = remote.Address.GetAddressBytes();
            for (int i = 0; i < 4; i++) response[28 + i] = (byte)(address[i] ^ response[4 + i]);
            response[32] = 0x80; response[33] = 0x28; response[35] = 4;
            // FINGERPRINT covers everything before its own header, with the length field already
            // counting it (RFC 5389 section 15.5).
            uint crc = Crc32(response, 32) ^ 0x5354554eU;
            response[36] = (byte)(crc >> 24); response[37] = (byte)(crc >> 16); response[38] = (byte)(crc >> 8); response[39] = (byte)crc;
            return response;
        }

        private static uint Crc32(byte[] data, int length)
        {
            uint crc = 0xffffffffU;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xedb88320U : crc >> 1;
            }
            return crc ^ 0xffffffffU;
        }
    }
}
