/*
 * Checks an existing install folder before a bridge update to a target sequence and digest, and
 * returns the state the update should treat as current. Inspect runs the checks in order: NTFS
 * volume, marker files, known legacy files, the optional boot record, version slot folders and
 * then active.json. Any mismatch throws through Require with a single message, while a missing or
 * empty folder returns null. Floor rejects every recorded state that is newer than the target, or
 * that claims the target sequence with a different digest. The result comes from the active state
 * or the boot record, depending on which confirms what.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace GartaRio.Launcher
{
    internal static class BridgePreflight
    {
        internal const string Legacy = "GartaRio.PC.Test.616|89BCAB2B-E150-4407-B4D8-E4FCFF6580B4";
        /// <summary>
        /// Sequences that need envelope checking instead of BridgeSlot.ValidatePointer, each mapped
        /// to the expected SHA-256 of its envelope file.
        /// </summary>
        private static readonly Dictionary<long, string> legacyEnvelopes = new Dictionary<long, string>
        {
            { 2026120411L, "235bbb41e77abbea9e7772890dee9ffa4ce6b44ee5bfafc046f9c2d8cbb8d90c" },
            { 2026120412L, "45993f8aa854ea220ca84cfbd4eb6516339552a02225cbce3f581208795c32cc" }
        };
        /// <summary>
        /// Keys are paths relative to App; only the three assets/ keys limit what the assets folder
        /// may hold.
        /// </summary>
        internal static readonly Dictionary<string, string> LegacyFiles = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "亂世代啟動器.exe.config", "82cea1d8b8357562f9c6fc8b19263e65a5cd021388a39a5d946bebac6fb81554" },
            { "assets/brand.png", "06ac1c6dcf1d8a7cfbeaf85612f7f0f73ece2320d3216a31e08af30e778166ab" },
            { "assets/hero.png", "f4c73afa3b5baf2383ce4b196ccf3386f078a3d2472da434ca12b6703b705c48" },
            { "assets/player.ico", "04a46d04aecc90f48ea8e416c759485a29ac497aba31fab42448be2ac5ece4a2" }
        };

        internal static void Require(bool valid)
        {
            if (!valid) throw new InvalidDataException("安裝資料或版本不符，請使用最新完整安裝檔。");
        }

        /// <summary>
        /// Refuses reparse points before opening, then reads at most limit bytes through
        /// BridgeRoot.ReadBounded.
        /// </summary>
        private static byte[] Read(string path, int limit)
        {
            SafePaths.NoReparse(path);
            using (var input = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return BridgeRoot.ReadBounded(input, limit);
        }

        /// <summary>
        /// For example, with target 100, sequence 99 passes, sequence 100 passes only with digest
        /// equal to targetDigest, and sequence 101 or 0 fails.
        /// </summary>
        private static void Floor(long sequence, string digest, long target, string targetDigest)
        {
            Require(sequence > 0 && BridgeSignatures.Digest(digest) &&
                    (sequence < target || (sequence == target && digest == targetDigest)));
        }

        private static void CheckLegacy(string store, ActiveState state)
        {
            string expectedEnvelope;
            Require(legacyEnvelopes.TryGetValue(state.Sequence, out expectedEnvelope));
            string prefix = state.Sequence.ToString(CultureInfo.InvariantCulture) + "-" +
                            state.PayloadSha256.Substring(0, 16);
            // ReleaseId must be the sequence plus the first 16 digest characters, optionally
            // followed by -r- and 32 lowercase hex digits.
            Require(state.ReleaseId == prefix ||
                    Regex.IsMatch(state.ReleaseId, @"\A" + Regex.Escape(prefix) + @"-r-[0-9a-f]{32}\z"));
            string envelopePath = Path.Combine(store, "versions", state.ReleaseId, ".release-envelope.json");
            byte[] envelope = Read(envelopePath, BridgeSignatures.GameLimit);
            // Both the envelope bytes and the decoded payload inside it must hash to the recorded
            // values.
            Require(Hash.Bytes(envelope) == expectedEnvelope &&
                    Hash.Bytes(Convert.FromBase64String(Json.Read<Envelope>(envelope).PayloadBase64)) == state.PayloadSha256);
        }

        internal static void CheckLegacyFiles(string app)
        {
            string assets = Path.Combine(app, "assets");
            SafePaths.NoReparse(assets);
            if (BridgeStaging.Exists(assets))
            {
                // The assets folder may contain only entries named in LegacyFiles; listed files
                // that are absent are allowed, but present ones must match their hash.
                foreach (string child in Directory.EnumerateFileSystemEntries(assets))
                    Require(LegacyFiles.ContainsKey("assets/" + Path.GetFileName(child)));
            }
            foreach (var item in LegacyFiles)
            {
                string path = SafePaths.Under(app, item.Key);
                if (BridgeStaging.Exists(path)) Require(Hash.File(path) == item.Value);
            }
        }

        internal static ActiveState Inspect(string directory, long target, string targetDigest)
        {
            string root = InstallationLayout.Normalize(directory);
            SafePaths.NoReparse(root);
            // The target must be above both sequences in legacyEnvelopes.
            Require(target > 2026120412L && BridgeSignatures.Digest(targetDigest));
            Require(new DriveInfo(Path.GetPathRoot(root)).DriveFormat == "NTFS");
            // A missing or empty folder counts as a fresh install and is accepted without further
            // checks.
            if (!BridgeStaging.Exists(root) || !Directory.EnumerateFileSystemEntries(root).Any())
                return null;
            Require(Encoding.ASCII.GetString(Read(Path.Combine(root, "install.identity"), 128)) ==
                    "GartaRioDev006266CDEE6|266CDEE6-630B-4418-83FD-C08AE95B720F");
            string product = Encoding.ASCII.GetString(Read(Path.Combine(root, "r481.product"), 128));
            Require(product == Legacy || product == "GartaRio.PC.Bridge.v1|89BCAB2B-E150-4407-B4D8-E4FCFF6580B4");
            string app = Path.Combine(root, "App");
            CheckLegacyFiles(app);
            string store = Path.Combine(root, "client", "compat");
            string activeFile = Path.Combine(store, "active.json");
            string bootFile = Path.Combine(store, "update", "boot.json");
            BridgeBoot boot = null;
            if (BridgeStaging.Exists(bootFile))
            {
                boot = Json.Read<BridgeBoot>(Read(bootFile, 8192));
                boot.Validate();
                Floor(boot.Confirmed.Sequence, boot.Confirmed.PayloadSha256, target, targetDigest);
                if (boot.Trial != null) Floor(boot.Trial.Sequence, boot.Trial.PayloadSha256, target, targetDigest);
            }
            // Slot folders in both version stores are checked; names that BridgeRoot.IsSlot
            // rejects are skipped, and the text before the first dash is parsed as the sequence.
            string[] versionRoots = new[] { Path.Combine(store, "versions"), Path.Combine(app, "versions") };
            foreach (string versionStore in versionRoots)
            {
                SafePaths.NoReparse(versionStore);
                if (!BridgeStaging.Exists(versionStore)) continue;
                foreach (string child in Directory.EnumerateDirectories(versionStore))
                {
                    string slot = Path.GetFileName(child);
                    if (!BridgeRoot.IsSlot(slot)) continue;
                    long sequence = long.Parse(slot.Substring(0, slot.IndexOf('-')), CultureInfo.InvariantCulture);
                    Require(sequence < target || (sequence == target && slot.EndsWith("-" + targetDigest.Substring(0, 16),
                        StringComparison.Ordinal)));
                }
            }
            // Without active.json, the confirmed boot entry, if any, becomes the current state.
            if (!BridgeStaging.Exists(activeFile)) return boot == null ? null : boot.Confirmed;
            Require(Encoding.ASCII.GetString(Read(Path.Combine(store, ".owner"), 128)) ==
                    "GartaRio.Commercial.Launcher.Store.v1");
            var state = Json.Read<ActiveState>(Read(activeFile, 4096));
            Floor(state.Sequence, state.PayloadSha256, target, targetDigest);
            Floor(state.HighestSequence, state.HighestPayloadSha256, target, targetDigest);
            // The highest sequence may not trail the active one, and when the two are equal their
            // digests must match.
            Require(state.HighestSequence >= state.Sequence &&
                    (state.HighestSequence != state.Sequence || state.HighestPayloadSha256 == state.PayloadSha256));
            if (legacyEnvelopes.ContainsKey(state.Sequence)) CheckLegacy(store, state);
            else BridgeSlot.ValidatePointer(state);
            // A boot record that already confirms the target with no trial pending is preferred
            // over an older active state.
            if (boot != null && boot.Trial == null && boot.Confirmed.Sequence == target &&
                boot.Confirmed.PayloadSha256 == targetDigest && state.Sequence < target) return boot.Confirmed;
            // Past the legacy sequences, BridgeBoot.Select decides between the boot record and the
            // active state.
            if (boot != null && state.Sequence > 2026120412L) return boot.Select(state, null);
            return state;
        }
    }
}
