/*
 * Self-test suite for the line-code format, driven through a caller-supplied check callback that
 * receives each pass/fail result and its description. Run first checks the GCM wrapper against
 * fixed vectors and tampering. It then creates one throwaway 2048-bit RSA key and a random 32-byte
 * AES key, and shares the resulting trust object with the trust, envelope and batch tests.
 * Payload, Forge and Resign build envelope bytes directly, which lets the tests produce correctly
 * encrypted and signed codes whose contents are still invalid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZaldeVia
{
    internal static class LineCodeTests
    {
        /// <summary>
        /// Counts only InvalidOperationException, CryptographicException and FormatException as a
        /// rejection; success returns false, and any other exception type propagates out of the
        /// test.
        /// </summary>
        private static bool Rejects(Action action) { try { action(); return false; } catch (InvalidOperationException) { return true; } catch (CryptographicException) { return true; } catch (FormatException) { return true; } }
        /// <summary>
        /// Parses two hex digits per output byte; an odd trailing character is ignored.
        /// </summary>
        private static byte[] Hex(string value) { return Enumerable.Range(0, value.Length / 2).Select(index => Convert.ToByte(value.Substring(index * 2, 2), 16)).ToArray(); }
        private static string Configuration()
        {
            // Key bytes 1 through 32, base64-encoded, are used for both the private and the public
            // key so the text is deterministic.
            string key = Convert.ToBase64String(Enumerable.Range(1, 32).Select(value => (byte)value).ToArray());
            return "[Interface]\nPrivateKey = " + key + "\nAddress = 192.0.2.2/32\nDNS = 1.1.1.1\nMTU = 1380\n[Peer]\nPublicKey = " + key + "\nAllowedIPs = 0.0.0.0/0\nEndpoint = 198.51.100.1:51820\nPersistentKeepalive = 25\n";
        }
        public static void Run(Action<bool, string> check)
        {
            CryptoTests(check);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                // Not persisting the key keeps this test key out of the machine's key container.
                rsa.PersistKeyInCsp = false;
                byte[] key = new byte[32]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(key);
                LineCodeTrust trust = LineCodeTrust.Create("unit-test-key", key, rsa.ExportParameters(false));
                TrustTests(check, trust, key, rsa);
                EnvelopeTests(check, trust, rsa);
                BatchTests(check, trust, rsa);
                // Wipes the shared AES key once every test using it has finished.
                Array.Clear(key, 0, key.Length);
            }
        }
        private static void CryptoTests(Action<bool, string> check)
        {
            // key and nonce start as all-zero arrays for the fixed vectors and are later
            // overwritten with random bytes for the round-trip cases.
            byte[] tag; byte[] key = new byte[32], nonce = new byte[12];
            byte[] cipher = LineCodeCrypto.Encrypt(key, nonce, new byte[16], new byte[0], out tag);
            check(cipher.SequenceEqual(Hex("cea7403d4d606b6e074ec5d3baf39d18")) && tag.SequenceEqual(Hex("d0d1c8a799996bf0265b98b5d48ab919")), "Windows CNG AES-256-GCM matches independent published ciphertext and 128-bit tag vector");
            check(LineCodeCrypto.Decrypt(key, nonce, cipher, new byte[0], tag).SequenceEqual(new byte[16]), "CNG decrypt authenticates the independent AES-256-GCM vector");
            byte[] emptyCipher = LineCodeCrypto.Encrypt(key, nonce, new byte[0], new byte[0], out tag);
            check(emptyCipher.Length == 0 && tag.SequenceEqual(Hex("530f8afbc74536b9a963b4f1c4cb738b")) && LineCodeCrypto.Decrypt(key, nonce, emptyCipher, new byte[0], tag).Length == 0, "CNG zero-length GCM operation produces the independent authentication-only vector");
            byte[] plain = Encoding.UTF8.GetBytes("synthetic 配置 only"), aad = Encoding.ASCII.GetBytes("signed-envelope-header");
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) { random.GetBytes(key); random.GetBytes(nonce); }
            cipher = LineCodeCrypto.Encrypt(key, nonce, plain, aad, out tag);
            check(LineCodeCrypto.Decrypt(key, nonce, cipher, aad, tag).SequenceEqual(plain), "CNG GCM round trip preserves non-ASCII plaintext and authenticated metadata");
            // Each case flips one bit in a clone of one input (tag, associated data or ciphertext)
            // and expects decryption to be rejected.
            byte[] bad = (byte[])tag.Clone(); bad[0] ^= 1; check(Rejects(() => LineCodeCrypto.Decrypt(key, nonce, cipher, aad, bad)), "GCM rejects changed authentication tag");
            bad = (byte[])aad.Clone(); bad[0] ^= 1; check(Rejects(() => LineCodeCrypto.Decrypt(key, nonce, cipher, bad, tag)), "GCM rejects changed additional authenticated envelope metadata");
            bad = (byte[])cipher.Clone(); bad[0] ^= 1; check(Rejects(() => LineCodeCrypto.Decrypt(key, nonce, bad, aad, tag)), "GCM rejects changed ciphertext");
            check(Rejects(() => { byte[] t; LineCodeCrypto.Encrypt(new byte[16], nonce, plain, aad, out t); }) && Rejects(() => { byte[] t; LineCodeCrypto.Encrypt(key, new byte[8], plain, aad, out t); }) && Rejects(() => LineCodeCrypto.Decrypt(key, nonce, cipher, aad, new byte[12])), "GCM enforces AES-256 nonce-96 and tag-128 sizes");
            // The expected size reflects pointer width: IntPtr.Size 8 gives 88 bytes, 4 gives 64.
            check(System.Runtime.InteropServices.Marshal.SizeOf(typeof(LineCodeCrypto.AuthInfo)) == (IntPtr.Size == 8 ? 88 : 64), "CNG authenticated-cipher native structure has the expected process ABI size");
        }
        private static void TrustTests(Action<bool, string> check, LineCodeTrust trust, byte[] key, RSA rsa)
        {
            LineCodeTrust parsed = LineCodeTrust.ParseXml(trust.ToXml());
            check(parsed.KeyId == trust.KeyId && parsed.EncryptionKey.SequenceEqual(key) && parsed.PublicKey.Modulus.SequenceEqual(rsa.ExportParameters(false).Modulus), "strict trust XML round trips only key ID shared AES key and RSA public parameters");
            check(!trust.ToXml().Contains("<D>") && !trust.ToXml().Contains("<P>"), "client trust serialization contains no RSA signing private parameters");
            // Mutates the arrays returned by the accessors; the next check proves the trust
            // object's stored keys are unaffected.
            byte[] exposedKey = trust.EncryptionKey; exposedKey[0] ^= 1; var exposedPublic = trust.PublicKey; exposedPublic.Modulus[0] ^= 1;
            check(trust.EncryptionKey.SequenceEqual(key) && trust.PublicKey.Modulus.SequenceEqual(rsa.ExportParameters(false).Modulus), "trust accessors return defensive copies instead of mutable key storage");
            check(Rejects(() => LineCodeTrust.Create("../unsafe", key, rsa.ExportParameters(false))) && Rejects(() => LineCodeTrust.Create("test", new byte[31], rsa.ExportParameters(false))) && Rejects(() => LineCodeTrust.Create("test", key, rsa.ExportParameters(true))), "trust rejects unsafe IDs incorrect AES size and accidental signing private material");
            string xml = trust.ToXml();
            // Each variant changes one element of otherwise valid XML: a different version
            // attribute, a second KeyId element, or an extra attribute on KeyId.
            check(Rejects(() => LineCodeTrust.ParseXml(xml.Replace("version=\"1\"", "version=\"2\""))) && Rejects(() => LineCodeTrust.ParseXml(xml.Replace("</LineCodeTrust>", "<KeyId>replace</KeyId></LineCodeTrust>"))) && Rejects(() => LineCodeTrust.ParseXml(xml.Replace("<KeyId>", "<KeyId extra=\"yes\">"))), "trust XML rejects unknown versions duplicate keys and unexpected metadata");
            // 16385 characters is one more than 16384, the size being checked as the parser's
            // upper bound.
            check(Rejects(() => LineCodeTrust.ParseXml("<!DOCTYPE LineCodeTrust [<!ENTITY leak SYSTEM 'file:///not-a-real-file'>]>" + xml)) && Rejects(() => LineCodeTrust.ParseXml(new string('x', 16385))), "trust parser prohibits external entities and oversized documents");
        }
        private static void EnvelopeTests(Action<bool, string> check, LineCodeTrust trust, RSA rsa)
        {
            string config = Configuration(), id = Guid.NewGuid().ToString("N");
            string code = LineCodes.Issue(config, "KR-Test-01", id, trust, rsa);
            LineCodeItem item = LineCodes.Read(code, trust);
            // Line codes are "JNET1:" followed by the encoded envelope; Substring(6) elsewhere
            // strips that six-character prefix.
            check(code.StartsWith("JNET1:", StringComparison.Ordinal) && item.Name == "KR-Test-01" && item.Id == id && item.Configuration == config, "signed offline line code round trip preserves its ID display name and exact configuration");
            check(!code.Contains("PrivateKey") && !code.Contains("198.51.100.1") && !code.Contains("51820"), "line-code text does not expose configuration keys or endpoint plaintext");
            // The same ID in hyphenated GUID form and a name with surrounding spaces must read
            // back as the compact ID and the trimmed name.
            string normalized = LineCodes.Issue(config, " KR-Test-01 ", Guid.Parse(id).ToString("D"), trust, rsa);
            check(LineCodes.Read(normalized, trust).Id == id && LineCodes.Read(normalized, trust).Name == "KR-Test-01", "issuer normalizes GUID and surrounding display-name whitespace");
            var nonces = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < 64; index++)
            {
                // Envelope layout, as built by Forge: 8-byte magic, two version bytes at 8 and 9,
                // key-ID length at 10–11 big-endian, nonce and tag lengths at 12 and 13, two
                // reserved bytes at 14, payload length at 16–19 and signature length at 20–21,
                // then the key ID from 22, the 12-byte nonce, the ciphertext, the 16-byte tag and
                // the signature.
                byte[] envelope = LineCodes.Decode(LineCodes.Issue(config, "Random", Guid.NewGuid().ToString("N"), trust, rsa).Substring(6));
                int idLength = (envelope[10] << 8) | envelope[11];
                // With the key ID "unit-test-key" (13 bytes), the nonce occupies bytes 35 through
                // 46.
                nonces.Add(Convert.ToBase64String(envelope.Skip(22 + idLength).Take(12).ToArray()));
            }
            // Sixty-four distinct nonces across 64 issued codes means no nonce repeated in this
            // sample.
            check(nonces.Count == 64, "each issued code uses a fresh randomly generated 96-bit GCM nonce");
            byte[] original = LineCodes.Decode(code.Substring(6));
            int keyIdLength = (original[10] << 8) | original[11];
            int ciphertextOffset = 22 + keyIdLength + 12;
            // Covers the magic, both version bytes, each header length field and the reserved
            // field, the first key-ID byte, the first nonce and ciphertext bytes, the last tag
            // byte (length minus 256 signature bytes minus 1 for a 2048-bit key) and the last
            // signature byte.
            int[] positions = new int[] { 0, 8, 9, 10, 12, 13, 14, 16, 20, 22, 22 + keyIdLength, ciphertextOffset, original.Length - rsa.KeySize / 8 - 1, original.Length - 1 };
            check(positions.All(position => { byte[] changed = (byte[])original.Clone(); changed[position] ^= 1; return Rejects(() => LineCodes.Read("JNET1:" + LineCodes.Encode(changed), trust)); }), "every envelope section including header key ID nonce ciphertext tag and signature rejects tampering");
            // Cases: a wrong version prefix, a trailing padding character, an embedded space, and
            // a body too short to hold an envelope.
            check(Rejects(() => LineCodes.Read("JNET2:" + code.Substring(6), trust)) && Rejects(() => LineCodes.Read(code + "=", trust)) && Rejects(() => LineCodes.Read(code.Substring(0, 20) + " " + code.Substring(20), trust)) && Rejects(() => LineCodes.Read("JNET1:a", trust)), "line-code parser enforces exact version canonical base64url and a single uninterrupted envelope");
            check(Rejects(() => LineCodes.Read(code + "A", trust)) && Rejects(() => LineCodes.Read(code.Substring(0, code.Length - 2), trust)), "line-code parser rejects trailing bytes and truncated envelopes");
            // trust.EncryptionKey returns a copy, so flipping a bit here builds a separate trust
            // object without changing the original one.
            byte[] wrongKey = trust.EncryptionKey; wrongKey[0] ^= 1; LineCodeTrust wrongDecrypt = LineCodeTrust.Create(trust.KeyId, wrongKey, trust.PublicKey);
            check(Rejects(() => LineCodes.Read(code, wrongDecrypt)), "authenticated signature alone cannot accept ciphertext under a different decryption key");
            using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048))
            {
                other.PersistKeyInCsp = false;
                // Same key ID and AES key but a different RSA public key, so only the signature
                // check can reject the code.
                LineCodeTrust wrongSigner = LineCodeTrust.Create(trust.KeyId, trust.EncryptionKey, other.ExportParameters(false));
                check(Rejects(() => LineCodes.Read(code, wrongSigner)) && Rejects(() => LineCodes.Issue(config, "Test", id, trust, other)), "client rejects substituted signing public key and issuer rejects mismatched signing identity");
            }
            LineCodeTrust wrongId = LineCodeTrust.Create("other-key-id", trust.EncryptionKey, trust.PublicKey);
            check(Rejects(() => LineCodes.Read(code, wrongId)), "code key ID cannot silently select an external replacement trust key");
            check(Rejects(() => LineCodes.Issue(config, "../escape", id, trust, rsa)) && Rejects(() => LineCodes.Issue(config, "CON", id, trust, rsa)) && Rejects(() => LineCodes.Issue(config, "Test", Guid.Empty.ToString("N"), trust, rsa)), "issuer rejects unsafe configuration names and empty line identities");
            check(Rejects(() => LineCodes.Issue(config + "PostUp = bad\n", "Test", id, trust, rsa)) && Rejects(() => LineCodes.Issue(config + new string('x', 65536), "Test", id, trust, rsa)), "issuer enforces existing WireGuard validation and bounded configuration size");
            // Fills the configuration to exactly 65472 UTF-8 bytes, 64 below 65536: the original
            // text, one "#" and 65472 − N − 1 filler characters, where N is the original byte
            // count; one more character must be refused.
            string maximum = config + "#" + new string('x', 65472 - Encoding.UTF8.GetByteCount(config) - 1);
            check(LineCodes.Read(LineCodes.Issue(maximum, "Maximum", Guid.NewGuid().ToString("N"), trust, rsa), trust).Configuration == maximum && Rejects(() => LineCodes.Issue(maximum + "x", "TooLarge", Guid.NewGuid().ToString("N"), trust, rsa)), "configuration accepts exact code capacity and reserves 64 bytes for local metadata within the 64 KiB profile limit");
            // Payload layout is a version byte, a 2-byte ID length, the ID, a 2-byte name length,
            // the name, a 4-byte configuration length and the configuration, so index 3 is the
            // first ID byte.
            byte[] payload = Payload(config, "Test", id);
            // 0xff can never appear in well-formed UTF-8, so only the field decoding can reject
            // this payload.
            payload[3] = 0xff;
            check(Rejects(() => LineCodes.Read(Forge(payload, trust, rsa), trust)), "even a validly signed and encrypted payload must contain strict valid UTF-8 fields");
            check(Rejects(() => LineCodes.Read(Forge(Payload(config, "..", id), trust, rsa), trust)) && Rejects(() => LineCodes.Read(Forge(Payload("not wireguard", "Test", id), trust, rsa), trust)), "client validates decrypted name and WireGuard content after cryptographic authentication");
            // One extra zero byte after the configuration must fail, even though the envelope is
            // encrypted and signed correctly.
            check(Rejects(() => LineCodes.Read(Forge(Payload(config, "Test", id).Concat(new byte[] { 0 }).ToArray(), trust, rsa), trust)), "signed payload cannot hide a trailing record after its declared configuration");
            // Flips the last tag byte, then re-signs, so the RSA signature verifies and only GCM
            // authentication can reject the code.
            byte[] modified = (byte[])original.Clone(); modified[modified.Length - rsa.KeySize / 8 - 1] ^= 1; Resign(modified, rsa);
            check(Rejects(() => LineCodes.Read("JNET1:" + LineCodes.Encode(modified), trust)), "valid RSA signature with a corrupted GCM tag still fails authentication");
            // Captures the full exception text, including any inner exceptions and stack, to check
            // that it holds no configuration content.
            string failure = ""; try { LineCodes.Read("JNET1:" + LineCodes.Encode(modified), trust); } catch (Exception error) { failure = error.ToString(); }
            check(!failure.Contains("198.51.100.1") && !failure.Contains("PrivateKey") && !failure.Contains("AQIDBAUG"), "line-code failure diagnostics do not include decrypted secrets endpoint or configuration text");
            // 131073 is one character over 131072, the input length being probed.
            check(Rejects(() => LineCodes.Read(new string('A', 131073), trust)), "line-code input limit is enforced before decoding or cryptographic work");
        }
        private static void BatchTests(Action<bool, string> check, LineCodeTrust trust, RSA rsa)
        {
            string config = Configuration();
            string first = LineCodes.Issue(config, "First", Guid.NewGuid().ToString("N"), trust, rsa);
            string second = LineCodes.Issue(Configuration(), "Second", Guid.NewGuid().ToString("N"), trust, rsa);
            // Mixes a byte-order mark, CRLF and LF line breaks, an empty line and codes with
            // surrounding spaces in one batch.
            string file = "\uFEFF\r\n" + first + "\r\n\n " + second + " \n";
            check(LineCodes.ReadBatch(file, trust).Select(item => item.Name).SequenceEqual(new[] { "First", "Second" }) && LineCodes.ReadBatch(Encoding.UTF8.GetBytes(file), trust).Length == 2, "UTF-8 jnet batches accept a BOM blank lines and one signed code per line");
            check(Rejects(() => LineCodes.ReadBatch(first + "\n" + first, trust)), "batch rejects duplicate line identities before any import can be committed");
            check(Rejects(() => LineCodes.ReadBatch(first + "\nJNET1:broken\n" + second, trust)), "one invalid batch entry rejects the entire result rather than returning partial imports");
            // The bytes 0xc3 0x28 form a UTF-8 lead byte followed by a byte that is not a
            // continuation byte.
            check(Rejects(() => LineCodes.ReadBatch("\r\n \n", trust)) && Rejects(() => LineCodes.ReadBatch(new byte[] { 0xc3, 0x28 }, trust)), "empty batch and invalid UTF-8 file bytes are rejected");
            // 16777217 is one over sixteen mebibytes (16 × 1048576), applied to both the string
            // and the byte overload.
            check(Rejects(() => LineCodes.ReadBatch(new string('x', 16777217), trust)) && Rejects(() => LineCodes.ReadBatch(new byte[16777217], trust)), "batch enforces the sixteen-megabyte string and file-byte limits before per-line work");
            var thousand = new List<string>();
            // Issues 1000 separately signed codes with fresh IDs; the next check treats this as
            // the largest accepted batch.
            for (int index = 0; index < 1000; index++) thousand.Add(LineCodes.Issue(Configuration(), "Count" + index, Guid.NewGuid().ToString("N"), trust, rsa));
            check(LineCodes.ReadBatch(string.Join("\n", thousand), trust).Length == 1000, "batch accepts exactly one thousand independently signed line identities");
            string extra = LineCodes.Issue(Configuration(), "Extra", Guid.NewGuid().ToString("N"), trust, rsa);
            check(Rejects(() => LineCodes.ReadBatch(string.Join("\n", thousand) + "\n" + extra, trust)), "batch rejects the first entry beyond one thousand without returning partial results");
        }
        private static byte[] Payload(string config, string name, string id)
        {
            MemoryStream stream = new MemoryStream(); stream.WriteByte(1);
            foreach (string value in new[] { id, name }) { byte[] bytes = Encoding.UTF8.GetBytes(value); Write16(stream, bytes.Length); stream.Write(bytes, 0, bytes.Length); }
            byte[] configBytes = Encoding.UTF8.GetBytes(config); Write32(stream, configBytes.Length); stream.Write(configBytes, 0, configBytes.Length);
            return stream.ToArray();
        }
        private static string Forge(byte[] payload, LineCodeTrust trust, RSA rsa)
        {
            MemoryStream envelope = new MemoryStream();
            byte[] magic = Encoding.ASCII.GetBytes("JNETCODE");
            byte[] keyId = Encoding.ASCII.GetBytes(trust.KeyId);
            byte[] nonce = new byte[12];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
            // The header stores the plaintext payload length, which equals the ciphertext length
            // under GCM, and a signature length of KeySize / 8 (256 bytes for 2048 bits); all
            // multi-byte fields are big-endian.
            envelope.Write(magic, 0, 8); envelope.WriteByte(1); envelope.WriteByte(1); Write16(envelope, keyId.Length); envelope.WriteByte(12); envelope.WriteByte(16); Write16(envelope, 0); Write32(envelope, payload.Length); Write16(envelope, rsa.KeySize / 8);
            envelope.Write(keyId, 0, keyId.Length); envelope.Write(nonce, 0, nonce.Length);
            // Everything written so far (header, key ID and nonce) becomes the GCM associated
            // data, so changing any of it breaks the tag.
            byte[] tag; byte[] cipher = LineCodeCrypto.Encrypt(trust.EncryptionKey, nonce, payload, envelope.ToArray(), out tag);
            envelope.Write(cipher, 0, cipher.Length); envelope.Write(tag, 0, tag.Length);
            // The signature covers header, key ID, nonce, ciphertext and tag, and is appended
            // last.
            byte[] signature = rsa.SignData(envelope.ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); envelope.Write(signature, 0, signature.Length);
            return "JNET1:" + LineCodes.Encode(envelope.ToArray());
        }
        /// <summary>
        /// Replaces the trailing signature in place with a new one over every byte before it; the
        /// envelope must already end with a signature of KeySize / 8 bytes.
        /// </summary>
        private static void Resign(byte[] envelope, RSA rsa)
        {
            int signatureLength = rsa.KeySize / 8;
            byte[] signature = rsa.SignData(envelope.Take(envelope.Length - signatureLength).ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            Array.Copy(signature, 0, envelope, envelope.Length - signatureLength, signatureLength);
        }
        /// <summary>
        /// Writes the low 16 bits big-endian; higher bits are dropped without error.
        /// </summary>
        private static void Write16(Stream stream, int value) { stream.WriteByte((byte)(value >> 8)); stream.WriteByte((byte)value); }
        /// <summary>
        /// Writes a 32-bit value big-endian, most significant byte first.
        /// </summary>
        private static void Write32(Stream stream, int value) { stream.WriteByte((byte)(value >> 24)); stream.WriteByte((byte)(value >> 16)); stream.WriteByte((byte)(value >> 8)); stream.WriteByte((byte)value); }
    }
}
