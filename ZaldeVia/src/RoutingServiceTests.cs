/*
 * Self-checks that report each expectation through a caller-supplied check callback taking a pass
 * flag and a description, so a failed case is recorded while the cases after it still run.
 * RoutingServiceTests covers the XML round trip of a session request, application job name
 * validation, the launch-readiness gate and tunnel configuration validation. StunProbeTests first
 * runs ContractTests on the probe result text format and its TCP-then-UDP runner. It then parses a
 * fixed STUN response and altered copies of it built with Hex and Response. The status cases
 * change one shared object in place, so each relies on the one before it restoring the accepted
 * baseline.
 */
using System;
using System.Linq;
using System.Windows;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Xml.Serialization;
using System.IO;

namespace ZaldeVia
{
    internal static class RoutingServiceTests
    {
        /// <summary>
        /// A failing case only passes false to check. Run ends early only if an exception escapes a
        /// call outside a try block, such as validating the generated job name.
        /// </summary>
        public static void Run(Action<bool, string> check) {
            // A fresh GUID in N format (32 hex digits, no dashes) supplies both the request Id and
            // the job name suffix, so each run uses distinct values.
            var request = new RoutingSessionRequest {
                Id = Guid.NewGuid().ToString("N"),
                Profile = "test",
                Korea = true,
                SeoulCloud = false,
                ApplicationJob = "Global\\ZaldeVia.Game." +
                    Guid.NewGuid().ToString("N")
            };
            // Applications is added to without being assigned, so the request type must create the
            // list itself. The single path lets the round trip be compared with Single().
            request.Applications.Add(@"C:\Games\game.exe");
            // Serializing to a string and reading it back with the same serializer checks that
            // every compared field survives XML, including Korea true and SeoulCloud false as
            // independent flags.
            var serializer = new XmlSerializer(typeof(RoutingSessionRequest));
            string xml;
            using (var writer = new StringWriter()) {
                serializer.Serialize(writer, request);
                xml = writer.ToString();
            }
            RoutingSessionRequest back;
            using (var reader = new StringReader(xml)) {
                back = (RoutingSessionRequest)serializer.Deserialize(reader);
            }
            check(back.Id == request.Id && back.Korea && !back.SeoulCloud &&
                back.Applications.Single() == request.Applications.Single() &&
                back.ApplicationJob == request.ApplicationJob,
                "service request preserves independent destination options, paths and application job");
            // The well-formed name must pass; an exception here is not caught and ends the run.
            RoutingServiceSession.ValidateApplicationJob(request.ApplicationJob);
            // Each refused name differs from the valid form in one way: an unrelated name under
            // Global, the right prefix under Local instead of Global, or a suffix whose last
            // character is not a hex digit.
            foreach (var invalid in new[] {
                "Global\\arbitrary",
                "Local\\ZaldeVia.Game." +
                    Guid.NewGuid().ToString("N"),
                "Global\\ZaldeVia.Game.0000000000000000000000000000000X"
            }) {
                // Only InvalidOperationException counts as a refusal; any other exception type
                // propagates out of Run.
                var rejected = false;
                try {
                    RoutingServiceSession.ValidateApplicationJob(invalid);
                } catch (InvalidOperationException) {
                    rejected = true;
                }
                check(rejected, "service refuses malformed or non-product application job");
            }
            // One timestamp serves as both UpdatedUtc and the evaluation time, so the first check
            // sees a status exactly zero seconds old.
            var now = DateTime.UtcNow;
            var ready = new RoutingSessionStatus {
                Phase = "ready",
                ApplicationJob = request.ApplicationJob,
                UpdatedUtc = now.Ticks
            };
            check(RoutingServiceSession.LaunchReady(ready, now),
                "launch waits for a ready service with bound application job");
            // The same status object is changed between checks, so each case alters one property
            // from the accepted baseline.
            ready.Phase = "suspended";
            check(!RoutingServiceSession.LaunchReady(ready, now),
                "paused routing cannot launch a game");
            // Phase goes back to ready before the timing cases so only the evaluation time
            // differs. Nine seconds later must count as stale, and one second earlier leaves the
            // status dated after now, which must also fail.
            ready.Phase = "ready";
            check(!RoutingServiceSession.LaunchReady(ready, now.AddSeconds(9)),
                "stale ready status cannot launch a game");
            check(!RoutingServiceSession.LaunchReady(ready, now.AddSeconds(-1)),
                "future ready status cannot bypass launch gate");
            // With ApplicationJob cleared the status is otherwise the accepted one, so only the
            // missing job can cause the rejection.
            ready.ApplicationJob = null;
            check(!RoutingServiceSession.LaunchReady(ready, now),
                "legacy session without job cannot pretend child inheritance");

            // Both keys are fixed 32-byte values in Base64; the second is used only for the extra
            // peer in the two-peer case.
            var privateKey = Convert.ToBase64String(
                Enumerable.Repeat<byte>(7, 32).ToArray());
            var endpointPublicKey = Convert.ToBase64String(
                Enumerable.Repeat<byte>(9, 32).ToArray());
            // The peer reuses privateKey as its PublicKey; the validator is expected to accept
            // this, so key pairing is not checked.
            var layered =
                "[Interface]\nPrivateKey = " + privateKey + "\nAddress = 192.0.2.2/32\n" +
                "[Peer]\nPublicKey = " + privateKey + "\nAllowedIPs = 0.0.0.0/0\nEndpoint = 192.0.2.1:28082\n";
            // The bare catch treats any exception as rejection, so this case fails if the
            // validator throws for any reason.
            var accepted = true;
            try {
                RoutingWindowsService.ValidateGameConfiguration(layered);
            } catch {
                accepted = false;
            }
            check(accepted,
                "layered routing accepts one full-capability WG peer while policy chooses destinations");
            // Only AllowedIPs changes, from the full IPv4 route to a smaller range, and the
            // refusal must be an InvalidOperationException.
            var narrowRejected = false;
            try {
                RoutingWindowsService.ValidateGameConfiguration(
                    layered.Replace("0.0.0.0/0", "203.0.113.0/24"));
            } catch (InvalidOperationException) {
                narrowRejected = true;
            }
            check(narrowRejected,
                "narrow WG AllowedIPs cannot silently defeat game or country policy");
            // A second [Peer] section with its own key, range and endpoint is appended to the
            // otherwise accepted text.
            var twoPeerRejected = false;
            try {
                RoutingWindowsService.ValidateGameConfiguration(layered +
                    "[Peer]\nPublicKey = " + endpointPublicKey +
                    "\nAllowedIPs = 198.51.100.0/24\nEndpoint = 198.51.100.1:28082\n");
            } catch (InvalidOperationException) {
                twoPeerRejected = true;
            }
            check(twoPeerRejected,
                "ambiguous multiple WG peers are refused for the layered mode");
        }
    }

    internal static class StunProbeTests
    {
        /// <summary>
        /// Drops all whitespace, then reads two hex digits per byte. An odd trailing digit is
        /// ignored by the integer division, so "0a ff" becomes the two bytes 0x0A and 0xFF.
        /// </summary>
        static byte[] Hex(string value) {
            value = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
            return Enumerable.Range(0, value.Length / 2)
                .Select(i => Convert.ToByte(value.Substring(i * 2, 2), 16))
                .ToArray();
        }
        /// <summary>
        /// Prepends a fixed 20-byte header, whose last 12 bytes match id in Run, to the body. It
        /// then writes the body length into bytes 2 and 3, high byte first. For body "80220003
        /// 414243ff" the message is 28 bytes, so the length is 8 and bytes 2 and 3 become 0 and 8.
        /// </summary>
        static byte[] Response(string body) {
            var message = Hex(
                "01010000" + "2112a442" + "b7e7a701bc34d686fa87dfae" + body);
            var length = message.Length - 20;
            message[2] = (byte)(length >> 8);
            message[3] = (byte)length;
            return message;
        }
        public static void Run(Action<bool,string> check) {
            ContractTests(check);
            // id holds the 12 transaction bytes carried by the vector and by every Response
            // header, so parsing against it is the accepting baseline.
            var id = Hex("b7e7a701bc34d686fa87dfae");
            // endpoint is the out target of every parse, so each check reads only the value its
            // own call just set.
            IPEndPoint endpoint;
            var vector = Hex(
                "0101003c" + "2112a442" + "b7e7a701bc34d686fa87dfae" +
                "8022000b" + "7465737420766563746f7220" +
                "00200008" + "0001a147" + "e112a643" +
                "00080014" + "2b91f599fd9e90c38c7489f92af9ba53f06be7d7" +
                "80280004" + "c07d4c96");
            // The full vector must parse with its own transaction, and the decoded address and
            // port must equal the expected values.
            check(StunProbe.TryParseResponse(vector, vector.Length, id, out endpoint) &&
                endpoint.Address.Equals(IPAddress.Parse("192.0.2.1")) && endpoint.Port==32853,
                "RFC5769 IPv4 vector decodes XOR address and mapped port");
            byte[] generatedTransaction;
            // The request is checked byte by byte. It must be 20 bytes, with bytes 0 and 1 set to
            // 0 and 1 and a zero length in bytes 2 and 3 since there are no attributes. The cookie
            // must sit in bytes 4 to 7, and bytes 8 to 19 must equal the returned transaction
            // array.
            var request = StunProbe.CreateRequest(out generatedTransaction);
            check(request.Length==20 && request[0]==0 && request[1]==1 && request[2]==0 && request[3]==0 &&
                request.Skip(4).Take(4).SequenceEqual(Hex("2112a442")) &&
                request.Skip(8).SequenceEqual(generatedTransaction),
                "RFC8489 Binding request uses magic cookie and 96-bit transaction");
            // A second request is built only to compare transaction IDs; equal IDs from two calls
            // fail the check.
            byte[] subsequentTransaction;
            StunProbe.CreateRequest(out subsequentTransaction);
            check(!subsequentTransaction.SequenceEqual(generatedTransaction),
                "independent probes use fresh cryptographic transaction IDs");
            // Cloning keeps id intact. Flipping the low bit of the last byte gives an ID one bit
            // away, and the parse must also leave endpoint null.
            var wrongTransaction=(byte[])id.Clone();
            wrongTransaction[11] = (byte)(wrongTransaction[11] ^ 1);
            check(!StunProbe.TryParseResponse(vector, vector.Length, wrongTransaction, out endpoint) &&
                endpoint==null,
                "response from another transaction cannot satisfy UDP check");
            // Changing byte 1 changes the message type, so an otherwise valid response with a
            // matching transaction must not be accepted.
            var error=(byte[])vector.Clone();
            error[1]=0x11;
            check(!StunProbe.TryParseResponse(error, error.Length, id, out endpoint),
                "STUN Binding error response cannot count as connectivity success");
            // The generated request is fed back as if received; its transaction matches, so only
            // the message type can cause the rejection.
            check(!StunProbe.TryParseResponse(request, request.Length, generatedTransaction, out endpoint),
                "reflected request is rejected instead of becoming a false success");
            var legacy=(byte[])vector.Clone();
            // Flipping one bit of the first cookie byte is the only change to the vector.
            legacy[4] = (byte)(legacy[4] ^ 1);
            check(!StunProbe.TryParseResponse(legacy, legacy.Length, id, out endpoint),
                "legacy or non-STUN cookie rejected");
            var prefixesRejected=true;
            // Every length from 0 up to one byte short is tried on the full buffer, so the parser
            // must honour the length argument rather than the array length. Any accepted prefix
            // clears the flag.
            for (var size=0; size<vector.Length; size++) {
                if (StunProbe.TryParseResponse(vector, size, id, out endpoint)) {
                    prefixesRejected=false;
                }
            }
            check(prefixesRejected,
                "every truncated RFC vector is rejected without reading past datagram");
            var badLength=(byte[])vector.Clone();
            // Byte 3 is the low byte of the declared length, and 59 is not a multiple of four.
            badLength[3] = 59;
            check(!StunProbe.TryParseResponse(badLength, badLength.Length, id, out endpoint),
                "nonaligned STUN message length rejected");
            // Four zero bytes follow the message, so the datagram is 4 bytes longer than the
            // header plus the declared length.
            var trailing = vector.Concat(new byte[4]).ToArray();
            check(!StunProbe.TryParseResponse(trailing, trailing.Length, id, out endpoint),
                "extra bytes outside declared STUN message rejected");
            // The unknown attribute declares 3 bytes but takes 4 with a nonzero pad byte. The
            // address attribute after it therefore starts at offset 28 (20 header + 4 attribute
            // header + 4 padded value) and is found only if the padding is skipped.
            var valid = Response("80220003 414243ff 00200008 0001a147 e112a643");
            check(StunProbe.TryParseResponse(valid, valid.Length, id, out endpoint) && endpoint.Port==32853,
                "unknown optional attribute and nonzero padding skipped correctly");
            // The attribute declares 0xFFFF bytes while only 4 follow it.
            var oversized = Response("8022ffff 414243ff");
            check(!StunProbe.TryParseResponse(oversized, oversized.Length, id, out endpoint),
                "oversized attribute length rejected before arithmetic or read overflow");
            // A valid header carrying only the unknown attribute leaves no mapped address to
            // return.
            var missingAddress = Response("80220003 414243ff");
            check(!StunProbe.TryParseResponse(missingAddress, missingAddress.Length, id, out endpoint),
                "success header without XOR-MAPPED address is insufficient");
            // The family field differs from the IPv4 cases, and the 32 hex zeros add 16 value
            // bytes after the 4-byte prefix.
            var unsupportedFamily = Response("00200014 0002a147" + new string('0', 32));
            check(!StunProbe.TryParseResponse(unsupportedFamily, unsupportedFamily.Length, id, out endpoint),
                "IPv6 mapped attribute cannot satisfy IPv4-only capture check");
            // The port field equals the top two cookie bytes, so XOR decoding yields port zero.
            var invalidMappedPort = Response("00200008 00012112 e112a643");
            check(!StunProbe.TryParseResponse(invalidMappedPort, invalidMappedPort.Length, id, out endpoint),
                "invalid mapped UDP port zero rejected");
            // The same address attribute appears twice; even identical copies must be refused.
            var duplicateAddress = Response(
                "00200008 0001a147 e112a643 00200008 0001a147 e112a643");
            check(!StunProbe.TryParseResponse(duplicateAddress, duplicateAddress.Length, id, out endpoint),
                "ambiguous duplicate mapped addresses rejected");
            var fingerprintMismatch=(byte[])vector.Clone();
            // Flipping the last byte changes the final attribute's value, which the check treats
            // as the fingerprint.
            fingerprintMismatch[fingerprintMismatch.Length-1] = (byte)(fingerprintMismatch[fingerprintMismatch.Length-1] ^ 1);
            check(!StunProbe.TryParseResponse(fingerprintMismatch, fingerprintMismatch.Length, id, out endpoint),
                "present STUN fingerprint must match datagram CRC32");
            // Three argument faults are tested together: a null buffer with a nonzero length, a
            // length one past the array, and an 11-byte transaction ID. Each must return false
            // rather than throw.
            check(!StunProbe.TryParseResponse(null, 20, id, out endpoint) &&
                !StunProbe.TryParseResponse(vector, vector.Length+1, id, out endpoint) &&
                !StunProbe.TryParseResponse(vector, vector.Length, new byte[11], out endpoint),
                "invalid parser buffers and transaction sizes safely rejected");
        }

        static void ContractTests(Action<bool, string> check) {
            ProbeWireResult parsed;
            // contract stays true only if every TCP and UDP status pair, including Success with
            // Success, serializes to text that TryParse reads back to the same two statuses.
            var contract=true;
            foreach (ProbeCheckStatus tcp in
                Enum.GetValues(typeof(ProbeCheckStatus))) {
                foreach (ProbeCheckStatus udp in
                    Enum.GetValues(typeof(ProbeCheckStatus))) {
                    var source = new ProbeWireResult(
                        tcp, udp, "203.0.113.9");
                    if (!ProbeWireResult.TryParse(source.Serialize(), out parsed) ||
                        parsed.Tcp != tcp || parsed.Udp != udp) {
                        contract=false;
                    }
                }
            }
            check(contract, "every bounded TCP UDP outcome round-trips the helper result contract");
            // Fixes the exact success text, and shows that "unavailable" in the address position
            // still parses as success with a null ExitAddress.
            check(new ProbeWireResult(
                    ProbeCheckStatus.Success, ProbeCheckStatus.Success, "203.0.113.9")
                    .Serialize()=="OK 203.0.113.9 TCP UDP" &&
                ProbeWireResult.TryParse("OK unavailable TCP UDP", out parsed) &&
                parsed.Success && parsed.ExitAddress==null,
                "success contract remains compatible with legacy and application-job capture probes");
            // The TCP delegate throws TimeoutException and the UDP delegate sets udpAttempted. The
            // check thus proves UDP ran after TCP failed, and its returned endpoint counted as
            // success.
            var udpAttempted = false;
            var timeoutThenUdp = ProbeWireResult.Run(
                delegate {
                    throw new TimeoutException("203.0.113.7 secret-key");
                },
                delegate {
                    udpAttempted = true;
                    return new IPEndPoint(
                        IPAddress.Loopback, 2345);
                });
            check(udpAttempted &&
                timeoutThenUdp.Tcp==ProbeCheckStatus.Timeout &&
                timeoutThenUdp.Udp==ProbeCheckStatus.Success,
                "UDP is still attempted after every TCP checkpoint fails");
            // TCP returns an address while UDP throws a socket error that the test expects Run to
            // record as Transport, leaving TCP at Success.
            var successThenUdpTransport = ProbeWireResult.Run(
                () => "203.0.113.9",
                delegate {
                    throw new SocketException(10054);
                });
            check(successThenUdpTransport.Tcp==ProbeCheckStatus.Success &&
                successThenUdpTransport.Udp==ProbeCheckStatus.Transport,
                "UDP transport failure does not erase successful TCP evidence");
            // TCP's InvalidDataException is expected to become InvalidResponse, and UDP's
            // ProbeCheckException keeps its carried NameResolution status. The exception text
            // holds an address and a secret-like word that must not reach the serialized output.
            var isolatedFailure = ProbeWireResult.Run(
                delegate {
                    throw new InvalidDataException("203.0.113.7 secret-key");
                },
                delegate {
                    throw new ProbeCheckException(ProbeCheckStatus.NameResolution);
                });
            check(isolatedFailure.Tcp==ProbeCheckStatus.InvalidResponse &&
                isolatedFailure.Udp==ProbeCheckStatus.NameResolution &&
                !isolatedFailure.Serialize().Contains("203.0.113.7") &&
                !isolatedFailure.Serialize().Contains("secret-key"),
                "independent HTTP and DNS failures serialize fixed diagnostic tokens without endpoint or secret text");
            // An IOException wrapping a socket error is expected to classify by the inner error as
            // Timeout. A bare socket error code is expected to give NameResolution, and
            // AuthenticationException to give InvalidResponse.
            check(ProbeWireResult.Classify(new IOException(
                    "redacted", new SocketException(10060)))==ProbeCheckStatus.Timeout &&
                ProbeWireResult.Classify(new SocketException(11001))==
                    ProbeCheckStatus.NameResolution &&
                ProbeWireResult.Classify(new AuthenticationException())==
                    ProbeCheckStatus.InvalidResponse,
                "nested socket deadlines DNS resolution and TLS response errors remain distinguishable");
            // The more specific category must win in either argument position: Timeout over
            // Transport when first, and NameResolution over Unavailable when second.
            check(ProbeWireResult.MergeFailure(
                    ProbeCheckStatus.Timeout, ProbeCheckStatus.Transport)==
                    ProbeCheckStatus.Timeout &&
                ProbeWireResult.MergeFailure(
                    ProbeCheckStatus.Unavailable, ProbeCheckStatus.NameResolution)==
                    ProbeCheckStatus.NameResolution,
                "checkpoint fallback preserves observed timeout and resolver failure categories");
            // Each entry breaks the format one way: empty text, a missing UDP token, an extra
            // field, a trailing newline, a non-address exit, an IPv6 literal, and an unknown
            // version tag. The rest are swapped TCP and UDP, a FAIL line reporting both ok, an
            // unknown status word, a doubled space, and a 161-character string.
            var malformedResults = new[] {
                "",
                "OK 203.0.113.9 TCP",
                "OK 203.0.113.9 TCP UDP extra",
                "OK 203.0.113.9 TCP UDP\n",
                "OK secret-key TCP UDP",
                "OK ::1 TCP UDP",
                "FAIL JNP2 TCP=timeout UDP=ok",
                "FAIL JNP1 UDP=ok TCP=timeout",
                "FAIL JNP1 TCP=ok UDP=ok",
                "FAIL JNP1 TCP=arbitrary UDP=ok",
                "FAIL  JNP1 TCP=timeout UDP=ok",
                new string('A', 161)
            };
            check(malformedResults.All(text =>
                    !ProbeWireResult.TryParse(text, out parsed)),
                "helper parser rejects unversioned failures extra fields control text unbounded data and invalid exit literals");
            // A null input must fail to parse, and an exit value containing a newline is written
            // as "unavailable" instead of its text.
            check(!ProbeWireResult.TryParse(null, out parsed) &&
                    new ProbeWireResult(
                        ProbeCheckStatus.Success, ProbeCheckStatus.Success,
                        "secret\n203.0.113.7").Serialize()=="OK unavailable TCP UDP",
                "result writer cannot inject an unvalidated success address into its bounded protocol");
        }
    }
}
