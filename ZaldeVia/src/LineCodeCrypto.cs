/*
 * Runs AES-256-GCM encryption and decryption through the Windows CNG bcrypt API. Encrypt and
 * Decrypt both call Operation, which checks the sizes and opens an AES provider switched to GCM.
 * It then creates a key handle, copies the nonce, associated data and tag into unmanaged buffers
 * that AuthInfo points to, and calls BCryptEncrypt or BCryptDecrypt twice: once to get the output
 * size, then for the real work. The finally block releases every buffer and handle it acquired,
 * zeroing buffers before freeing them, and any nonzero CNG status becomes a
 * CryptographicException.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ZaldeVia
{
    internal static class LineCodeCrypto
    {
        [DllImport("bcrypt.dll", CharSet=CharSet.Unicode)] private static extern int BCryptOpenAlgorithmProvider(out IntPtr algorithm, string identifier, string implementation, int flags);
        [DllImport("bcrypt.dll")] private static extern int BCryptCloseAlgorithmProvider(IntPtr algorithm, int flags);
        [DllImport("bcrypt.dll", CharSet=CharSet.Unicode)] private static extern int BCryptSetProperty(IntPtr @object, string property, string input, int size, int flags);
        [DllImport("bcrypt.dll")] private static extern int BCryptGenerateSymmetricKey(IntPtr algorithm, out IntPtr key, IntPtr keyObject, int keyObjectSize, byte[] secret, int secretSize, int flags);
        [DllImport("bcrypt.dll")] private static extern int BCryptDestroyKey(IntPtr key);
        [DllImport("bcrypt.dll")] private static extern int BCryptEncrypt(IntPtr key, byte[] input, int inputSize, ref AuthInfo auth, byte[] iv, int ivSize, byte[] output, int outputSize, out int result, int flags);
        [DllImport("bcrypt.dll")] private static extern int BCryptDecrypt(IntPtr key, byte[] input, int inputSize, ref AuthInfo auth, byte[] iv, int ivSize, byte[] output, int outputSize, out int result, int flags);

        /// <summary>
        /// Sequential layout lets this struct be passed by reference as CNG's authenticated-cipher
        /// mode info, so field order and types must match the native definition; the test suite
        /// checks its size as 88 bytes in a 64-bit process and 64 in a 32-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] internal struct AuthInfo
        {
            internal int Size; internal int Version; internal IntPtr Nonce; internal int NonceSize; internal IntPtr AuthData; internal int AuthDataSize;
            internal IntPtr Tag; internal int TagSize; internal IntPtr MacContext; internal int MacContextSize; internal int AuthenticatedAuthDataSize; internal long MessageLength;
            internal int Flags;
        }

        /// <summary>
        /// Returns the ciphertext and the 16-byte tag separately; decryption needs both, plus the
        /// same key, nonce and associated data.
        /// </summary>
        internal static byte[] Encrypt(byte[] key, byte[] nonce, byte[] plain, byte[] auth, out byte[] tag)
        { return Operation(key, nonce, plain, auth, null, true, out tag); }
        /// <summary>
        /// The tag is checked against key, nonce, ciphertext and associated data; on mismatch this
        /// throws CryptographicException instead of returning plaintext.
        /// </summary>
        internal static byte[] Decrypt(byte[] key, byte[] nonce, byte[] cipher, byte[] auth, byte[] tag)
        { byte[] ignored; return Operation(key, nonce, cipher, auth, tag, false, out ignored); }

        private static byte[] Operation(byte[] key, byte[] nonce, byte[] input, byte[] auth, byte[] inTag, bool encrypt, out byte[] outTag)
        {
            // Preconditions: a 32-byte key (AES-256), a 12-byte nonce, non-null input and
            // associated data (either may be empty), and a 16-byte tag when decrypting; any other
            // shape throws ArgumentException before any native call.
            if (key == null || key.Length != 32 || nonce == null || nonce.Length != 12 || input == null || auth == null || (!encrypt && (inTag == null || inTag.Length != 16))) throw new ArgumentException();
            // Each handle and buffer starts at zero so the finally block can tell which ones were
            // actually acquired.
            IntPtr algorithm = IntPtr.Zero, mode = IntPtr.Zero, keyHandle = IntPtr.Zero, nonceBuffer = IntPtr.Zero, authBuffer = IntPtr.Zero, tagBuffer = IntPtr.Zero;
            try
            {
                Check(BCryptOpenAlgorithmProvider(out algorithm, "AES", null, 0));
                // The size 32 is the UTF-16 byte count of the property value including its
                // terminator: 15 characters plus 1, times 2 bytes.
                Check(BCryptSetProperty(algorithm, "ChainingMode", "ChainingModeGCM", 32, 0));
                Check(BCryptGenerateSymmetricKey(algorithm, out keyHandle, IntPtr.Zero, 0, key, 32, 0));
                nonceBuffer = Marshal.AllocHGlobal(nonce.Length); if (nonce.Length > 0) Marshal.Copy(nonce, 0, nonceBuffer, nonce.Length);
                // Math.Max keeps the allocation at least one byte even for empty associated data,
                // while AuthDataSize still reports the true length, which may be 0.
                authBuffer = Marshal.AllocHGlobal(Math.Max(1, auth.Length)); if (auth.Length > 0) Marshal.Copy(auth, 0, authBuffer, auth.Length);
                // When encrypting, the buffer starts as 16 zero bytes and CNG writes the computed
                // tag into it; when decrypting, it holds the expected tag that CNG verifies.
                tagBuffer = Marshal.AllocHGlobal(16); byte[] tag = inTag ?? new byte[16]; Marshal.Copy(tag, 0, tagBuffer, 16);
                AuthInfo info = new AuthInfo { Size = Marshal.SizeOf(typeof(AuthInfo)), Version = 1, Nonce = nonceBuffer, NonceSize = 12, AuthData = authBuffer, AuthDataSize = auth.Length, Tag = tagBuffer, TagSize = 16 };
                byte[] iv = new byte[32];
                int required, status;
                if (encrypt)
                {
                    // The first call passes a null output to learn the required output size; the
                    // second fills a buffer of exactly that size.
                    Check(BCryptEncrypt(keyHandle, input, input.Length, ref info, iv, 32, null, 0, out required, 0));
                    byte[] output = new byte[required];
                    Check(BCryptEncrypt(keyHandle, input, input.Length, ref info, iv, 32, output, required, out required, 0));
                    outTag = new byte[16]; Marshal.Copy(tagBuffer, outTag, 0, 16);
                    return output;
                }
                else
                {
                    Check(BCryptDecrypt(keyHandle, input, input.Length, ref info, iv, 32, null, 0, out required, 0));
                    byte[] output = new byte[required];
                    // The status is checked by hand here, not through Check, so the output buffer
                    // can be wiped before throwing when the tag does not verify.
                    status = BCryptDecrypt(keyHandle, input, input.Length, ref info, iv, 32, output, required, out required, 0);
                    if (status != 0) { Array.Clear(output, 0, output.Length); throw new CryptographicException(); }
                    // Decryption produces no tag, so an empty array satisfies the out parameter.
                    outTag = new byte[0];
                    return output;
                }
            }
            finally
            {
                if (nonceBuffer != IntPtr.Zero) FreeSecure(nonceBuffer, 12);
                // The same Math.Max length as the allocation is used so the zeroing covers the
                // whole buffer and never writes past it.
                if (authBuffer != IntPtr.Zero) FreeSecure(authBuffer, Math.Max(1,auth.Length));
                if (tagBuffer != IntPtr.Zero) FreeSecure(tagBuffer, 16);
                // The key handle is destroyed before the provider that created it is closed.
                if (keyHandle != IntPtr.Zero) BCryptDestroyKey(keyHandle);
                if (algorithm != IntPtr.Zero) BCryptCloseAlgorithmProvider(algorithm, 0);
            }
        }
        /// <summary>
        /// Overwrites the unmanaged buffer with zeros before freeing it, so nonce, associated-data
        /// and tag bytes do not stay in released memory; length must not exceed the allocated size.
        /// </summary>
        private static void FreeSecure(IntPtr pointer, int length)
        { byte[] zero = new byte[length]; Marshal.Copy(zero, 0, pointer, length); Marshal.FreeHGlobal(pointer); }
        /// <summary>
        /// Every nonzero status maps to the same CryptographicException, with no status code or
        /// detail attached.
        /// </summary>
        private static void Check(int status) { if (status != 0) throw new CryptographicException(); }
    }
}
