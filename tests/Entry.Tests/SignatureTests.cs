/*
 * Checks BridgeSignatures against launcher and game lists that TestKey signs. A launcher list
 * signed with the primary or the reserve key is read, while one with a changed byte or a
 * stranger's signature is refused. A game list is then checked against that launcher list, a clock
 * time and its route. The JSON shape of a list must match exactly.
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
    /// BridgeSignatures with keys the test makes and trusts.
    /// </summary>
    public class SignatureTests
    {
        readonly TestKey primary = TestKey.Primary, reserve = TestKey.Reserve;
        readonly BridgeSignatures signatures = TestKey.Pair();
        readonly Dictionary<string, byte[]> launcherFiles = TestKey.LauncherFiles();
        const string Entry = "0000000000000000000000000000000000000000000000000000000000000001";

        LauncherList Launcher(TestKey key)
        {
            // Signs a launcher list with sequence 7 and the test's files using the given key, then
            // reads it back with the same entry value.
            return signatures.Launcher(key.Sign(TestKey.LauncherJson(7, Entry, launcherFiles)), Entry);
        }

        [Fact]
        public void SignedLauncherListIsReadAndAChangedByteRefused()
        {
            LauncherList list = Launcher(primary);
            Assert.Equal(7, list.Sequence);
            // The list's executable hash equals Hash.Bytes over the bytes the test supplied for
            // that file.
            Assert.Equal(Hash.Bytes(launcherFiles["亂世代啟動器.exe"]), list.ExeSha256);
            Assert.Equal(7, Launcher(reserve).Sequence);
            byte[] wire = primary.Sign(TestKey.LauncherJson(7, Entry, launcherFiles));
            // The byte becomes 'B' if it was 'A' and 'A' otherwise, so it always changes and the
            // signature no longer matches.
            wire[40] = (byte)(wire[40] == 'A' ? 'B' : 'A');
            Assert.Throws<InvalidDataException>(() => signatures.Launcher(wire, Entry));
            Assert.Throws<InvalidDataException>(() => signatures.Launcher(
                TestKey.Stranger.Sign(TestKey.LauncherJson(7, Entry, launcherFiles)), Entry));
        }

        [Fact]
        public void GameReleaseIsCheckedForExpiryAndRoutes()
        {
            LauncherList list = Launcher(primary);
            // now lies before the list's expiry, and now plus 30 days lies after it.
            DateTime now = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
            byte[] wire = primary.Sign(TestKey.GameJson(7, list, TestKey.GameFiles(), "2026-12-20T00:00:00Z"));
            VerifiedRelease release = signatures.Game(wire, list, now);
            // The release id is the sequence, a dash, and the first 16 characters of Hash.Bytes
            // over the UTF-8 game JSON before signing.
            Assert.Equal("7-" + Hash.Bytes(Encoding.UTF8.GetBytes(
                TestKey.GameJson(7, list, TestKey.GameFiles(), "2026-12-20T00:00:00Z"))).Substring(0, 16), release.Id);
            Assert.Equal("更新清單已過期。", Assert.Throws<InvalidDataException>(
                () => signatures.Game(wire, list, now.AddDays(30))).Message);
            // An installed slot is read without the expiry check.
            Assert.NotNull(signatures.Game(wire, list, DateTime.MinValue));
            // This list carries a valid signature but the route /other, so any refusal of it can
            // only come from the route check.
            byte[] otherRoute = primary.Sign(TestKey.GameJson(7, list, TestKey.GameFiles(), "2026-12-20T00:00:00Z", "/other"));
            Assert.Equal("遊戲線路不在啟動白名單。", Assert.Throws<InvalidDataException>(
                () => signatures.Game(otherRoute, list, now)).Message);
        }

        [Fact]
        public void ShapeRefusesUnknownAndRepeatedKeys()
        {
            string good = TestKey.LauncherJson(7, Entry, launcherFiles);
            // Four variants of a good list: an extra key, a repeated Schema key, the wrong Kind,
            // and trailing text. Each one is signed correctly, so only the shape check can refuse
            // it.
            foreach (string bad in new[] { good.Replace("{\"Schema\":1", "{\"Extra\":\"x\",\"Schema\":1"),
                good.Replace("{\"Schema\":1", "{\"Schema\":1,\"Schema\":1"), good.Replace("\"Kind\":\"launcher\"", "\"Kind\":\"game\""),
                good + "x" })
                Assert.Throws<InvalidDataException>(() => signatures.Launcher(primary.Sign(bad), Entry));
        }
    }
}
