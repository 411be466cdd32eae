/*
 * Verifies signed update documents for the launcher: an index, an optional QA enrollment, a
 * launcher file list and a game binding. Each arrives in a fixed JSON envelope that holds a base64
 * payload and an RSA signature. Read<T> is the shared gate: it checks size and envelope shape,
 * verifies the signature with whichever configured key fits, then checks product, kind, channel
 * and sequence and fills in the payload hash. Index and PreviousIndex vet an index and compare it
 * with the last one stored. Candidate then checks the downloaded launcher and game bytes against
 * the index and ties the two documents together by sequence and hashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GartaRio.Launcher
{
    [DataContract]
    sealed class LauncherList : BridgeDocument
    {
        [DataMember] public string EntrySha256;
        [DataMember] public List<ReleaseFile> Files;
        /// <summary>
        /// Throws unless exactly one file has the launcher executable path; Launcher ensures that
        /// each expected path appears exactly once.
        /// </summary>
        internal string ExeSha256 { get { return Files.Single(f => f.Path == "亂世代啟動器.exe").Sha256; } }
    }

    [DataContract]
    sealed class GameBinding : BridgeDocument
    {
        [DataMember] public string LauncherPayloadSha256;
        [DataMember] public string LauncherExeSha256;
    }

    sealed class BridgeSignatures
    {
        public const int SmallLimit = 65536;
        /// <summary>
        /// 24 MiB (25,165,824 bytes) is the wire limit for game documents; SmallLimit (64 KiB)
        /// applies to every other kind and to the launcher size recorded in the index.
        /// </summary>
        public const int GameLimit = 24 * 1024 * 1024;
        private readonly LauncherPolicy[] keys;

        /// <summary>
        /// Both keys must be RSA with a 3072- or 4096-bit modulus (384 or 512 bytes) whose top byte
        /// is at least 0x80, so the byte length is the true key size, and with exponent 65537
        /// ("AQAB"). The two key pins must differ.
        /// </summary>
        internal BridgeSignatures(LauncherPolicy primary, LauncherPolicy reserve)
        {
            keys = new[] { primary, reserve };
            foreach (LauncherPolicy policy in keys)
            {
                policy.Validate();
                byte[] modulus = Convert.FromBase64String(policy.ModulusBase64);
                Require((modulus.Length == 384 || modulus.Length == 512) && modulus[0] >= 0x80 && policy.ExponentBase64 == "AQAB");
            }
            Require(!Hash.Equal(primary.KeyPin, reserve.KeyPin));
        }

        private static void Require(bool condition)
        {
            if (!condition) throw new InvalidDataException("更新檔案或版本綁定不符。");
        }

        /// <summary>
        /// Accepts only lower-case SHA digests as Hash.IsSha judges them, so digests can be
        /// compared as plain strings.
        /// </summary>
        internal static bool Digest(string hash) { return Hash.IsSha(hash) && hash == hash.ToLowerInvariant(); }

        /// <summary>
        /// Decodes a slice and rejects it unless re-encoding gives back the exact text, so only
        /// canonical base64 is accepted and each payload has a single wire form.
        /// </summary>
        private static byte[] Base64(string source, int start, int length)
        {
            string value = source.Substring(start, length);
            byte[] bytes = Convert.FromBase64String(value);
            Require(Convert.ToBase64String(bytes) == value);
            return bytes;
        }

        /// <summary>
        /// The wire must be ASCII text of exactly {"PayloadBase64":"…","SignatureBase64":"…"}, with
        /// nothing before or after.
        /// </summary>
        private T Read<T>(byte[] wire, string kind, string channel, out LauncherPolicy signer) where T : BridgeDocument
        {
            const string payloadStart = "{\"PayloadBase64\":\"";
            const string separator = "\",\"SignatureBase64\":\"";
            Require(wire != null && wire.Length <= (kind == "game" ? GameLimit : SmallLimit));
            string source = Encoding.ASCII.GetString(wire);
            int separatorAt = source.IndexOf(separator, StringComparison.Ordinal);
            Require(source.StartsWith(payloadStart, StringComparison.Ordinal)
                && source.EndsWith("\"}", StringComparison.Ordinal) && separatorAt > payloadStart.Length);
            int signatureStart = separatorAt + separator.Length;
            // The last two characters are the closing quote and brace. A 384-byte signature is 512
            // base64 characters and a 512-byte one is 684 (171 groups of four), matching the two
            // allowed key sizes.
            int signatureLength = source.Length - signatureStart - 2;
            Require(signatureLength == 512 || signatureLength == 684);
            byte[] signature = Base64(source, signatureStart, signatureLength);
            byte[] payload = Base64(source, payloadStart.Length, separatorAt - payloadStart.Length);
            Require(payload.Length <= 16 * 1024 * 1024);

            // Keys are tried in order, primary then reserve, skipping any key whose modulus length
            // differs from the signature's. The first key that verifies the SHA-256 signature is
            // returned as signer; if none does, the read fails.
            foreach (LauncherPolicy candidate in keys)
            {
                byte[] modulus = Convert.FromBase64String(candidate.ModulusBase64);
                if (modulus.Length != signature.Length) continue;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(
                    new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey }))
                {
                    // Exponent bytes 01 00 01 are 65537, the value the constructor required as
                    // AQAB.
                    rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = new byte[] { 0x01, 0x00, 0x01 } });
                    if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) continue;
                }
                // Shape and header checks run only on payloads whose signature verified, so
                // unsigned bytes never reach the JSON reader.
                BridgeShape.Validate(payload, kind);
                T document = Json.Read<T>(payload);
                Require(document.Schema == 1 && document.Product == "GartaRio.Commercial.PC" && document.Kind == kind
                    && document.Channel == channel && document.Sequence > 0);
                // PayloadSha256 is computed here rather than taken from the document; Game
                // compares it with the binding's LauncherPayloadSha256.
                document.PayloadSha256 = Hash.Bytes(payload);
                signer = candidate;
                return document;
            }
            throw new InvalidDataException("更新簽章驗證失敗。");
        }

        /// <summary>
        /// Serves both a fresh index and the stored previous one; the channel is qa or pc, and both
        /// recorded sizes must fit the limits used when those documents are read.
        /// </summary>
        internal UpdateIndex PreviousIndex(byte[] wire, bool qa)
        {
            UpdateIndex index = Read<UpdateIndex>(wire, "index", qa ? "qa" : "pc", out _);
            Require(index.IndexSequence > 0 && Digest(index.GameSha256) && Digest(index.LauncherSha256)
                && index.GameSize > 0 && index.GameSize <= GameLimit && index.LauncherSize > 0
                && index.LauncherSize <= SmallLimit);
            return index;
        }

        internal UpdateIndex Index(byte[] wire, byte[] previous, byte[] enrollment, string rootId, DateTime now)
        {
            // A QA enrollment switches the whole read to the qa channel; it must be signed for the
            // same sequence and bound to this root id.
            bool qa = enrollment != null;
            UpdateIndex index = PreviousIndex(wire, qa);
            index.CheckTime(now);
            if (qa)
            {
                QaEnrollment proof = Read<QaEnrollment>(enrollment, "qa-enrollment", "qa", out _);
                proof.CheckTime(now);
                Require(proof.Sequence == index.Sequence && !string.IsNullOrEmpty(rootId) && proof.RootId == rootId);
            }
            // The stored previous index is re-verified on the same channel before ComparePrevious
            // checks the new index against it.
            if (previous != null) index.ComparePrevious(PreviousIndex(previous, qa));
            return index;
        }

        /// <summary>
        /// The exact set of files a launcher list must name.
        /// </summary>
        private static readonly string[] launcherFiles =
        {
            "亂世代啟動器.exe", "亂世代啟動器.exe.config", "assets/brand.png", "assets/hero.png", "assets/player.ico"
        };

        internal LauncherList Launcher(byte[] wire, string entryHash)
        {
            LauncherList list = Read<LauncherList>(wire, "launcher", "pc", out _);
            // Each path is removed from the set as it is seen, so a repeated or unknown path fails
            // Require even when the count is five; each file's size must also be between 1 byte
            // and 128 MiB.
            Require(Digest(entryHash) && list.EntrySha256 == entryHash && list.Files.Count == launcherFiles.Length);
            HashSet<string> expected = new HashSet<string>(launcherFiles, StringComparer.Ordinal);
            foreach (ReleaseFile file in list.Files)
            {
                Require(expected.Remove(file.Path) && Digest(file.Sha256) && file.Size > 0 && file.Size <= 134217728L);
            }
            return list;
        }

        internal VerifiedRelease Game(byte[] wire, LauncherList launcher, DateTime expiryCheck)
        {
            LauncherPolicy signer;
            GameBinding binding = Read<GameBinding>(wire, "game", "pc", out signer);
            // The game binding must carry the same sequence, the launcher list's payload hash and
            // its executable hash, which ties the two signed documents together.
            Require(binding.Sequence == launcher.Sequence && binding.LauncherPayloadSha256 == launcher.PayloadSha256
                && binding.LauncherExeSha256 == launcher.ExeSha256);
            // The same wire is verified again by ManifestVerifier with the key that signed the
            // binding.
            VerifiedRelease release = ManifestVerifier.Verify(wire, signer, expiryCheck);
            ReleaseManifest manifest = release.Manifest;
            // The version must be three dot-separated numbers such as 1.2.3, Game.exe must be
            // listed with a size above 0, and exactly two files must be marked as mutable player
            // state.
            Require(manifest.BundleOnly && manifest.Package == null && Regex.IsMatch(manifest.Version, @"\A[0-9]+\.[0-9]+\.[0-9]+\z")
                && manifest.Files.Any(f => f.Path == "Game.exe" && f.Size > 0) && manifest.Files.Count(f => f.MutablePlayerState) == 2);
            // Across game and launcher files, a digest must always map to one size; the same hash
            // listed with sizes 10 and 12 fails.
            Dictionary<string, long> sizes = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (ReleaseFile file in manifest.Files.Concat(launcher.Files))
            {
                long existingSize;
                Require(Digest(file.Sha256) && (!sizes.TryGetValue(file.Sha256, out existingSize) || existingSize == file.Size));
                sizes[file.Sha256] = file.Size;
            }
            return release;
        }

        internal VerifiedRelease Candidate(UpdateIndex index, byte[] gameWire, byte[] launcherWire, string entryHash, DateTime now, out LauncherList launcher)
        {
            // Raw byte checks against the index run before either document is parsed, and a paused
            // index refuses every candidate.
            index.CheckTime(now);
            Require(!index.Paused && gameWire.Length == index.GameSize && launcherWire.Length == index.LauncherSize
                && Hash.Bytes(gameWire) == index.GameSha256 && Hash.Bytes(launcherWire) == index.LauncherSha256);
            launcher = Launcher(launcherWire, entryHash);
            Require(launcher.Sequence == index.Sequence);
            return Game(gameWire, launcher, now);
        }
    }
}
