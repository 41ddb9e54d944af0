/*
 * Issues and reads "line codes": text strings that carry a named configuration and a Guid id,
 * encrypted with AES-256-GCM under a shared 32-byte key and signed with RSA PKCS#1 SHA-256.
 * LineCodeTrust holds the key id, the symmetric key and the RSA public key, taken from an embedded
 * XML resource or from parsed XML. Issue builds a binary body and a header, encrypts the body
 * through LineCodeCrypto with the header as associated data, and signs header, ciphertext and tag.
 * Read reverses these steps and checks the signature before it decrypts. ReadBatch applies Read to
 * each line of a batch, and every failure surfaces as an InvalidOperationException with a fixed
 * message.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace ZaldeVia
{
    /// <summary>
    /// Holds the key id, the AES key and the RSA public key shared by issuer and reader; instances
    /// come only from Create, so every instance has passed its checks.
    /// </summary>
    internal sealed class LineCodeTrust
    {
        private readonly byte[] key;
        private readonly byte[] modulus;
        private readonly byte[] exponent;
        internal readonly string KeyId;

        /// <summary>
        /// Each get returns a fresh clone, so Issue and Read can clear their copy in a finally
        /// block without wiping the stored key.
        /// </summary>
        internal byte[] EncryptionKey { get { return (byte[])key.Clone(); } }
        internal RSAParameters PublicKey
        {
            get { return new RSAParameters { Modulus = (byte[])modulus.Clone(), Exponent = (byte[])exponent.Clone() }; }
        }

        /// <summary>
        /// Clones every input array, because ParseXml clears its decoded key right after Create
        /// returns and that must not empty the stored copy.
        /// </summary>
        private LineCodeTrust(string id, byte[] encryptionKey, RSAParameters publicKey)
        {
            KeyId = id;
            key = (byte[])encryptionKey.Clone();
            modulus = (byte[])publicKey.Modulus.Clone();
            exponent = (byte[])publicKey.Exponent.Clone();
        }

        internal static LineCodeTrust Create(string keyId, byte[] encryptionKey, RSAParameters publicKey)
        {
            // The key id must be 1 to 64 ASCII letters, digits, '_' or '-', and the AES key
            // exactly 32 bytes. The modulus must be 256 to 512 bytes (2048 to 4096 bits) with no
            // leading zero byte, and the exponent exactly the bytes 1,0,1 (65537). Every
            // private-key field must be null.
            if (string.IsNullOrEmpty(keyId) || !System.Text.RegularExpressions.Regex.IsMatch(keyId, "\\A[A-Za-z0-9_-]{1,64}\\z") ||
                encryptionKey == null || encryptionKey.Length != 32 || publicKey.Modulus == null || publicKey.Modulus.Length < 256 ||
                publicKey.Modulus.Length > 512 || publicKey.Modulus[0] == 0 || publicKey.Exponent == null ||
                !publicKey.Exponent.SequenceEqual(new byte[] { 1, 0, 1 }) ||
                publicKey.D != null || publicKey.P != null || publicKey.Q != null || publicKey.DP != null ||
                publicKey.DQ != null || publicKey.InverseQ != null)
            {
                throw new InvalidOperationException("线路码信任材料无效。");
            }
            // Importing into a throwaway RSA object makes the platform reject parameters it cannot
            // use before the trust is built.
            using (RSA rsa = RSA.Create()) rsa.ImportParameters(publicKey);
            return new LineCodeTrust(keyId, encryptionKey, publicKey);
        }

        /// <summary>
        /// Reads the "LineCodeTrust.xml" manifest resource with strict UTF-8, which throws on
        /// invalid bytes. Any failure, a missing resource included, becomes one
        /// InvalidOperationException. The one-argument Read and ReadBatch overloads call this on
        /// every call.
        /// </summary>
        internal static LineCodeTrust LoadEmbedded()
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LineCodeTrust.xml"))
                {
                    if (stream == null) throw new InvalidOperationException();
                    using (MemoryStream memory = new MemoryStream())
                    {
                        byte[] buffer = new byte[4096];
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            // The check comes before the write, so the buffer never passes 16384
                            // bytes: with 16000 bytes held, a further 4096-byte read throws.
                            if (memory.Length + read > 16384) throw new InvalidOperationException();
                            memory.Write(buffer, 0, read);
                        }
                        return ParseXml(new UTF8Encoding(false, true).GetString(memory.ToArray()));
                    }
                }
            }
            catch { throw new InvalidOperationException("当前版本缺少有效的线路码信任材料。"); }
        }

        /// <summary>
        /// Writes the exact shape ParseXml accepts: one version attribute, then KeyId,
        /// EncryptionKey and RsaPublicKey (Modulus, Exponent) in that order, with binary values in
        /// base64. The AES key appears in the output.
        /// </summary>
        internal string ToXml()
        {
            StringBuilder builder = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(builder, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false }))
            {
                writer.WriteStartElement("LineCodeTrust");
                writer.WriteAttributeString("version", "1");
                writer.WriteElementString("KeyId", KeyId);
                writer.WriteElementString("EncryptionKey", Convert.ToBase64String(key));
                writer.WriteStartElement("RsaPublicKey");
                writer.WriteElementString("Modulus", Convert.ToBase64String(modulus));
                writer.WriteElementString("Exponent", Convert.ToBase64String(exponent));
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            return builder.ToString();
        }

        internal static LineCodeTrust ParseXml(string text)
        {
            try
            {
                if (text == null || text.Length > 16384) throw new FormatException();
                // Ignoring whitespace and comments keeps them out of ChildNodes, so indented or
                // commented XML still passes the exact child counts in ExactElements and Text.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16384, IgnoreWhitespace = true, IgnoreComments = true };
                XmlDocument document = new XmlDocument { XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(new StringReader(text), settings)) document.Load(reader);
                XmlElement root = document.DocumentElement;
                // The root must have exactly one attribute, version="1", and no namespace.
                if (root == null || root.Name != "LineCodeTrust" || root.NamespaceURI != "" || root.Attributes.Count != 1 || root.GetAttribute("version") != "1") throw new FormatException();
                ExactElements(root, "KeyId", "EncryptionKey", "RsaPublicKey");
                XmlElement rsa = root["RsaPublicKey"];
                if (rsa.Attributes.Count != 0) throw new FormatException();
                ExactElements(rsa, "Modulus", "Exponent");
                string id = Text(root["KeyId"]);
                byte[] encryptionKey = Convert.FromBase64String(Text(root["EncryptionKey"]));
                // Create clones the key, so clearing the decoded array in finally leaves the
                // trust's copy intact. Base64 errors and Create failures both end in the outer
                // catch.
                try
                {
                    return Create(id, encryptionKey, new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(Text(rsa["Modulus"])),
                        Exponent = Convert.FromBase64String(Text(rsa["Exponent"]))
                    });
                }
                finally { Array.Clear(encryptionKey, 0, encryptionKey.Length); }
            }
            catch { throw new InvalidOperationException("线路码信任材料无效。"); }
        }

        /// <summary>
        /// The children must match the expected names one for one and in order. Swapping KeyId and
        /// EncryptionKey fails, and so does any extra node that is not an element, such as a
        /// processing instruction.
        /// </summary>
        private static void ExactElements(XmlElement parent, params string[] expected)
        {
            if (parent.ChildNodes.Count != expected.Length) throw new FormatException();
            for (int index = 0; index < expected.Length; index++)
            {
                XmlElement element = parent.ChildNodes[index] as XmlElement;
                if (element == null || element.Name != expected[index] || element.NamespaceURI != "") throw new FormatException();
            }
        }

        private static string Text(XmlElement element)
        {
            // The element needs exactly one plain text child. An empty element has no children and
            // a CDATA section is a different node type, so both are rejected.
            if (element == null || element.Attributes.Count != 0 || element.ChildNodes.Count != 1 || element.FirstChild.NodeType != XmlNodeType.Text) throw new FormatException();
            return element.InnerText;
        }
    }

    /// <summary>
    /// The result of Read: Id in 32-character "N" Guid form, Name as returned by ValidateName, and
    /// Configuration after it has passed Core.ValidateConfig.
    /// </summary>
    internal sealed class LineCodeItem
    {
        internal readonly string Name;
        internal readonly string Configuration;
        internal readonly string Id;
        internal LineCodeItem(string name, string configuration, string id) { Name = name; Configuration = configuration; Id = id; }
    }

    internal static class LineCodes
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("JNETCODE");
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Cap on the UTF-8 byte length of a configuration, enforced both when issuing and when
        /// reading.
        /// </summary>
        internal const int MaximumConfigurationBytes = 65472;
        internal const int MaximumCodeCharacters = 131072;
        /// <summary>
        /// The batch cap bounds both the UTF-8 size of the batch input and the summed configuration
        /// bytes of its items.
        /// </summary>
        internal const int MaximumBatchBytes = 16 * 1024 * 1024;
        internal const int MaximumBatchItems = 1000;
        internal const string Prefix = "JNET1:";
        private const string InvalidCodeMessage = "线路码无效、已损坏或不受当前版本信任。";
        private static readonly object NonceGate = new object();
        /// <summary>
        /// Nonces this process has issued, as base64 strings kept per key id, so repeats are caught
        /// only within one process lifetime. NonceGate guards every access.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>> IssuedNonces = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>(StringComparer.Ordinal);

        internal static string Issue(string configuration, string name, string id, LineCodeTrust trust, RSA privateRsa)
        {
            byte[] plain = null;
            byte[] encryptionKey = null;
            try
            {
                if (trust == null || privateRsa == null) throw new FormatException();
                // Name and id are normalized before encoding, so the body holds the same forms
                // that Read will check again.
                name = ValidateName(name);
                id = NormalizeId(id);
                byte[] config = ConfigurationBytes(configuration);
                try
                {
                    // Body layout: version byte 1, id and name each as a 16-bit big-endian length
                    // plus UTF-8 bytes of at most 32, then a 32-bit big-endian configuration
                    // length and the configuration bytes. A normalized id is always exactly 32
                    // bytes.
                    using (MemoryStream body = new MemoryStream())
                    {
                        body.WriteByte(1);
                        WriteString(body, id, 32);
                        WriteString(body, name, 32);
                        Write32(body, config.Length);
                        body.Write(config, 0, config.Length);
                        plain = body.ToArray();
                    }
                }
                finally { Array.Clear(config, 0, config.Length); }

                // The signing key's public half must equal the trust's public key, so the
                // signature will verify in Read under the same trust.
                RSAParameters exported = privateRsa.ExportParameters(false); RSAParameters expected = trust.PublicKey;
                if (!exported.Modulus.SequenceEqual(expected.Modulus) || !exported.Exponent.SequenceEqual(expected.Exponent)) throw new System.Security.Cryptography.CryptographicException();
                byte[] nonce = FreshNonce(trust.KeyId), keyIdBytes = Encoding.ASCII.GetBytes(trust.KeyId);
                byte[] aad;
                // The header written here is the one Read parses. Its cipher length equals the
                // plain length because GCM keeps lengths, and its modulus length equals the
                // signature length. Since the header is the associated data, changing any header
                // byte makes decryption fail.
                using (MemoryStream aadStream = new MemoryStream())
                {
                    aadStream.Write(Magic, 0, Magic.Length);
                    aadStream.WriteByte(1);
                    aadStream.WriteByte(1);
                    Write16(aadStream, keyIdBytes.Length);
                    aadStream.WriteByte(12);
                    aadStream.WriteByte(16);
                    Write16(aadStream, 0);
                    Write32(aadStream, plain.Length);
                    Write16(aadStream, expected.Modulus.Length);
                    aadStream.Write(keyIdBytes, 0, keyIdBytes.Length);
                    aadStream.Write(nonce, 0, nonce.Length);
                    aad = aadStream.ToArray();
                }
                encryptionKey = trust.EncryptionKey;
                byte[] tag;
                byte[] cipher = LineCodeCrypto.Encrypt(encryptionKey, nonce, plain, aad, out tag);
                using (MemoryStream signedStream = new MemoryStream())
                {
                    // The signature covers header, ciphertext and tag and is appended last. With a
                    // 2-byte key id, 100-byte body and 256-byte modulus the total is
                    // 22+2+12+100+16+256 = 408 bytes, which encodes to 544 characters, or 550 with
                    // the prefix.
                    signedStream.Write(aad, 0, aad.Length); signedStream.Write(cipher, 0, cipher.Length); signedStream.Write(tag, 0, tag.Length);
                    byte[] signed = signedStream.ToArray();
                    byte[] signature = privateRsa.SignData(signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    // Read takes exactly modulus-length bytes for the signature, so any other
                    // length would yield an unreadable code.
                    if (signature.Length != expected.Modulus.Length) throw new System.Security.Cryptography.CryptographicException();
                    signedStream.Write(signature, 0, signature.Length);
                    string code = Prefix + Encode(signedStream.ToArray());
                    if (code.Length > MaximumCodeCharacters) throw new FormatException();
                    return code;
                }
            }
            catch { throw new InvalidOperationException("无法发行线路码，请检查配置及发行身份。"); }
            finally
            {
                if (plain != null) Array.Clear(plain, 0, plain.Length);
                if (encryptionKey != null) Array.Clear(encryptionKey, 0, encryptionKey.Length);
            }
        }

        /// <summary>
        /// Loads the embedded trust on every call.
        /// </summary>
        internal static LineCodeItem Read(string code) { return Read(code, LineCodeTrust.LoadEmbedded()); }
        internal static LineCodeItem Read(string code, LineCodeTrust trust)
        {
            byte[] plain = null;
            byte[] encryptionKey = null;
            try
            {
                if (code == null || trust == null || code.Length > MaximumCodeCharacters) throw new FormatException();
                // The length cap is checked on the untrimmed text, and the prefix match after
                // trimming is case-sensitive.
                code = code.Trim();
                if (!code.StartsWith(Prefix, StringComparison.Ordinal)) throw new FormatException();
                byte[] signed = Decode(code.Substring(Prefix.Length));
                int offset = 0;
                if (!Take(signed, ref offset, 8).SequenceEqual(Magic) || Read8(signed, ref offset) != 1 || Read8(signed, ref offset) != 1) throw new FormatException();
                int keyIdLength = Read16(signed, ref offset), nonceLength = Read8(signed, ref offset), tagLength = Read8(signed, ref offset);
                int reserved = Read16(signed, ref offset), cipherLength = Read32(signed, ref offset), modulusLength = Read16(signed, ref offset);
                // The fixed header is 8 magic + 1 version + 1 suite + 2 key id length + 1 nonce length
                // + 1 tag length + 2 reserved + 4 cipher length + 2 modulus length = 22 bytes. An
                // exact total length leaves no trailing bytes. The cap of
                // MaximumConfigurationBytes + 128 = 65600 matches the input limit in
                // LineCodeCrypto.Transform.
                if (keyIdLength < 1 || keyIdLength > 64 || nonceLength != 12 || tagLength != 16 || reserved != 0 || cipherLength < 1 ||
                    cipherLength > MaximumConfigurationBytes + 128 || modulusLength != trust.PublicKey.Modulus.Length ||
                    signed.Length != 22 + keyIdLength + nonceLength + cipherLength + tagLength + modulusLength) throw new FormatException();
                // The key id is decoded with strict UTF-8 and compared ordinally, so a code from
                // another trust is rejected before any cryptography runs.
                string keyId = StrictUtf8.GetString(Take(signed, ref offset, keyIdLength));
                if (!keyId.Equals(trust.KeyId, StringComparison.Ordinal)) throw new System.Security.Cryptography.CryptographicException();
                byte[] nonce = Take(signed, ref offset, nonceLength);
                // The associated data is every byte up to the end of the nonce, the same span
                // Issue encrypted with.
                byte[] aad = signed.Take(offset).ToArray();
                byte[] cipher = Take(signed, ref offset, cipherLength), tag = Take(signed, ref offset, tagLength);
                // The signed span runs through the tag, and the signature follows it.
                byte[] signedBody = signed.Take(offset).ToArray();
                byte[] signature = Take(signed, ref offset, modulusLength);
                // The signature is verified before decryption, so AES-GCM only ever runs on input
                // signed with the trusted key.
                using (RSA rsa = RSA.Create()) { rsa.ImportParameters(trust.PublicKey); if (!rsa.VerifyData(signedBody, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new System.Security.Cryptography.CryptographicException(); }
                encryptionKey = trust.EncryptionKey;
                plain = LineCodeCrypto.Decrypt(encryptionKey, nonce, cipher, aad, tag);
                // The body is parsed in the order Issue wrote it. The length check requires the
                // configuration to end exactly at the end of the body, leaving no trailing bytes.
                int plainOffset = 0; if (Read8(plain, ref plainOffset) != 1) throw new FormatException();
                string itemId = NormalizeId(ReadString(plain, ref plainOffset, 32));
                string name = ValidateName(ReadString(plain, ref plainOffset, 32));
                int length = Read32(plain, ref plainOffset);
                if (length < 1 || length > MaximumConfigurationBytes || plainOffset + length != plain.Length) throw new FormatException();
                string configuration = StrictUtf8.GetString(plain, plainOffset, length);
                // The configuration is validated again on read, so a validly signed code still
                // fails if Core.ValidateConfig rejects its content.
                Core.ValidateConfig(configuration);
                return new LineCodeItem(name, configuration, itemId);
            }
            catch { throw new InvalidOperationException(InvalidCodeMessage); }
            finally
            {
                if (plain != null) Array.Clear(plain, 0, plain.Length);
                if (encryptionKey != null) Array.Clear(encryptionKey, 0, encryptionKey.Length);
            }
        }

        internal static LineCodeItem[] ReadBatch(string text) { return ReadBatch(text, LineCodeTrust.LoadEmbedded()); }
        internal static LineCodeItem[] ReadBatch(byte[] utf8) { return ReadBatch(utf8, LineCodeTrust.LoadEmbedded()); }
        internal static LineCodeItem[] ReadBatch(byte[] utf8, LineCodeTrust trust)
        {
            // Strict decoding rejects invalid UTF-8 bytes before the text is split into lines.
            try { if (utf8 == null || utf8.Length > MaximumBatchBytes) throw new FormatException(); return ReadBatch(StrictUtf8.GetString(utf8), trust); }
            catch { throw new InvalidOperationException(InvalidCodeMessage); }
        }

        /// <summary>
        /// Reads one code per line. Blank lines are skipped, at most 1000 codes are allowed, and
        /// the summed configuration bytes are capped. Any bad line rejects the whole batch, so no
        /// partial result is returned.
        /// </summary>
        internal static LineCodeItem[] ReadBatch(string text, LineCodeTrust trust)
        {
            try
            {
                if (text == null || trust == null || text.Length > MaximumBatchBytes || StrictUtf8.GetByteCount(text) > MaximumBatchBytes) throw new FormatException();
                // A leading U+FEFF is not stripped by decoding and would make the first line fail
                // the prefix check, so it is removed here.
                if (text.Length > 0 && text[0] == 0xfeff) text = text.Substring(1);
                System.Collections.Generic.List<LineCodeItem> items = new System.Collections.Generic.List<LineCodeItem>();
                System.Collections.Generic.HashSet<string> ids = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                long bytes = 0;
                using (StringReader reader = new StringReader(text))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        if (items.Count >= MaximumBatchItems || line.Length > MaximumCodeCharacters) throw new FormatException();
                        LineCodeItem item = Read(line, trust);
                        // Ids are compared in normalized form, so the same code pasted twice fails
                        // the whole batch.
                        if (!ids.Add(item.Id)) throw new FormatException();
                        bytes += StrictUtf8.GetByteCount(item.Configuration);
                        if (bytes > MaximumBatchBytes) throw new FormatException();
                        items.Add(item);
                    }
                }
                // A batch with no codes, for example only blank lines, is rejected.
                if (items.Count == 0) throw new FormatException();
                return items.ToArray();
            }
            catch { throw new InvalidOperationException(InvalidCodeMessage); }
        }

        private static string ValidateName(string name)
        {
            if (name == null) throw new FormatException();
            // Trims and normalizes to Unicode form C before EmbeddedWireGuard.ValidateName, and
            // returns that method's result.
            return EmbeddedWireGuard.ValidateName(name.Trim().Normalize(NormalizationForm.FormC));
        }
        private static string NormalizeId(string id)
        {
            Guid value;
            // Accepts the "N" form (32 hex digits) or the "D" form (with hyphens) and rejects
            // Guid.Empty. Output is always lowercase "N", so "D" and uppercase input compare equal
            // to their "N" form in ReadBatch.
            if (id == null || (!Guid.TryParseExact(id, "N", out value) && !Guid.TryParseExact(id, "D", out value)) || value == Guid.Empty) throw new FormatException();
            return value.ToString("N");
        }
        private static byte[] ConfigurationBytes(string configuration)
        {
            // The character check is a cheap early exit: every char encodes to at least one UTF-8
            // byte, so more chars than the cap means more bytes too. Strict encoding throws on a
            // lone surrogate.
            if (configuration == null || configuration.Length > MaximumConfigurationBytes) throw new FormatException();
            int byteCount = StrictUtf8.GetByteCount(configuration);
            if (byteCount < 1 || byteCount > MaximumConfigurationBytes) throw new FormatException();
            Core.ValidateConfig(configuration);
            return StrictUtf8.GetBytes(configuration);
        }
        /// <summary>
        /// URL-safe base64 without padding, the inverse that Decode checks against.
        /// </summary>
        internal static string Encode(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        /// <summary>
        /// Draws a random 12-byte nonce not yet issued under the key id, with up to 4 tries. After
        /// 65536 nonces for one key id, issuing throws for the rest of the process.
        /// </summary>
        private static byte[] FreshNonce(string keyId)
        {
            lock (NonceGate)
            {
                System.Collections.Generic.HashSet<string> issued;
                if (!IssuedNonces.TryGetValue(keyId, out issued))
                {
                    issued = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                    IssuedNonces.Add(keyId, issued);
                }
                if (issued.Count >= 65536) throw new System.Security.Cryptography.CryptographicException();
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                    for (int attempt = 0; attempt < 4; attempt++)
                    {
                        byte[] nonce = new byte[12];
                        random.GetBytes(nonce);
                        if (issued.Add(Convert.ToBase64String(nonce))) return nonce;
                    }
                throw new System.Security.Cryptography.CryptographicException();
            }
        }
        internal static byte[] Decode(string encoded)
        {
            // A length with remainder 1 modulo 4 cannot be unpadded base64. Only the URL-safe
            // alphabet is allowed.
            if (string.IsNullOrEmpty(encoded) || encoded.Length > MaximumCodeCharacters - Prefix.Length || encoded.Length % 4 == 1 || encoded.Any(delegate(char c) { return !((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_'); })) throw new FormatException();
            byte[] bytes = Convert.FromBase64String(encoded.Replace('-', '+').Replace('_', '/') + new string('=', (4 - encoded.Length % 4) % 4));
            // Re-encoding and comparing accepts only the canonical text. "QR" decodes to the same
            // byte as "QQ" but re-encodes as "QQ", so it is rejected.
            if (!Encode(bytes).Equals(encoded, StringComparison.Ordinal)) throw new FormatException();
            return bytes;
        }
        private static void WriteString(Stream stream, string text, int maximum)
        {
            // Writes a 16-bit big-endian length followed by 1 to maximum UTF-8 bytes.
            byte[] bytes = StrictUtf8.GetBytes(text); if (bytes.Length < 1 || bytes.Length > maximum) throw new FormatException(); Write16(stream, bytes.Length); stream.Write(bytes, 0, bytes.Length);
        }
        private static string ReadString(byte[] bytes, ref int offset, int maximum)
        {
            // The counterpart of WriteString, with the same bounds. Strict decoding throws on
            // invalid bytes.
            int length = Read16(bytes, ref offset); if (length < 1 || length > maximum) throw new FormatException(); return StrictUtf8.GetString(Take(bytes, ref offset, length));
        }
        private static void Write16(Stream stream, int value) { stream.WriteByte((byte)(value >> 8)); stream.WriteByte((byte)value); }
        private static void Write32(Stream stream, int value) { stream.WriteByte((byte)(value >> 24)); stream.WriteByte((byte)(value >> 16)); stream.WriteByte((byte)(value >> 8)); stream.WriteByte((byte)value); }
        /// <summary>
        /// Turns every read past the end into a FormatException, which the callers' catch blocks
        /// convert.
        /// </summary>
        private static int Read8(byte[] bytes, ref int offset) { if (offset < 0 || offset >= bytes.Length) throw new FormatException(); return bytes[offset++]; }
        private static int Read16(byte[] bytes, ref int offset) { return (Read8(bytes, ref offset) << 8) | Read8(bytes, ref offset); }
        /// <summary>
        /// Rejects values above int.MaxValue, that is, any value whose first byte is 0x80 or more.
        /// </summary>
        private static int Read32(byte[] bytes, ref int offset) { uint value = (uint)((Read8(bytes, ref offset) << 24) | (Read8(bytes, ref offset) << 16) | (Read8(bytes, ref offset) << 8) | Read8(bytes, ref offset)); if (value > int.MaxValue) throw new FormatException(); return (int)value; }
        /// <summary>
        /// The check compares offset with bytes.Length - count rather than offset + count, so large
        /// counts cannot overflow.
        /// </summary>
        private static byte[] Take(byte[] bytes, ref int offset, int count) { if (count < 0 || offset < 0 || offset > bytes.Length - count) throw new FormatException(); byte[] result = new byte[count]; Array.Copy(bytes, offset, result, 0, count); offset += count; return result; }
    }

    /// <summary>
    /// AES-256-GCM through the Windows CNG bcrypt API, with a 12-byte nonce, a 16-byte tag and the
    /// associated data passed in AuthInfo.
    /// </summary>
    internal static class LineCodeCrypto
    {
        /// <summary>
        /// The marshaled field order and types are what the native call reads, so they must not be
        /// reordered. Size and Version are set in Transform.
        /// </summary>
        internal struct AuthInfo
        {
            internal int Size; internal int Version; internal IntPtr Nonce; internal int NonceLength;
            internal IntPtr AuthData; internal int AuthDataLength; internal IntPtr Tag; internal int TagLength;
            internal IntPtr MacContext; internal int MacContextLength; internal int AadLength; internal ulong DataLength; internal int Flags;
        }

        [System.Runtime.InteropServices.DllImport("bcrypt.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern int BCryptOpenAlgorithmProvider(out IntPtr algorithm, string id, string implementation, int flags);
        [System.Runtime.InteropServices.DllImport("bcrypt.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern int BCryptSetProperty(IntPtr handle, string property, byte[] value, int length, int flags);
        [System.Runtime.InteropServices.DllImport("bcrypt.dll")] private static extern int BCryptGenerateSymmetricKey(IntPtr algorithm, out IntPtr key, IntPtr keyObject, int objectLength, byte[] secret, int secretLength, int flags);
        [System.Runtime.InteropServices.DllImport("bcrypt.dll")] private static extern int BCryptEncrypt(IntPtr key, byte[] input, int length, ref AuthInfo auth, IntPtr iv, int ivLength, [System.Runtime.InteropServices.Out] byte[] output, int outputLength, out int written, int flags);
        [System.Runtime.InteropServices.DllImport("bcrypt.dll")] private static extern int BCryptDecrypt(IntPtr key, byte[] input, int length, ref AuthInfo auth, IntPtr iv, int ivLength, [System.Runtime.InteropServices.Out] byte[] output, int outputLength, out int written, int flags);
        [System.Runtime.InteropServices.DllImport("bcrypt.dll")] private static extern int BCryptDestroyKey(IntPtr key);
        [System.Runtime.InteropServices.DllImport("bcrypt.dll")] private static extern int BCryptCloseAlgorithmProvider(IntPtr algorithm, int flags);

        internal static byte[] Encrypt(byte[] key, byte[] nonce, byte[] plaintext, byte[] aad, out byte[] tag)
        {
            // The tag buffer is pinned in Transform and filled by the native encrypt call.
            tag = new byte[16];
            return Transform(true, key, nonce, plaintext, aad, tag);
        }
        internal static byte[] Decrypt(byte[] key, byte[] nonce, byte[] ciphertext, byte[] aad, byte[] tag)
        {
            // The native call checks the tag and returns a failure status on mismatch, which Check
            // turns into an exception.
            return Transform(false, key, nonce, ciphertext, aad, tag);
        }

        private static byte[] Transform(bool encrypt, byte[] key, byte[] nonce, byte[] input, byte[] aad, byte[] tag)
        {
            // The input cap of 65600 allows a maximum configuration plus 128 bytes of body header.
            // The associated data is capped at 1024 bytes.
            if (key == null || key.Length != 32 || nonce == null || nonce.Length != 12 || input == null || input.Length > 65600 ||
                aad == null || aad.Length > 1024 || tag == null || tag.Length != 16) throw new System.Security.Cryptography.CryptographicException("线路码加密参数无效。");
            IntPtr algorithm = IntPtr.Zero, keyHandle = IntPtr.Zero;
            System.Collections.Generic.List<System.Runtime.InteropServices.GCHandle> pins = new System.Collections.Generic.List<System.Runtime.InteropServices.GCHandle>();
            // The output is at least one byte so a real buffer is always passed, and empty input
            // still returns an empty array. The key copy is cleared in finally.
            byte[] output = new byte[Math.Max(1, input.Length)], keyCopy = (byte[])key.Clone();
            try
            {
                Check(BCryptOpenAlgorithmProvider(out algorithm, "AES", "Microsoft Primitive Provider", 0));
                // The property value is a null-terminated UTF-16 string, hence the explicit "\0".
                byte[] mode = Encoding.Unicode.GetBytes("ChainingModeGCM\0");
                Check(BCryptSetProperty(algorithm, "ChainingMode", mode, mode.Length, 0));
                Check(BCryptGenerateSymmetricKey(algorithm, out keyHandle, IntPtr.Zero, 0, keyCopy, keyCopy.Length, 0));
                // Nonce, associated data and tag are pinned so the collector cannot move them
                // while native code holds their addresses. The pins are freed in finally.
                AuthInfo info = new AuthInfo
                {
                    Size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(AuthInfo)), Version = 1, Nonce = Pin(nonce, pins), NonceLength = nonce.Length,
                    AuthData = Pin(aad, pins), AuthDataLength = aad.Length, Tag = Pin(tag, pins), TagLength = tag.Length
                };
                int written;
                // No IV argument is given because the nonce travels in AuthInfo. The output length
                // equals the input length, as GCM does not change lengths.
                int status = encrypt
                    ? BCryptEncrypt(keyHandle, input, input.Length, ref info, IntPtr.Zero, 0, output, input.Length, out written, 0)
                    : BCryptDecrypt(keyHandle, input, input.Length, ref info, IntPtr.Zero, 0, output, input.Length, out written, 0);
                Check(status);
                if (written != input.Length) throw new System.Security.Cryptography.CryptographicException("线路码加密失败。");
                return input.Length == 0 ? new byte[0] : output;
            }
            catch { Array.Clear(output, 0, output.Length); throw new System.Security.Cryptography.CryptographicException("线路码加密验证失败。"); }
            finally
            {
                if (keyHandle != IntPtr.Zero) BCryptDestroyKey(keyHandle);
                if (algorithm != IntPtr.Zero) BCryptCloseAlgorithmProvider(algorithm, 0);
                foreach (System.Runtime.InteropServices.GCHandle pin in pins) if (pin.IsAllocated) pin.Free();
                Array.Clear(keyCopy, 0, keyCopy.Length);
            }
        }
        /// <summary>
        /// An empty array yields a null pointer and is not pinned.
        /// </summary>
        private static IntPtr Pin(byte[] bytes, System.Collections.Generic.List<System.Runtime.InteropServices.GCHandle> pins)
        {
            if (bytes.Length == 0) return IntPtr.Zero;
            System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
            pins.Add(handle); return handle.AddrOfPinnedObject();
        }
        /// <summary>
        /// CNG returns NTSTATUS codes, and error codes are negative as a signed int.
        /// </summary>
        private static void Check(int status) { if (status < 0) throw new System.Security.Cryptography.CryptographicException("Windows 加密操作失败。"); }
    }

    public sealed class LineInfo
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Note { get; set; }
        public string Endpoint { get; set; }
    }
}
