/*
 * Verifies signed update documents for a launcher and its game, and tracks which release is
 * confirmed and which is on trial. BridgeSignatures matches a fixed JSON envelope as text, checks
 * its RSA SHA-256 signature against one of two keys, then checks schema, product, kind, channel
 * and sequence before returning the typed document. Candidate chains the checks: the index fixes
 * the sizes and hashes of the launcher list and game wires, the launcher list must name exactly
 * the expected files, and the game binding must point at that list's payload and executable
 * hashes. BridgeBoot keeps confirmed and trial pointers with a failure count that Prepare, Select,
 * Failed and Confirm move between.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GartaRio.Launcher
{
    [DataContract]
    internal sealed class LauncherList : BridgeDocument
    {
        [DataMember] public List<ReleaseFile> Files;
        [DataMember] public string EntrySha256;

        internal string ExeSha256
        {
            // Single throws if the executable appears zero or several times; Launcher already
            // requires each expected path exactly once.
            get { return Files.Single(f => f.Path == "亂世代啟動器.exe").Sha256; }
        }
    }

    /// <summary>
    /// Game requires both hashes to equal the values of the launcher list checked in the same
    /// candidate, tying the two signed documents together.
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
        /// Sizes in bytes: 64 KiB for index, launcher and enrollment wires, 24 MiB for the game
        /// wire.
        /// </summary>
        internal const int SmallLimit = 65536, GameLimit = 24 * 1024 * 1024;
        readonly LauncherPolicy[] keys;

        internal BridgeSignatures(LauncherPolicy primary, LauncherPolicy reserve)
        {
            // Read tries keys in this order, primary before reserve.
            keys = new[] { primary, reserve };
            foreach (LauncherPolicy key in keys)
            {
                key.Validate();
                byte[] modulus = Convert.FromBase64String(key.ModulusBase64);
                // Only 384- or 512-byte moduli (3072 or 4096 bits) with the top bit set are
                // accepted, so the byte length is the real key size; "AQAB" is exponent 65537, the
                // bytes {1, 0, 1} used in Read.
                Require((modulus.Length == 384 || modulus.Length == 512) && modulus[0] >= 128 &&
                    key.ExponentBase64 == "AQAB");
            }
            // The pins must differ, so the reserve is a distinct key.
            Require(!Hash.Equal(primary.KeyPin, reserve.KeyPin));
        }

        static void Require(bool condition)
        {
            if (!condition) throw new InvalidDataException("更新檔案或版本綁定不符。");
        }

        /// <summary>
        /// Requires lowercase so the plain string comparisons used for hashes elsewhere cannot fail
        /// on case alone.
        /// </summary>
        internal static bool Digest(string hash)
        { return Hash.IsSha(hash) && hash == hash.ToLowerInvariant(); }

        static byte[] Base64(string source, int start, int length)
        {
            string value = source.Substring(start, length);
            byte[] bytes = Convert.FromBase64String(value);
            // The round trip rejects any non-canonical Base64, such as embedded whitespace, so
            // each payload has exactly one accepted encoding.
            Require(Convert.ToBase64String(bytes) == value);
            return bytes;
        }

        T Read<T>(byte[] wire, string kind, string channel, out LauncherPolicy signer)
            where T : BridgeDocument
        {
            Require(wire != null && wire.Length <= (kind == "game" ? GameLimit : SmallLimit));
            string text = Encoding.ASCII.GetString(wire);
            // The envelope is matched as exact text, not parsed:
            // {"PayloadBase64":"...","SignatureBase64":"..."} with no spaces, reordering or extra
            // fields.
            int split = text.IndexOf("\",\"SignatureBase64\":\"", StringComparison.Ordinal);
            Require(text.StartsWith("{\"PayloadBase64\":\"", StringComparison.Ordinal) &&
                text.EndsWith("\"}", StringComparison.Ordinal) &&
                split > "{\"PayloadBase64\":\"".Length);
            int start = split + "\",\"SignatureBase64\":\"".Length;
            // The 2 removes the closing quote and brace. 512 characters decode to a 384-byte
            // signature and 684 to 512 bytes, matching the two allowed modulus sizes.
            int signatureLength = text.Length - start - 2;
            Require(signatureLength == 512 || signatureLength == 684);
            byte[] signature = Base64(text, start, signatureLength);
            byte[] payload = Base64(text, "{\"PayloadBase64\":\"".Length,
                split - "{\"PayloadBase64\":\"".Length);
            Require(payload.Length <= 16 * 1024 * 1024);
            foreach (LauncherPolicy candidate in keys)
            {
                byte[] modulus = Convert.FromBase64String(candidate.ModulusBase64);
                // Only a key whose modulus length equals the signature length is tried; a failed
                // verification falls through to the next key, and if none verifies the method
                // throws.
                if (modulus.Length != signature.Length) continue;
                using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)
                    { Flags = CspProviderFlags.CreateEphemeralKey }))
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = modulus,
                        Exponent = new byte[] { 1, 0, 1 }
                    });
                    if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                        continue;
                }
                // Shape and field checks run only on payload bytes whose signature has verified.
                BridgeShape.Validate(payload, kind);
                T value = Json.Read<T>(payload);
                Require(value.Schema == 1 && value.Product == "GartaRio.Commercial.PC" &&
                    value.Kind == kind && value.Channel == channel && value.Sequence > 0);
                // The hash of the verified payload bytes is stored so later documents can bind to
                // it, as Game does with LauncherPayloadSha256.
                value.PayloadSha256 = Hash.Bytes(payload);
                signer = candidate;
                return value;
            }
            throw new InvalidDataException("更新簽章驗證失敗。");
        }

        internal UpdateIndex PreviousIndex(byte[] wire, bool qa)
        {
            LauncherPolicy signer;
            // An index is read on the "qa" channel when an enrollment is supplied and on "pc"
            // otherwise.
            UpdateIndex value = Read<UpdateIndex>(wire, "index", qa ? "qa" : "pc", out signer);
            Require(value.IndexSequence > 0 && Digest(value.GameSha256) &&
                Digest(value.LauncherSha256) && value.GameSize > 0 &&
                value.GameSize <= GameLimit && value.LauncherSize > 0 &&
                value.LauncherSize <= SmallLimit);
            return value;
        }

        internal UpdateIndex Index(byte[] wire, byte[] previous, byte[] enrollment,
            string rootId, DateTime now)
        {
            bool qa = enrollment != null;
            UpdateIndex value = PreviousIndex(wire, qa);
            value.CheckTime(now);
            if (qa)
            {
                LauncherPolicy signer;
                QaEnrollment trust = Read<QaEnrollment>(enrollment, "qa-enrollment", "qa",
                    out signer);
                trust.CheckTime(now);
                // The enrollment must carry the index's sequence and name the caller's non-empty
                // root id.
                Require(trust.Sequence == value.Sequence && !string.IsNullOrEmpty(rootId) &&
                    trust.RootId == rootId);
            }
            // A stored earlier index, if given, is read on the same channel and passed to
            // ComparePrevious.
            if (previous != null) value.ComparePrevious(PreviousIndex(previous, qa));
            return value;
        }

        internal LauncherList Launcher(byte[] wire, string entryHash)
        {
            LauncherPolicy signer;
            LauncherList value = Read<LauncherList>(wire, "launcher", "pc", out signer);
            // Equal counts plus a successful Remove per file mean exactly the five expected paths,
            // each once; a repeated path fails because its second Remove returns false.
            Require(Digest(entryHash) && value.EntrySha256 == entryHash &&
                value.Files.Count == launcherFiles.Length);
            var required = new HashSet<string>(launcherFiles, StringComparer.Ordinal);
            foreach (ReleaseFile file in value.Files)
            {
                Require(required.Remove(file.Path) && Digest(file.Sha256) &&
                    file.Size > 0 && file.Size <= 128L * 1024 * 1024);
            }
            return value;
        }

        internal VerifiedRelease Game(byte[] wire, LauncherList launcher,
            DateTime expiryCheck)
        {
            LauncherPolicy signer;
            GameBinding binding = Read<GameBinding>(wire, "game", "pc", out signer);
            Require(binding.Sequence == launcher.Sequence &&
                binding.LauncherPayloadSha256 == launcher.PayloadSha256 &&
                binding.LauncherExeSha256 == launcher.ExeSha256);
            // The full manifest is verified from the same game wire with the key that signed the
            // binding.
            VerifiedRelease result = ManifestVerifier.Verify(wire, signer, expiryCheck);
            ReleaseManifest manifest = result.Manifest;
            // Version must be three dot-separated numbers, for example 1.12.0, and exactly two
            // files must be marked as mutable player state.
            Require(manifest.BundleOnly && manifest.Package == null &&
                Regex.IsMatch(manifest.Version, "\\A[0-9]+\\.[0-9]+\\.[0-9]+\\z") &&
                manifest.Files.Any(f => f.Path == "Game.exe" && f.Size > 0) &&
                manifest.Files.Count(f => f.MutablePlayerState) == 2);
            // Maps each content hash to a size across game and launcher files; files sharing a
            // hash must also share a size.
            var objects = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (ReleaseFile file in manifest.Files.Concat(launcher.Files))
            {
                Require(Digest(file.Sha256) && (!objects.TryGetValue(file.Sha256, out long old) ||
                    old == file.Size));
                objects[file.Sha256] = file.Size;
            }
            return result;
        }

        internal VerifiedRelease Candidate(UpdateIndex index, byte[] gameWire,
            byte[] launcherWire, string entryHash, DateTime now, out LauncherList launcher)
        {
            index.CheckTime(now);
            // Both wires must match the index's sizes and hashes before their signatures are
            // checked, so the index fixes exactly which bytes are accepted.
            Require(!index.Paused && gameWire.Length == index.GameSize &&
                launcherWire.Length == index.LauncherSize &&
                Hash.Bytes(gameWire) == index.GameSha256 &&
                Hash.Bytes(launcherWire) == index.LauncherSha256);
            launcher = Launcher(launcherWire, entryHash);
            Require(launcher.Sequence == index.Sequence);
            return Game(gameWire, launcher, now);
        }

        static readonly string[] launcherFiles = { "亂世代啟動器.exe",
            "亂世代啟動器.exe.config", "assets/brand.png", "assets/hero.png", "assets/player.ico" };
    }

    [DataContract]
    internal sealed class BridgeBoot
    {
        [DataMember(IsRequired = true)] public ActiveState Confirmed;
        [DataMember(IsRequired = true)] public ActiveState Trial;
        /// <summary>
        /// Failed trial launches, 0 to 2; at 2 Select returns Confirmed instead of Trial.
        /// </summary>
        [DataMember(IsRequired = true)] public int Failures;
        [DataMember(IsRequired = true)] public bool GameStarted;

        internal static bool Same(ActiveState a, ActiveState b)
        {
            return a != null && b != null && a.Sequence == b.Sequence &&
                a.PayloadSha256 == b.PayloadSha256 && a.ReleaseId == b.ReleaseId;
        }

        internal static ActiveState Pointer(VerifiedRelease release)
        {
            return new ActiveState
            {
                Sequence = release.Manifest.Sequence,
                HighestSequence = release.Manifest.Sequence,
                PayloadSha256 = release.PayloadSha256,
                HighestPayloadSha256 = release.PayloadSha256,
                ReleaseId = release.Id
            };
        }

        internal void Validate()
        {
            BridgeSlot.ValidatePointer(Confirmed);
            // Confirmed must be at its highest sequence, and a non-zero failure count only exists
            // alongside a trial.
            if (Confirmed.Sequence != Confirmed.HighestSequence ||
                Failures < 0 || Failures > 2 || (Trial == null && Failures != 0))
                throw Invalid();
            if (Trial != null)
            {
                BridgeSlot.ValidatePointer(Trial);
                if (Trial.Sequence <= Confirmed.Sequence ||
                    Trial.Sequence != Trial.HighestSequence) throw Invalid();
            }
        }

        static InvalidDataException Invalid()
        { return new InvalidDataException("版本確認紀錄不符，請使用完整安裝檔。"); }

        internal void Prepare(ActiveState next, bool explicitRetry)
        {
            Validate();
            BridgeSlot.ValidatePointer(next);
            // A new trial must be newer than Confirmed and not older than an existing trial; an
            // equal sequence is allowed only for the same release.
            if (next.Sequence <= Confirmed.Sequence || next.Sequence != next.HighestSequence ||
                (Trial != null && (next.Sequence < Trial.Sequence ||
                (next.Sequence == Trial.Sequence && !Same(next, Trial)))))
                throw Invalid();
            // Re-preparing the same trial keeps its failure count unless explicitRetry is set; a
            // different release starts at zero.
            if (!Same(next, Trial) || explicitRetry) Failures = 0;
            Trial = next;
        }

        internal ActiveState Select(ActiveState active, ActiveState previous)
        {
            Validate();
            if (active == null)
            {
                if (previous != null) BridgeSlot.ValidatePointer(previous);
                // Without an active pointer, previous is returned only when it matches Confirmed.
                return Same(previous, Confirmed) ? previous : Confirmed;
            }
            BridgeSlot.ValidatePointer(active);
            if (Same(active, Confirmed)) return Confirmed;
            if (!Same(active, Trial)) throw Invalid();
            // After two failed launches of the trial, Failures is 2 and Confirmed is chosen.
            return Failures < 2 ? Trial : Confirmed;
        }

        internal bool Failed(ActiveState launched, bool imageInvalid, int exitCode)
        {
            Validate();
            // Only a failed launch of the current trial counts; a valid image with exit code 0 is
            // success, and a count already at 2 is left as is.
            if (!Same(launched, Trial) || Failures == 2 || (!imageInvalid && exitCode == 0))
                return false;
            // An invalid image sets the count straight to 2, so the next Select falls back at
            // once.
            Failures = imageInvalid ? 2 : Failures + 1;
            return true;
        }

        internal bool Confirm(ActiveState active, ActiveState running)
        {
            // Running must be what Select chooses now; confirming the already confirmed release
            // returns false and changes nothing.
            if (!Same(Select(active, null), running)) throw Invalid();
            if (Same(running, Confirmed)) return false;
            // The trial becomes confirmed and its failure count and started flag are reset.
            Confirmed = Trial;
            Trial = null;
            Failures = 0;
            GameStarted = false;
            return true;
        }
    }
}
