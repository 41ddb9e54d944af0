/*
 * Exercises line-code import and file publication, reporting each assertion through the check
 * callback that Run receives. Helpers build WireGuard configurations whose client and peer keys
 * differ only in two bytes, so the same value always yields the same key. Most cases call
 * LineCodeImport.Prepare against a fresh batch or the entries stored by the first plan, then
 * assert on entries, duplicate counts or refusal. Publish is driven first with in-memory move,
 * delete and exists delegates, then with real File methods over DPAPI-protected staged files in a
 * temporary directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZaldeVia
{
    /// <summary>Import, de-duplication and atomic-publication assertions.</summary>
    static class LineCodeImportTests
    {
        private static string Key(int value)
        {
            // Every byte is the same fixed value except bytes 5 and 6, which hold the low 16 bits
            // of value little-endian; for example, 258 sets byte 5 to 2 and byte 6 to 1, so values
            // up to 65535 give distinct keys.
            var bytes = Enumerable.Repeat((byte)19, 32).ToArray();
            bytes[5] = (byte)value;
            bytes[6] = (byte)(value >> 8);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>Creates a syntactically valid WireGuard peer with a client-unique identity.</summary>
        private static string Configuration(int value, string address = "10.5.0.2", int peer = 170)
        {
            // The interface key comes from value and the peer key from peer, so two configurations
            // share a server only when their peer arguments match, as the 170 and 171 cases rely
            // on.
            return "[Interface]\nPrivateKey = " + Key(value) + "\nAddress = " + address + "/32\n" +
                   "[Peer]\nPublicKey = " + Key(peer) + "\nAllowedIPs = 0.0.0.0/0\nEndpoint = 198.51.100.5:51820\n";
        }

        /// <summary>Creates a line-code item with a random provenance identity.</summary>
        private static LineCodeItem Item(string name, int value, string address = "10.5.0.2", int peer = 170)
        {
            // The "N" format gives 32 hex digits without hyphens, and a fresh Guid per call keeps
            // provenance distinct even when the configuration repeats.
            return new LineCodeItem(name, Configuration(value, address, peer), Guid.NewGuid().ToString("N"));
        }

        /// <summary>Verifies the importer's exception boundary instead of side effects.</summary>
        private static bool Refuses(Action action)
        {
            // Only InvalidOperationException counts as refusal; any other exception escapes and
            // stops Run instead of failing a single check.
            try { action(); return false; }
            catch (InvalidOperationException) { return true; }
        }

        internal static void Run(Action<bool, string> check)
        {
            var first = Item("KR-01", 1);
            var plan = LineCodeImport.Prepare(new[] { first }, new SavedConfiguration[0]);
            // Prepare is expected to embed the item's Id in the stored content, which ReadId must
            // recover unchanged.
            check(plan.Entries.Count == 1 && plan.Duplicates == 0 && LineCodeImport.ReadId(plan.Entries[0].Content) == first.Id,
                "line-code import keeps provenance inside the encrypted configuration");
            check(CoreConfigValid(plan.Entries[0].Content), "stored line-code provenance remains a valid official WireGuard comment");

            // The stored entries from the first plan now serve as the existing set for the
            // de-duplication cases below.
            var duplicateBatch = LineCodeImport.Prepare(new[] { first }, plan.Entries);
            check(duplicateBatch.Entries.Count == 0 && duplicateBatch.Duplicates == 1,
                "reimport skips a previously stored code without replacing its configuration");

            var renamed = Item("OtherName", 1);
            check(LineCodeImport.Prepare(new[] { renamed }, plan.Entries).Duplicates == 1,
                "same client private identity under a different name is skipped");
            // A space is placed inside the base64 private key, at string index 8, without changing
            // the decoded bytes.
            var whitespace = Configuration(1).Replace(Key(1), Key(1).Insert(8, " "));
            check(LineCodeImport.Prepare(new[] { new LineCodeItem("Whitespace", whitespace, Guid.NewGuid().ToString("N")) }, plan.Entries).Duplicates == 1,
                "base64 whitespace cannot bypass private identity de-duplication");
            // Flipping X25519 ignored bits changes only representation, not the one usable client identity.
            var keyBytes = Convert.FromBase64String(Key(1));
            // XOR with 7 flips the low three bits of the first byte.
            keyBytes[0] ^= 7;
            // XOR with 128 flips the top bit of the last byte; together with the line above, these
            // are the bits X25519 clamping overwrites.
            keyBytes[31] ^= 128;
            var equivalentConfig = Configuration(1).Replace(Key(1), Convert.ToBase64String(keyBytes));
            check(LineCodeImport.Prepare(new[] { new LineCodeItem("Equivalent", equivalentConfig, Guid.NewGuid().ToString("N")) }, plan.Entries).Duplicates == 1,
                "X25519 ignored bits cannot produce a duplicate client identity");

            check(Refuses(delegate {
                // Key 2 with the default address and peer 170 collides with the stored KR-01 on
                // address alone.
                LineCodeImport.Prepare(new[] { Item("Conflict", 2) }, plan.Entries);
            }), "different client keys cannot silently reuse the same address on the same WG server");
            check(LineCodeImport.Prepare(new[] { Item("Independent", 2, "10.5.0.2", 171) }, plan.Entries).Entries.Count == 1,
                "independent WG servers can legitimately reuse the same private client address");

            // A distinct key and address avoid both the duplicate and address checks, leaving only
            // the name clash with KR-01.
            var collisionPlan = LineCodeImport.Prepare(new[] { Item("KR-01", 3, "10.5.0.3") }, plan.Entries);
            check(collisionPlan.Entries.Single().Name == "KR-01-2", "name collision allocates a new name without overwriting an existing profile");
            check(Refuses(delegate { LineCodeImport.Prepare(new[] { new LineCodeItem("Broken", Configuration(4), Guid.Empty.ToString("N")) }, plan.Entries); }),
                "empty provenance identity is rejected before persistence");
            check(Refuses(delegate { LineCodeImport.Prepare(new[] { Item("Good", 5, "10.5.0.5"), new LineCodeItem("Broken", "bad", Guid.NewGuid().ToString("N")) }, plan.Entries); }),
                "one invalid entry rejects preparation for the entire import");
            check(Refuses(delegate { LineCodeImport.Prepare(new LineCodeItem[0], plan.Entries); }), "empty batch creates no import plan");

            // For n from 1 to 100, each item gets name KR-n, key Key(n) and address 10.6.0.n, so
            // no two collide on identity, address or name.
            var hundred = Enumerable.Range(1, 100).Select(n => Item("KR-" + n, n, "10.6.0." + n)).ToArray();
            check(LineCodeImport.Prepare(hundred, new SavedConfiguration[0]).Entries.Count == 100,
                "one hundred distinct client identities prepare in one batch");

            // A live conflict exercises rollback of committed ciphertext without ever persisting plaintext.
            var files = new HashSet<string>(new[] { "stage-a", "stage-b", "existing-b" }, StringComparer.Ordinal);
            // The second move targets a name already present, so the move delegate throws after
            // the first move has succeeded.
            var moves = new[] { Tuple.Create("stage-a", "new-a"), Tuple.Create("stage-b", "existing-b") };
            var rolledBack = false;
            try
            {
                // The delegates model move, delete and exists over the set; the move throws
                // IOException on an existing target and otherwise renames the entry.
                LineCodeImport.Publish(moves,
                    delegate(string from, string to) { if (files.Contains(to)) throw new IOException("injected collision"); files.Remove(from); files.Add(to); },
                    delegate(string path) { files.Remove(path); },
                    files.Contains);
            }
            catch (IOException) { rolledBack = true; }
            // Rollback should delete new-a, leave the clashing existing-b alone and keep stage-b,
            // whose move never ran.
            check(rolledBack && !files.Contains("new-a") && files.Contains("existing-b") && files.Contains("stage-b"),
                "publish failure rolls back only this batch's committed files and preserves a raced existing target");

            files = new HashSet<string>(new[] { "stage-a", "stage-b" }, StringComparer.Ordinal);
            moves = new[] { Tuple.Create("stage-a", "new-a"), Tuple.Create("stage-b", "new-b") };
            LineCodeImport.Publish(moves,
                delegate(string from, string to) { if (files.Contains(to)) throw new IOException(); files.Remove(from); files.Add(to); },
                delegate(string path) { files.Remove(path); },
                files.Contains);
            check(files.SetEquals(new[] { "new-a", "new-b" }), "successful publication commits all staged ciphertext files");

            // A random suffix keeps the directory unique, and the finally below deletes it
            // recursively whatever happens.
            var root = Path.Combine(Path.GetTempPath(), "ZaldeVia-batch-files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                var plan100 = LineCodeImport.Prepare(hundred, new SavedConfiguration[0]);
                var publicationPairs = new List<Tuple<string, string>>();
                foreach (var entry in plan100.Entries)
                {
                    var staged = Path.Combine(root, entry.Name + ".stage");
                    var final = Path.Combine(root, entry.Name + ".dpapi");
                    var plaintext = Encoding.UTF8.GetBytes(entry.Content);
                    byte[] protectedBytes = null;
                    try
                    {
                        // The entry name is passed to Protect and must be given again to Unprotect
                        // for the same ciphertext.
                        protectedBytes = EmbeddedWireGuard.Protect(plaintext, entry.Name);
                        File.WriteAllBytes(staged, protectedBytes);
                    }
                    finally { Array.Clear(plaintext, 0, plaintext.Length); if (protectedBytes != null) Array.Clear(protectedBytes, 0, protectedBytes.Length); }
                    publicationPairs.Add(Tuple.Create(staged, final));
                }
                // Real file operations replace the delegates, so a failure here leaves the .stage
                // files for the directory cleanup.
                LineCodeImport.Publish(publicationPairs, File.Move, File.Delete, File.Exists);
                var decryptedAll = true;
                foreach (var entry in plan100.Entries)
                {
                    var protectedBytes = File.ReadAllBytes(Path.Combine(root, entry.Name + ".dpapi"));
                    // Decryption must reproduce the content exactly, and the ciphertext read as
                    // UTF-8 must not contain the PrivateKey field name.
                    byte[] plain = null; try { plain = EmbeddedWireGuard.Unprotect(protectedBytes, entry.Name);
                        decryptedAll &= Encoding.UTF8.GetString(plain) == entry.Content && !Encoding.UTF8.GetString(protectedBytes).Contains("PrivateKey"); }
                    finally { Array.Clear(protectedBytes, 0, protectedBytes.Length); if (plain != null) Array.Clear(plain, 0, plain.Length); }
                }
                // All 100 .dpapi files must exist and no .stage file may remain after publication.
                check(decryptedAll && Directory.GetFiles(root, "*.dpapi").Length == 100 && Directory.GetFiles(root, "*.stage").Length == 0,
                    "one hundred staged files publish and decrypt correctly without writing plaintext configuration files");
            }
            finally { Directory.Delete(root, true); }
        }

        /// <summary>Keeps WireGuard parsing with the production Core type rather than duplicating it in tests.</summary>
        private static bool CoreConfigValid(string text)
        { try { Core.ValidateConfig(text); return true; } catch { return false; } }
    }
}
