/*
 * Runs an outbound connectivity check and writes a one-line ASCII verdict to the file named by the
 * only argument. Main hands two checks to ProbeWireResult.Run: an HTTPS GET over TLS 1.2 to a
 * fixed IPv4 address, with a second address tried if the first fails, and a STUN-style UDP binding
 * request to one of two configured servers. Classify reduces every exception to a
 * ProbeCheckStatus, and MergeFailure picks which status to keep when several attempts fail.
 * Serialize and TryParse define matching text forms, so whoever reads the file can rebuild the
 * result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;

internal static class ProcessConnectivityProbe
{
	public static int Main(string[] args)
	{
		// Exit code 2 marks a wrong argument count and writes no file. Otherwise 0 means both
		// checks succeeded and 1 means anything else.
		if (args.Length != 1) return 2;
		try
		{
			ProbeWireResult result = ProbeWireResult.Run(CheckTcp, StunProbe.CheckConnectivity);
			File.WriteAllText(args[0], result.Serialize(), Encoding.ASCII);
			return result.Success ? 0 : 1;
		}
		catch
		{
			// Anything thrown outside the checks themselves, such as a failed write, lands here.
			// The file is rewritten as FAIL JNP1 TCP=unavailable UDP=unavailable, and a failure of
			// this write is swallowed so the exit code is still 1.
			try
			{
				File.WriteAllText(args[0], new ProbeWireResult(ProbeCheckStatus.Unavailable, ProbeCheckStatus.Unavailable).Serialize(), Encoding.ASCII);
			}
			catch (Exception) { }
			return 1;
		}
	}

	/// <summary>
	/// Returns the exit address from the trace endpoint, or null when only the second endpoint
	/// answered. When both fail it throws a ProbeCheckException holding the merged status, which
	/// Classify returns unchanged.
	/// </summary>
	private static string CheckTcp()
	{
		ProbeCheckStatus primaryFailure;
		try
		{
			return CheckHttps(Setting("ProbeTraceAddress", "1.1.1.1"), "one.one.one.one", "/cdn-cgi/trace", true);
		}
		catch (Exception error)
		{
			primaryFailure = ProbeWireResult.Classify(error);
		}

		try
		{
			// The second endpoint only proves HTTPS reachability, so no address is read from it
			// and Serialize prints unavailable in the OK line.
			CheckHttps(Setting("ProbeResolveAddress", "8.8.8.8"), "dns.google", "/resolve?name=example.com&type=A", false);
			return null;
		}
		catch (Exception error)
		{
			// For example, a Timeout on the first endpoint and a Transport error here merge to
			// Timeout.
			throw new ProbeCheckException(ProbeWireResult.MergeFailure(primaryFailure, ProbeWireResult.Classify(error)));
		}
	}

	/// <summary>
	/// Opens an IPv4 TCP connection to a literal address and authenticates TLS against host rather
	/// than the address. It sends one HTTP/1.1 GET with Connection: close and reads until the
	/// server closes. A non-200 status line, an oversized body or a bad exit line throws
	/// InvalidDataException, which Classify maps to InvalidResponse.
	/// </summary>
	private static string CheckHttps(string target, string host, string path, bool trace)
	{
		using (TcpClient client = new TcpClient(AddressFamily.InterNetwork))
		{
			IAsyncResult connect = client.BeginConnect(IPAddress.Parse(target), int.Parse(Setting("ProbeHttpsPort", "443")), null, null);
			using (connect.AsyncWaitHandle)
			{
				// BeginConnect with a 3000 ms wait gives the connect a timeout. EndConnect then
				// rethrows any socket error the attempt hit.
				if (!connect.AsyncWaitHandle.WaitOne(3000)) throw new TimeoutException();
				client.EndConnect(connect);
			}
			client.Client.Blocking = true;
			NetworkStream stream = client.GetStream();
			// These limits bound each single read and write at 4000 ms, not the whole exchange.
			stream.ReadTimeout = 4000; stream.WriteTimeout = 4000;
			using (SslStream tls = new SslStream(stream, false))
			{
				// Only TLS 1.2 is offered and revocation is not checked. A failed handshake raises
				// AuthenticationException, which is classified as InvalidResponse.
				tls.AuthenticateAsClient(host, null, SslProtocols.Tls12, false);
				byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: " + host + "\r\nConnection: close\r\n\r\n");
				tls.Write(request, 0, request.Length);
				StringBuilder response = new StringBuilder();
				char[] buffer = new char[2048];
				using (StreamReader reader = new StreamReader(tls, Encoding.ASCII))
				{
					int read;
					while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
					{
						response.Append(buffer, 0, read);
						// The cap is checked after each append, so up to one more 2048-char buffer
						// past 16384 can be read before it fires.
						if (response.Length > 16384) throw new InvalidDataException();
					}
				}
				string text = response.ToString();
				if (!text.StartsWith("HTTP/1.1 200 ", StringComparison.Ordinal) && !text.StartsWith("HTTP/1.0 200 ", StringComparison.Ordinal)) throw new InvalidDataException();
				if (!trace) return null;
				string exit = null;
				// Every line is scanned, so if several start with ip= the last one wins. Trim
				// drops the trailing carriage return.
				foreach (string line in text.Split('\n')) if (line.StartsWith("ip=", StringComparison.Ordinal)) exit = line.Substring(3).Trim();
				IPAddress address;
				// With no ip= line, exit stays null and TryParse fails. That case and an IPv6 exit
				// address both count as an invalid response.
				if (!IPAddress.TryParse(exit, out address) || address.AddressFamily != AddressFamily.InterNetwork) throw new InvalidDataException();
				return address.ToString();
			}
		}
	}

	// Each fixed address can be pointed elsewhere (e.g. at the loopback stand-ins in stubs/) through
	// the program's appSettings; without a setting the address named at the call is used.
	internal static string Setting(string name, string fallback) { return System.Configuration.ConfigurationManager.AppSettings[name] ?? fallback; }
}

/// <summary>
/// Deriving from IOException lets the UDP loop's IOException handler catch it. Classify returns its
/// Status as is instead of reclassifying it.
/// </summary>
internal sealed class ProbeCheckException : IOException
{
	internal readonly ProbeCheckStatus Status;

	internal ProbeCheckException(ProbeCheckStatus status) : base("Connectivity probe " + ProbeWireResult.Token(status))
	{
		Status = status;
	}
}

/// <summary>
/// Holds one run's two statuses and the exit address. Success needs both statuses to be Success.
/// </summary>
internal sealed class ProbeWireResult
{
	internal readonly ProbeCheckStatus Tcp;
	internal readonly ProbeCheckStatus Udp;
	internal readonly string ExitAddress;
	internal bool Success { get { return Tcp == ProbeCheckStatus.Success && Udp == ProbeCheckStatus.Success; } }

	internal ProbeWireResult(ProbeCheckStatus tcp, ProbeCheckStatus udp, string exitAddress = null)
	{
		Tcp = tcp;
		Udp = udp;
		ExitAddress = exitAddress;
	}

	internal string Serialize()
	{
		if (Success)
		{
			IPAddress address;
			string exit = ExitAddress;
			// The exit address is printed only if it round-trips as canonical dotted IPv4 text, so
			// TryParse accepts the same line. Anything else becomes unavailable.
			if (exit == null || !IPAddress.TryParse(exit, out address) || address.AddressFamily != AddressFamily.InterNetwork || address.ToString() != exit) exit = "unavailable";
			return "OK " + exit + " TCP UDP";
		}
		// A failing run never carries the exit address, for example FAIL JNP1 TCP=ok UDP=timeout.
		return "FAIL JNP1 TCP=" + Token(Tcp) + " UDP=" + Token(Udp);
	}

	internal static string Token(ProbeCheckStatus value)
	{
		switch (value)
		{
			case ProbeCheckStatus.NotRun: return "not-run";
			case ProbeCheckStatus.Success: return "ok";
			case ProbeCheckStatus.Timeout: return "timeout";
			case ProbeCheckStatus.Transport: return "transport";
			case ProbeCheckStatus.InvalidResponse: return "invalid-response";
			case ProbeCheckStatus.NameResolution: return "name-resolution";
			// Unavailable and any value outside the enum both land here.
			default: return "unavailable";
		}
	}

	private static bool TryStatus(string token, out ProbeCheckStatus status)
	{
		// Reverses Token by trying every enum value. This works because each defined value yields
		// a distinct token.
		foreach (ProbeCheckStatus value in Enum.GetValues(typeof(ProbeCheckStatus)))
		{
			if (Token(value) == token) { status = value; return true; }
		}
		status = ProbeCheckStatus.Unavailable;
		return false;
	}

	internal static bool TryParse(string text, out ProbeWireResult result)
	{
		result = null;
		// Rejects null, lines over 160 chars and anything outside printable ASCII. It then splits
		// on single spaces, so a doubled space yields an empty part and the line fails.
		if (text == null || text.Length > 160 || text.Any(c => c < 32 || c > 126)) return false;
		string[] parts = text.Split(' ');
		IPAddress address;
		if (parts.Length == 4 && parts[0] == "OK" && parts[2] == "TCP" && parts[3] == "UDP")
		{
			// Applies the same canonical-IPv4 rule as Serialize, so only text Serialize can
			// produce is accepted.
			if (parts[1] != "unavailable" && (!IPAddress.TryParse(parts[1], out address) || address.AddressFamily != AddressFamily.InterNetwork || address.ToString() != parts[1])) return false;
			result = new ProbeWireResult(ProbeCheckStatus.Success, ProbeCheckStatus.Success, parts[1] == "unavailable" ? null : parts[1]);
			return true;
		}
		ProbeCheckStatus tcp, udp;
		// A FAIL line with both statuses ok is refused, which keeps OK as the only form of a
		// successful result.
		if (parts.Length != 4 || parts[0] != "FAIL" || parts[1] != "JNP1" || !parts[2].StartsWith("TCP=", StringComparison.Ordinal) || !parts[3].StartsWith("UDP=", StringComparison.Ordinal) || !TryStatus(parts[2].Substring(4), out tcp) || !TryStatus(parts[3].Substring(4), out udp) || (tcp == ProbeCheckStatus.Success && udp == ProbeCheckStatus.Success)) return false;
		result = new ProbeWireResult(tcp, udp);
		return true;
	}

	internal static ProbeCheckStatus Classify(Exception error)
	{
		// Walks at most six levels of InnerException and lets the first recognised type decide.
		// Anything unrecognised, or nested deeper, counts as Transport.
		for (int depth = 0; error != null && depth < 6; depth++, error = error.InnerException)
		{
			ProbeCheckException checkError = error as ProbeCheckException;
			if (checkError != null) return checkError.Status;
			if (error is TimeoutException) return ProbeCheckStatus.Timeout;
			SocketException socketError = error as SocketException;
			if (socketError != null)
			{
				if (socketError.SocketErrorCode == SocketError.TimedOut) return ProbeCheckStatus.Timeout;
				// These codes report failed name lookups, as Dns raises them in the UDP check.
				if (socketError.SocketErrorCode == SocketError.HostNotFound || socketError.SocketErrorCode == SocketError.NoData || socketError.SocketErrorCode == SocketError.TryAgain) return ProbeCheckStatus.NameResolution;
				return ProbeCheckStatus.Transport;
			}
			if (error is InvalidDataException || error is AuthenticationException) return ProbeCheckStatus.InvalidResponse;
		}
		return ProbeCheckStatus.Transport;
	}

	/// <summary>
	/// Both checks always run, TCP first, and a failure in one does not skip the other. The UDP
	/// check's mapped endpoint is discarded, because only its success matters.
	/// </summary>
	internal static ProbeWireResult Run(Func<string> tcp, Func<IPEndPoint> udp)
	{
		string exit = null;
		ProbeCheckStatus tcpResult;
		ProbeCheckStatus udpResult;
		try { exit = tcp(); tcpResult = ProbeCheckStatus.Success; } catch (Exception error) { tcpResult = Classify(error); }
		try { udp(); udpResult = ProbeCheckStatus.Success; } catch (Exception error) { udpResult = Classify(error); }
		return new ProbeWireResult(tcpResult, udpResult, exit);
	}

	/// <summary>
	/// Keeps the more telling of two failures in the fixed order Timeout, InvalidResponse,
	/// Transport, NameResolution, and returns next when neither is one of these. So starting from
	/// Unavailable, the first real failure replaces it: Unavailable and NameResolution give
	/// NameResolution.
	/// </summary>
	internal static ProbeCheckStatus MergeFailure(ProbeCheckStatus previous, ProbeCheckStatus next)
	{
		if (previous == ProbeCheckStatus.Timeout || next == ProbeCheckStatus.Timeout) return ProbeCheckStatus.Timeout;
		if (previous == ProbeCheckStatus.InvalidResponse || next == ProbeCheckStatus.InvalidResponse) return ProbeCheckStatus.InvalidResponse;
		if (previous == ProbeCheckStatus.Transport || next == ProbeCheckStatus.Transport) return ProbeCheckStatus.Transport;
		if (previous == ProbeCheckStatus.NameResolution || next == ProbeCheckStatus.NameResolution) return ProbeCheckStatus.NameResolution;
		return next;
	}
}

internal static class StunProbe
{
	/// <summary>
	/// Builds a 20-byte header with message type 0x0001, zero body length, and bytes 4-7 that a
	/// response must echo. It appends a fresh random 12-byte transaction ID, which is also handed
	/// back so the reply can be matched.
	/// </summary>
	internal static byte[] CreateRequest(out byte[] transaction)
	{
		transaction = new byte[12];
		using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(transaction);
		byte[] request = new byte[20];
		request[1] = 1; request[4] = 0x21; request[5] = 0x12; request[6] = 0xa4; request[7] = 0x42;
		Array.Copy(transaction, 0, request, 8, 12);
		return request;
	}

	private static int U16(byte[] data, int offset) { return (data[offset] << 8) | data[offset + 1]; }
	private static uint U32(byte[] data, int offset) { return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3]; }

	/// <summary>
	/// Computes a standard bitwise CRC-32 with the reflected polynomial over the first length
	/// bytes. It then XORs the result with a fixed constant before it is compared with the
	/// fingerprint attribute.
	/// </summary>
	private static uint Fingerprint(byte[] data, int length)
	{
		uint crc = 0xffffffffU;
		for (int i = 0; i < length; i++)
		{
			crc ^= data[i];
			for (int b = 0; b < 8; b++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xedb88320U : crc >> 1;
		}
		return crc ^ 0xffffffffU ^ 0x5354554eU;
	}

	internal static bool TryParseResponse(byte[] data, int length, byte[] transaction, out IPEndPoint mapped)
	{
		mapped = null;
		if (data == null || length < 20 || length > data.Length || transaction == null || transaction.Length != 12) return false;
		// Only a success response type carrying the same bytes 4-7 as the request is accepted.
		if (U16(data, 0) != 0x0101 || U32(data, 4) != 0x2112a442U) return false;
		int total = U16(data, 2);
		// The header's body length must be a multiple of four and cover every received byte, so
		// trailing data or a truncated datagram fails.
		if ((total & 3) != 0 || total + 20 != length) return false;
		int diff = 0;
		// All 12 transaction bytes are compared before deciding, with their differences OR-ed
		// together so any mismatch leaves diff nonzero.
		for (int i = 0; i < 12; i++) diff |= data[8 + i] ^ transaction[i];
		if (diff != 0) return false;
		IPEndPoint xorMapped = null;
		int offset = 20;
		while (offset < length)
		{
			if (length - offset < 4) return false;
			int type = U16(data, offset), valueLength = U16(data, offset + 2), valueOffset = offset + 4;
			// Values are padded to four bytes: a valueLength of 5 advances by 8, so the next
			// attribute starts at valueOffset + 8.
			int padded = (valueLength + 3) & ~3;
			if (valueLength > length - valueOffset || padded > length - valueOffset) return false;
			if (type == 0x0020)
			{
				// The address attribute may appear only once, must be 8 bytes long and must name
				// family 1. Its port is XORed with 0x2112 and its address with header bytes 4-7.
				if (xorMapped != null || valueLength != 8 || data[valueOffset] != 0 || data[valueOffset + 1] != 1) return false;
				int port = U16(data, valueOffset + 2) ^ 0x2112;
				if (port == 0) return false;
				byte[] address = new byte[4];
				for (int i = 0; i < 4; i++) address[i] = (byte)(data[valueOffset + 4 + i] ^ data[4 + i]);
				xorMapped = new IPEndPoint(new IPAddress(address), port);
			}
			else if (type == 0x8028)
			{
				// The fingerprint must be the last attribute, 4 bytes long, and match the CRC of
				// every byte before it. Other attribute types are skipped unchecked.
				if (valueLength != 4 || valueOffset + 4 != length || U32(data, valueOffset) != Fingerprint(data, offset)) return false;
			}
			offset = valueOffset + padded;
		}
		mapped = xorMapped;
		// A well-formed response without the address attribute still counts as a parse failure.
		return mapped != null;
	}

	/// <summary>
	/// Tries the primary and then the secondary server, resolving each within 1500 ms to at most
	/// two IPv4 addresses. It returns the first mapped endpoint any address yields. Failures are
	/// merged into one status, which is thrown only after every address of both servers has failed.
	/// </summary>
	internal static IPEndPoint CheckConnectivity()
	{
		ProbeCheckStatus failure = ProbeCheckStatus.Unavailable;
		Tuple<string, int>[] endpoints = new Tuple<string, int>[] { Tuple.Create(ProcessConnectivityProbe.Setting("ProbeStunPrimary", "stun.cloudflare.com"), int.Parse(ProcessConnectivityProbe.Setting("ProbeStunPrimaryPort", "3478"))), Tuple.Create(ProcessConnectivityProbe.Setting("ProbeStunSecondary", "stun.l.google.com"), int.Parse(ProcessConnectivityProbe.Setting("ProbeStunSecondaryPort", "19302"))) };
		foreach (Tuple<string, int> endpoint in endpoints)
		{
			IPAddress[] addresses;
			try
			{
				IAsyncResult lookup = Dns.BeginGetHostAddresses(endpoint.Item1, null, null);
				using (lookup.AsyncWaitHandle) { if (!lookup.AsyncWaitHandle.WaitOne(1500)) throw new TimeoutException(); }
				addresses = Dns.EndGetHostAddresses(lookup).Where(a => a.AddressFamily == AddressFamily.InterNetwork).Take(2).ToArray();
				// With no IPv4 address the inner loop has nothing to try, so this is the only
				// status recorded for that server.
				if (addresses.Length == 0) failure = ProbeWireResult.MergeFailure(failure, ProbeCheckStatus.NameResolution);
			}
			catch (SocketException error) { failure = ProbeWireResult.MergeFailure(failure, ProbeWireResult.Classify(error)); continue; }
			catch (TimeoutException) { failure = ProbeWireResult.MergeFailure(failure, ProbeCheckStatus.Timeout); continue; }
			foreach (IPAddress address in addresses) try
			{
				using (UdpClient udp = new UdpClient(AddressFamily.InterNetwork))
				{
					udp.Connect(address, endpoint.Item2);
					byte[] transaction; byte[] request = CreateRequest(out transaction);
					udp.Send(request, request.Length);
					Stopwatch clock = Stopwatch.StartNew();
					bool datagramSeen = false;
					// One 2500 ms deadline covers all receives on this address. Each pass resets
					// the socket timeout to the time left, never below 1 ms.
					while (clock.ElapsedMilliseconds < 2500)
					{
						udp.Client.ReceiveTimeout = Math.Max(1, 2500 - (int)clock.ElapsedMilliseconds);
						IPEndPoint remote = null;
						byte[] response;
						try { response = udp.Receive(ref remote); }
						catch (SocketException error) { if (datagramSeen && error.SocketErrorCode == SocketError.TimedOut) throw new ProbeCheckException(ProbeCheckStatus.InvalidResponse); throw; }
						IPEndPoint mapped;
						// Replies from another source, or replies that fail parsing, are ignored
						// and the wait goes on, but datagramSeen records them.
						if (remote.Address.Equals(address) && remote.Port == endpoint.Item2 && TryParseResponse(response, response.Length, transaction, out mapped)) return mapped;
						datagramSeen = true;
					}
					// The thrown ProbeCheckException is an IOException, so the handler below
					// merges its status and the next address is tried.
					throw new ProbeCheckException(datagramSeen ? ProbeCheckStatus.InvalidResponse : ProbeCheckStatus.Timeout);
				}
			}
			catch (SocketException error) { failure = ProbeWireResult.MergeFailure(failure, ProbeWireResult.Classify(error)); }
			catch (IOException error) { failure = ProbeWireResult.MergeFailure(failure, ProbeWireResult.Classify(error)); }
		}
		throw new ProbeCheckException(failure);
	}
}

internal enum ProbeCheckStatus
{
	NotRun,
	Success,
	Timeout,
	Transport,
	InvalidResponse,
	NameResolution,
	/// <summary>
	/// Token has no case of its own for Unavailable, so it is written through the default branch as
	/// unavailable.
	/// </summary>
	Unavailable
}
