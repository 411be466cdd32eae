/*
 * Verifies signed update documents for the launcher and turns them into a checked release.
 * BridgeSignatures holds two RSA keys. Its Read unwraps a fixed JSON envelope, checks the
 * signature with each key whose size fits, validates the payload shape and common header, and
 * stamps the payload's SHA-256. Index checks the update index (and, for QA, an enrollment),
 * Launcher checks the launcher file list, and Game ties the game binding to that list before
 * passing the same wire to ManifestVerifier. Candidate runs these in order on fresh downloads, so
 * the launcher list is read before the game document that refers to its payload hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace GartaRio.Launcher
{
    /// <summary>
    /// Common header of every signed payload; Read requires Schema 1, the fixed product name, the
    /// expected kind and channel, and a positive Sequence.
    /// </summary>
    [DataContract]
    internal class BridgeDocument
    {
        [DataMember] public int Schema;
        [DataMember] public string Product;
        [DataMember] public string Kind;
        [DataMember] public string Channel;
        [DataMember] public long Sequence;
        /// <summary>
        /// Not a data member, so the JSON cannot set it; Read fills it with the hash of the
        /// verified payload bytes, and later checks compare it across documents.
        /// </summary>
        internal string PayloadSha256;
    }
    [DataContract]
    internal class TimedDocument : BridgeDocument
    {
        [DataMember] public string IssuedUtc;
        [DataMember] public string ExpiresUtc;
        /// <summary>
        /// Both stamps must match the exact UTC pattern, now must be a UTC DateTime with issued
        /// &lt;= now &lt; expires, and the window may span at most 14 days, so a document issued at
        /// T and expiring at T+15 days fails even while now lies inside it.
        /// </summary>
        public void CheckTime(DateTime now)
        {
            DateTime issued, expires;
            if (!DateTime.TryParseExact(IssuedUtc, "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out issued) ||
                !DateTime.TryParseExact(ExpiresUtc, "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out expires) || now.Kind != DateTimeKind.Utc || now < issued || now >= expires || expires - issued > TimeSpan.FromDays(14))
                throw new InvalidDataException("更新資訊不在有效期間，請確認電腦時間。");
        }
    }
    [DataContract]
    internal sealed class UpdateIndex : TimedDocument
    {
        [DataMember] public long IndexSequence;
        [DataMember] public bool Paused;
        [DataMember] public string GameSha256;
        [DataMember] public int GameSize;
        [DataMember] public string LauncherSha256;
        [DataMember] public int LauncherSize;
        /// <summary>
        /// Rejects rollback against the last accepted index. The channel must match and
        /// IndexSequence may not drop; an equal IndexSequence must carry the same payload hash.
        /// Sequence may not drop either, and an equal Sequence must keep the same game and launcher
        /// hashes and sizes, e.g. previous 5/3 accepts 6/3 only if those four fields are unchanged.
        /// A null previous means there is nothing to compare.
        /// </summary>
        public void ComparePrevious(UpdateIndex previous)
        {
            if (previous == null) return;
            if (Channel != previous.Channel || IndexSequence < previous.IndexSequence ||
                (IndexSequence == previous.IndexSequence && PayloadSha256 != previous.PayloadSha256) ||
                Sequence < previous.Sequence ||
                (Sequence == previous.Sequence && (GameSha256 != previous.GameSha256 ||
                 LauncherSha256 != previous.LauncherSha256 || GameSize != previous.GameSize ||
                 LauncherSize != previous.LauncherSize)))
                throw new InvalidDataException("更新索引較舊或同版內容不同。");
        }
    }
    [DataContract]
    internal sealed class QaEnrollment : TimedDocument { [DataMember] public string RootId; }
    [DataContract]
    internal sealed class LauncherList : BridgeDocument
    {
        [DataMember] public string EntrySha256;
        [DataMember] public List<ReleaseFile> Files;
        /// <summary>
        /// Single throws unless exactly one file has the launcher path; Launcher() ensures that by
        /// requiring each expected name exactly once.
        /// </summary>
        internal string ExeSha256 { get { return Files.Single(f => f.Path == BridgeRoot.Launcher).Sha256; } }
    }

    /// <summary>
    /// Links a game document to one launcher list through that list's payload hash and executable
    /// hash; Game compares both plus the sequence.
    /// </summary>
    [DataContract]
    internal sealed class GameBinding : BridgeDocument
    {
        [DataMember] public string LauncherPayloadSha256;
        [DataMember] public string LauncherExeSha256;
    }
    internal sealed class BridgeSignatures
    {
        /// <summary>
        /// Wire size caps in bytes: 64 KiB for small documents and 24 MiB for the game document;
        /// PreviousIndex also uses them to bound the sizes an index announces.
        /// </summary>
        public const int SmallLimit = 65536, GameLimit = 25165824;
        readonly LauncherPolicy[] keys;
        /// <summary>
        /// Each key must pass its own Validate, have a 384- or 512-byte modulus whose top byte has
        /// the high bit set, and use exponent AQAB, the base64 of 65537. The two pins must differ;
        /// order only decides which key Read tries first.
        /// </summary>
        internal BridgeSignatures(LauncherPolicy primary, LauncherPolicy reserve)
        {
            keys = new[] { primary, reserve };
            foreach (LauncherPolicy key in keys)
            {
                key.Validate();
                byte[] modulus = Convert.FromBase64String(key.ModulusBase64);
                Require((modulus.Length == 384 || modulus.Length == 512) && modulus[0] >= 128 && key.ExponentBase64 == "AQAB");
            }
            Require(!Hash.Equal(primary.KeyPin, reserve.KeyPin));
        }
        static void Require(bool condition)
        {
            // One fixed outcome: never report which bundle/key/hash is wrong.
            if (!condition) throw new InvalidDataException("更新檔案或版本綁定不符。");
        }
        /// <summary>
        /// Accepts only what Hash.IsSha accepts and only in lowercase, so hashes can be compared by
        /// plain string equality.
        /// </summary>
        internal static bool Digest(string hash) { return Hash.IsSha(hash) && hash == hash.ToLowerInvariant(); }
        /// <summary>
        /// Re-encoding the decoded bytes must give back the same text, which rejects non-canonical
        /// padding or stray characters so each byte string has a single accepted form.
        /// </summary>
        static byte[] Base64(string source, int start, int length)
        { string field = source.Substring(start, length); byte[] result = Convert.FromBase64String(field); Require(Convert.ToBase64String(result) == field); return result; }
        T Read<T>(byte[] wire, string kind, string channel, out LauncherPolicy signer) where T : BridgeDocument
        {
            // The size is capped before any parsing; only the game kind gets the larger limit.
            Require(wire != null && wire.Length <= (kind == "game" ? GameLimit : SmallLimit));
            string text = Encoding.ASCII.GetString(wire);
            // The envelope is matched as exact text rather than parsed: it must start with the
            // payload field, end with quote and brace, and contain the separator after a non-empty
            // payload.
            int split = text.IndexOf("\",\"SignatureBase64\":\"", StringComparison.Ordinal);
            Require(text.StartsWith("{\"PayloadBase64\":\"", StringComparison.Ordinal) &&
                text.EndsWith("\"}", StringComparison.Ordinal) && split > "{\"PayloadBase64\":\"".Length);
            int signatureStart = split + "\",\"SignatureBase64\":\"".Length;
            int signatureLength = text.Length - signatureStart - 2;
            // Base64 of a 384-byte signature is 512 characters and of a 512-byte one 684 (171
            // groups of 4), matching the two allowed modulus sizes.
            Require(signatureLength == 512 || signatureLength == 684);
            byte[] signature = Base64(text, signatureStart, signatureLength);
            byte[] payload = Base64(text, "{\"PayloadBase64\":\"".Length, split - "{\"PayloadBase64\":\"".Length);
            Require(payload.Length <= 16777216);
            foreach (LauncherPolicy key in keys)
            {
                byte[] modulus = Convert.FromBase64String(key.ModulusBase64);
                // Only a key whose modulus length equals the signature length is tried; a failed
                // verification moves to the next key, and if none verifies the loop falls through
                // to the signature error.
                if (modulus.Length != signature.Length) continue;
                // An ephemeral key container keeps the imported public key out of any persistent
                // key store.
                using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(
                    new System.Security.Cryptography.CspParameters(24) { Flags = System.Security.Cryptography.CspProviderFlags.CreateEphemeralKey }))
                {
                    rsa.ImportParameters(new System.Security.Cryptography.RSAParameters {
                        Modulus = modulus, Exponent = new byte[] { 1, 0, 1 } });
                    if (!rsa.VerifyData(payload, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"), signature)) continue;
                }
                // Shape and header are checked only after the signature holds, so unsigned bytes
                // are never deserialized.
                BridgeShape.Validate(payload, kind);
                T value = Json.Read<T>(payload);
                Require(value.Schema == 1 && value.Product == "GartaRio.Commercial.PC" && value.Kind == kind &&
                    value.Channel == channel && value.Sequence > 0);
                // The verifying key is returned so Game can require the manifest to be signed by
                // the same key.
                value.PayloadSha256 = Hash.Bytes(payload); signer = key; return value;
            }
            throw new InvalidDataException("更新簽章驗證失敗。");
        }
        /// <summary>
        /// The exact five paths a launcher list must contain, compared by ordinal match.
        /// </summary>
        static readonly string[] launcherFiles = { BridgeRoot.Launcher, BridgeRoot.Launcher + ".config", "assets/brand.png", "assets/hero.png", "assets/player.ico" };
        /// <summary>
        /// Verifies an index on the pc channel, or qa for staff, and bounds its announced targets,
        /// but skips CheckTime so an older stored index that has expired can still serve as the
        /// rollback baseline.
        /// </summary>
        internal UpdateIndex PreviousIndex(byte[] wire, bool qa)
        {
            LauncherPolicy signer; UpdateIndex index = Read<UpdateIndex>(wire, "index", qa ? "qa" : "pc", out signer);
            Require(index.IndexSequence > 0 && Digest(index.GameSha256) && Digest(index.LauncherSha256) &&
                index.GameSize > 0 && index.GameSize <= GameLimit && index.LauncherSize > 0 && index.LauncherSize <= SmallLimit);
            return index;
        }
        /// <summary>
        /// A non-null enrollment switches to the qa channel. The enrollment must then be inside its
        /// time window, share the index Sequence, and name the given non-empty rootId. A stored
        /// previous index is verified under the same channel before ComparePrevious.
        /// </summary>
        internal UpdateIndex Index(byte[] wire, byte[] previous, byte[] enrollment, string rootId, DateTime now)
        {
            bool staff = enrollment != null;
            UpdateIndex index = PreviousIndex(wire, staff); index.CheckTime(now);
            if (staff) { LauncherPolicy signer; QaEnrollment value = Read<QaEnrollment>(enrollment, "qa-enrollment", "qa", out signer);
                value.CheckTime(now); Require(value.Sequence == index.Sequence && !string.IsNullOrEmpty(rootId) && value.RootId == rootId); }
            if (previous != null) index.ComparePrevious(PreviousIndex(previous, staff));
            return index;
        }
        internal LauncherList Launcher(byte[] wire, string entryHash)
        {
            LauncherPolicy signer; LauncherList list = Read<LauncherList>(wire, "launcher", "pc", out signer);
            // A count of five plus each Remove succeeding means every expected path appears
            // exactly once and nothing else is listed; each file is capped at 128 MiB.
            Require(Digest(entryHash) && list.EntrySha256 == entryHash && list.Files.Count == launcherFiles.Length);
            var names = new HashSet<string>(launcherFiles, StringComparer.Ordinal);
            foreach (ReleaseFile file in list.Files)
            { Require(names.Remove(file.Path) && Digest(file.Sha256) && file.Size > 0 && file.Size <= 134217728L); }
            return list;
        }
        internal VerifiedRelease Game(byte[] wire, LauncherList launcher, DateTime expiryCheck)
        {
            LauncherPolicy signer; GameBinding binding = Read<GameBinding>(wire, "game", "pc", out signer);
            Require(binding.Sequence == launcher.Sequence && binding.LauncherPayloadSha256 == launcher.PayloadSha256 &&
                binding.LauncherExeSha256 == launcher.ExeSha256);
            // The manifest is verified from the same wire with the key that signed the binding.
            VerifiedRelease release = ManifestVerifier.Verify(wire, signer, expiryCheck);
            ReleaseManifest m = release.Manifest;
            // The release must be bundle-only without a package and use a three-part numeric
            // version such as 1.2.3. It must list a non-empty Game.exe and mark exactly two files
            // as mutable player state.
            Require(m.BundleOnly && m.Package == null && Regex.IsMatch(m.Version, @"\A[0-9]+\.[0-9]+\.[0-9]+\z") &&
                m.Files.Any(f => f.Path == "Game.exe" && f.Size > 0) && m.Files.Count(f => f.MutablePlayerState) == 2);
            // Across manifest and launcher files together, a hash seen more than once must carry
            // the same size each time.
            var hashes = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (ReleaseFile file in m.Files.Concat(launcher.Files)) {
                Require(Digest(file.Sha256) && (!hashes.TryGetValue(file.Sha256, out long size) || size == file.Size));
                hashes[file.Sha256] = file.Size; }
            return release;
        }
        // Caller supplies both fresh payloads; nothing here downloads.
        internal VerifiedRelease Candidate(UpdateIndex index, byte[] gameWire, byte[] launcherWire, string entryHash,
            DateTime now, out LauncherList launcher)
        {
            // The raw downloads are matched against the index's sizes and hashes before either is
            // parsed, and a paused index blocks the update.
            index.CheckTime(now); Require(!index.Paused && gameWire.Length == index.GameSize && launcherWire.Length == index.LauncherSize &&
                Hash.Bytes(gameWire) == index.GameSha256 && Hash.Bytes(launcherWire) == index.LauncherSha256);
            // The launcher list is read first because Game compares the binding with its
            // PayloadSha256 and ExeSha256; both documents must share the index Sequence.
            launcher = Launcher(launcherWire, entryHash); Require(launcher.Sequence == index.Sequence); return Game(gameWire, launcher, now);
        }
    }
}
