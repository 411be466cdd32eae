/*
 * Tests of the bundle documents that the install mode checks, and of BridgePreflight's rules,
 * using the test key pair and the fixed clock Now. The launcher list must carry the expected entry
 * digest and the full launcher file set, and the game release must be bound to that list and
 * follow the bundle rules. Floor is private and is reached through SetupSupportTests.Call.
 * CheckLegacyFiles runs against a temporary app folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GartaRio.Launcher;
using Xunit;

namespace GartaRio.Tests
{
    /// <summary>
    /// The signed bundle that --install-owned checks, the records it writes, and the preflight
    /// rules that read an install, with the test key in place of the built-in one.
    /// </summary>
    public class InstallTests
    {
        readonly BridgeSignatures signatures = TestKey.Pair();
        readonly Dictionary<string, byte[]> launcherFiles = TestKey.LauncherFiles();
        /// <summary>
        /// Entry digest for these tests; swapping its 'e' for 'f' yields a digest that does not
        /// match.
        /// </summary>
        const string Entry = "00000000000000000000000000000000000000000000000000000000000000e1";
        /// <summary>
        /// Fixed check time, so expiry does not depend on when the tests run; every ExpiresUtc used
        /// here falls after it.
        /// </summary>
        static readonly DateTime Now = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);

        static void Floor(long sequence, string digest, long target, string targetDigest)
        {
            SetupSupportTests.Call(typeof(BridgePreflight), "Floor", null, sequence, digest, target, targetDigest);
        }

        [Fact]
        public void BundleDocumentsMustMatchEntryLauncherAndBundleRules()
        {
            byte[] wire = TestKey.Primary.Sign(TestKey.LauncherJson(7, Entry, launcherFiles));
            Assert.Throws<InvalidDataException>(() => signatures.Launcher(wire, Entry.Replace('e', 'f')));
            var fewer = new Dictionary<string, byte[]>(launcherFiles);
            // A launcher list missing one of the five launcher paths is refused.
            fewer.Remove("assets/hero.png");
            Assert.Throws<InvalidDataException>(() => signatures.Launcher(
                TestKey.Primary.Sign(TestKey.LauncherJson(7, Entry, fewer)), Entry));
            LauncherList launcher = signatures.Launcher(wire, Entry);
            string game = TestKey.GameJson(7, launcher, TestKey.GameFiles(), "2026-12-20T00:00:00Z");
            // Signed by Reserve, the second key of the pair, and still accepted.
            Assert.NotNull(signatures.Game(TestKey.Reserve.Sign(game), launcher, Now));
            LauncherList other = signatures.Launcher(TestKey.Primary.Sign(TestKey.LauncherJson(8, Entry, launcherFiles)), Entry);
            var noSettings = TestKey.GameFiles();
            noSettings.Remove("option.ini");
            // Refused in turn: a game bound to the sequence-8 launcher list, BundleOnly false,
            // Version "1.0", and a game without option.ini.
            foreach (byte[] bad in new[] { TestKey.Primary.Sign(TestKey.GameJson(8, other, TestKey.GameFiles(), "2026-12-20T00:00:00Z")),
                TestKey.Primary.Sign(game.Replace("\"BundleOnly\":true", "\"BundleOnly\":false")),
                TestKey.Primary.Sign(game.Replace("\"Version\":\"1.0.0\"", "\"Version\":\"1.0\"")),
                TestKey.Primary.Sign(TestKey.GameJson(7, launcher, noSettings, "2026-12-20T00:00:00Z")) })
                Assert.Throws<InvalidDataException>(() => signatures.Game(bad, launcher, Now));
        }

        [Fact]
        public void PreflightRefusesNewerStateAndUnknownLegacyFiles()
        {
            string target = new string('c', 64);
            // Arguments: the installed sequence and digest, then the target sequence and digest. A
            // lower sequence with another digest passes, and the same sequence passes with the
            // same digest.
            Floor(99, new string('d', 64), 100, target);
            Floor(100, target, 100, target);
            // Refused: the same sequence with another digest, a higher sequence, sequence zero,
            // and the target digest in upper case.
            foreach (object[] bad in new[] { new object[] { 100L, new string('d', 64) }, new object[] { 101L, target },
                new object[] { 0L, target }, new object[] { 99L, target.ToUpperInvariant() } })
                Assert.Throws<InvalidDataException>(() => Floor((long)bad[0], (string)bad[1], 100, target));

            string app = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(app, "assets"));
            try
            {
                // Absent legacy files pass; a listed file must hold its known bytes, and assets
                // holds nothing else.
                BridgePreflight.CheckLegacyFiles(app);
                File.WriteAllText(Path.Combine(app, "亂世代啟動器.exe.config"), "<configuration />");
                // A listed legacy file that is present but lacks its known bytes fails.
                Assert.Throws<InvalidDataException>(() => BridgePreflight.CheckLegacyFiles(app));
                File.Delete(Path.Combine(app, "亂世代啟動器.exe.config"));
                File.WriteAllText(Path.Combine(app, "assets", "other.png"), "x");
                // Any extra file in assets fails.
                Assert.Throws<InvalidDataException>(() => BridgePreflight.CheckLegacyFiles(app));
            }
            finally { Directory.Delete(app, true); }
        }
    }
}
