using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using Xunit;

namespace ZaldeVia.Tests
{
    // The probe's wire format and cause rules, through ProcessConnectivityProbe.cs itself; no network.
    public class ProbeRulesTests
    {
        [Fact]
        public void WireLinesRoundTripAndOnlyTheTwoShapesParse()
        {
            ProbeWireResult parsed;
            Assert.Equal("OK 203.0.113.7 TCP UDP", new ProbeWireResult(ProbeCheckStatus.Success, ProbeCheckStatus.Success, "203.0.113.7").Serialize());
            Assert.Equal("OK unavailable TCP UDP", new ProbeWireResult(ProbeCheckStatus.Success, ProbeCheckStatus.Success, "2001:db8::1").Serialize());
            string failure = new ProbeWireResult(ProbeCheckStatus.Timeout, ProbeCheckStatus.Success).Serialize();
            Assert.Equal("FAIL JNP1 TCP=timeout UDP=ok", failure);
            Assert.True(ProbeWireResult.TryParse(failure, out parsed));
            Assert.Equal(ProbeCheckStatus.Timeout, parsed.Tcp);
            Assert.False(parsed.Success);
            Assert.True(ProbeWireResult.TryParse("OK 198.51.100.2 TCP UDP", out parsed));
            Assert.Equal("198.51.100.2", parsed.ExitAddress);
            Assert.True(ProbeWireResult.TryParse("OK unavailable TCP UDP", out parsed));
            Assert.Null(parsed.ExitAddress);
            foreach (string bad in new[] { "FAIL JNP1 TCP=ok UDP=ok", "OK 010.0.0.1 TCP UDP", "OK ::1 TCP UDP", "FAIL JNP1 TCP=slow UDP=ok", "OK 1.2.3.4 TCP UDP\n", "FAIL JNP2 TCP=timeout UDP=ok", null, new string('A', 161) })
                Assert.False(ProbeWireResult.TryParse(bad, out parsed), bad);
        }

        [Fact]
        public void FailuresAreClassifiedFromTheExceptionChain()
        {
            Assert.Equal(ProbeCheckStatus.InvalidResponse, ProbeWireResult.Classify(new IOException("outer", new ProbeCheckException(ProbeCheckStatus.InvalidResponse))));
            Assert.Equal(ProbeCheckStatus.Timeout, ProbeWireResult.Classify(new TimeoutException()));
            Assert.Equal(ProbeCheckStatus.Timeout, ProbeWireResult.Classify(new SocketException((int)SocketError.TimedOut)));
            Assert.Equal(ProbeCheckStatus.NameResolution, ProbeWireResult.Classify(new SocketException((int)SocketError.HostNotFound)));
            Assert.Equal(ProbeCheckStatus.Transport, ProbeWireResult.Classify(new SocketException((int)SocketError.ConnectionRefused)));
            Assert.Equal(ProbeCheckStatus.InvalidResponse, ProbeWireResult.Classify(new AuthenticationException()));
            Assert.Equal(ProbeCheckStatus.Transport, ProbeWireResult.Classify(new InvalidOperationException()));
            Exception deep = new TimeoutException();
            for (int i = 0; i < 6; i++) deep = new InvalidOperationException("wrap", deep);
            Assert.Equal(ProbeCheckStatus.Transport, ProbeWireResult.Classify(deep));
        }

        [Fact]
        public void MergedFailuresKeepTheStrongestCause()
        {
            Assert.Equal(ProbeCheckStatus.Timeout, ProbeWireResult.MergeFailure(ProbeCheckStatus.Timeout, ProbeCheckStatus.NameResolution));
            Assert.Equal(ProbeCheckStatus.InvalidResponse, ProbeWireResult.MergeFailure(ProbeCheckStatus.Transport, ProbeCheckStatus.InvalidResponse));
            Assert.Equal(ProbeCheckStatus.Transport, ProbeWireResult.MergeFailure(ProbeCheckStatus.NameResolution, ProbeCheckStatus.Transport));
            Assert.Equal(ProbeCheckStatus.NameResolution, ProbeWireResult.MergeFailure(ProbeCheckStatus.Unavailable, ProbeCheckStatus.NameResolution));
        }

        [Fact]
        public void RunIsolatesTheTwoChecks()
        {
            ProbeWireResult result = ProbeWireResult.Run(() => { throw new TimeoutException(); }, () => new IPEndPoint(IPAddress.Loopback, 1));
            Assert.Equal("FAIL JNP1 TCP=timeout UDP=ok", result.Serialize());
            result = ProbeWireResult.Run(() => "192.0.2.9", () => new IPEndPoint(IPAddress.Loopback, 1));
            Assert.Equal("OK 192.0.2.9 TCP UDP", result.Serialize());
        }

        [Fact]
        public void StunReplyMustMatchTheRequestAndCarryOneXorAddress()
        {
            byte[] transaction;
            byte[] request = StunProbe.CreateRequest(out transaction);
            Assert.Equal(20, request.Length);
            Assert.Equal(new byte[] { 0, 1, 0, 0, 0x21, 0x12, 0xa4, 0x42 }, Slice(request, 0, 8));
            Assert.Equal(transaction, Slice(request, 8, 12));

            // Binding success: header, then XOR-MAPPED-ADDRESS 198.51.100.20:40000.
            byte[] reply = new byte[32];
            reply[0] = 1; reply[1] = 1; reply[3] = 12;
            Array.Copy(request, 4, reply, 4, 16);
            reply[20] = 0; reply[21] = 0x20; reply[23] = 8; reply[25] = 1;
            int port = 40000 ^ 0x2112;
            reply[26] = (byte)(port >> 8); reply[27] = (byte)port;
            byte[] address = { 198, 51, 100, 20 };
            for (int i = 0; i < 4; i++) reply[28 + i] = (byte)(address[i] ^ reply[4 + i]);
            IPEndPoint mapped;
            Assert.True(StunProbe.TryParseResponse(reply, reply.Length, transaction, out mapped));
            Assert.Equal(new IPEndPoint(IPAddress.Parse("198.51.100.20"), 40000), mapped);

            Assert.False(StunProbe.TryParseResponse(reply, 31, transaction, out mapped));
            byte[] otherTransaction = (byte[])transaction.Clone();
            otherTransaction[0] ^= 1;
            Assert.False(StunProbe.TryParseResponse(reply, reply.Length, otherTransaction, out mapped));

            // A wrong FINGERPRINT after the address rejects the whole reply.
            byte[] fingerprinted = new byte[40];
            Array.Copy(reply, fingerprinted, 32);
            fingerprinted[3] = 20;
            fingerprinted[32] = 0x80; fingerprinted[33] = 0x28; fingerprinted[35] = 4;
            Assert.False(StunProbe.TryParseResponse(fingerprinted, fingerprinted.Length, transaction, out mapped));
        }

        private static byte[] Slice(byte[] data, int offset, int count)
        {
            byte[] part = new byte[count];
            Array.Copy(data, offset, part, 0, count);
            return part;
        }
    }
}
