/*
 * Tests for applying an update, using documents signed with the shared test key. Helpers sign a
 * launcher list, a game release bound to it, and an update index that names both by SHA-256 digest
 * and byte size. The tests pass those bytes to BridgeSignatures, BridgeBoot and BridgeTree. Index
 * compares a new index with the previous one, and Candidate checks the offered game and launcher
 * against the index. The slot test writes a game folder to a temporary directory and runs the
 * whole-tree check on it. Every check gets DateTime.UtcNow, so each document is dated from the
 * clock at run time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using GartaRio.Launcher;
using ObnoVo;
using Xunit;

namespace GartaRio.Tests
{
    /// <summary>
    /// Update apply: the offered pair is checked against the signed index, and the placed slot
    /// is checked whole (BridgeTree) before the switch.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// Entry-exe digest that goes into every launcher list and is also passed to each check
        /// that expects it, so the two agree unless a test passes some other value.
        /// </summary>
        static readonly string Entry = Hash.Bytes(Encoding.ASCII.GetBytes("entry"));

        /// <summary>
        /// The Z is a literal and no conversion happens, so callers must pass a UTC time or the
        /// text will claim a zone it does not have.
        /// </summary>
        static string Utc(DateTime time) { return time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Launcher list signed by Primary with Entry and the standard launcher files; the sequence
        /// is what the index and game release must agree with.
        /// </summary>
        static byte[] Launcher(long sequence)
        { return TestKey.Primary.Sign(TestKey.LauncherJson(sequence, Entry, TestKey.LauncherFiles())); }

        /// <summary>
        /// Game release signed by Primary and bound to the given launcher wire: the wire is parsed
        /// first so the game JSON can carry that list's payload and exe digests.
        /// </summary>
        static byte[] Game(long sequence, byte[] launcherWire, Dictionary<string, byte[]> files)
        {
            LauncherList list = TestKey.Pair().Launcher(launcherWire, Entry);
            // Expiry is 30 days after now, so the checks that run at DateTime.UtcNow find the
            // release still valid.
            return TestKey.Primary.Sign(TestKey.GameJson(sequence, list, files, Utc(DateTime.UtcNow.AddDays(30))));
        }

        /// <summary>
        /// Index JSON built by hand. indexSequence is the index's own counter and is separate from
        /// the document Sequence; the digest and size come from the exact game and launcher bytes,
        /// so any other bytes offered later do not match.
        /// </summary>
        static byte[] IndexWire(long indexSequence, long sequence, byte[] game, byte[] launcher, bool paused = false)
        {
            DateTime now = DateTime.UtcNow;
            // Issued an hour ago and expiring a day ahead, so the UtcNow read later by the check
            // falls inside this window.
            string json = "{" + TestKey.Head("index", sequence) + ",\"IssuedUtc\":\"" + Utc(now.AddHours(-1)) +
                "\",\"ExpiresUtc\":\"" + Utc(now.AddDays(1)) + "\",\"IndexSequence\":" + indexSequence + ",\"Paused\":" + (paused ? "true" : "false") +
                ",\"GameSha256\":\"" + Hash.Bytes(game) + "\",\"GameSize\":" + game.Length + ",\"LauncherSha256\":\"" +
                Hash.Bytes(launcher) + "\",\"LauncherSize\":" + launcher.Length + "}";
            return TestKey.Primary.Sign(json);
        }

        /// <summary>
        /// Every index from this helper has IndexSequence 3 and is parsed with no previous index at
        /// the current time.
        /// </summary>
        static UpdateIndex Index(long sequence, byte[] game, byte[] launcher, bool paused = false)
        { return TestKey.Pair().Index(IndexWire(3, sequence, game, launcher, paused), null, null, null, DateTime.UtcNow); }

        [Fact]
        public void UpdateIndexMayNotMoveBackwards()
        {
            // BridgeJournal.CheckIndex hands the saved index to Index as the previous one.
            BridgeSignatures signatures = TestKey.Pair();
            byte[] launcher = Launcher(8), game = Game(8, launcher, TestKey.GameFiles());
            byte[] older = IndexWire(3, 7, game, launcher), newer = IndexWire(4, 8, game, launcher);
            // Index 4, with older index 3 as the previous one, is accepted and returns its own
            // IndexSequence.
            Assert.Equal(4, signatures.Index(newer, older, null, null, DateTime.UtcNow).IndexSequence);
            // With the roles swapped, index 3 would follow 4, and it is refused.
            Assert.Throws<InvalidDataException>(() => signatures.Index(older, newer, null, null, DateTime.UtcNow));
        }

        [Fact]
        public void TrialIsNewerAndOnlyTheRunningTrialIsConfirmed()
        {
            // The switch prepares the trial in the boot journal; TrialCheckWindow confirms it.
            ActiveState confirmed = TestKey.Pointer(10, 'a'), trial = TestKey.Pointer(11, 'b');
            var boot = new BridgeBoot { Confirmed = confirmed };
            // Sequence 9 is below the confirmed 10, so it cannot be prepared as a trial.
            Assert.Throws<InvalidDataException>(() => boot.Prepare(TestKey.Pointer(9, 'c'), false));
            boot.Prepare(trial, false);
            // The running pointer is the confirmed one, not the trial, so confirming is refused.
            Assert.Throws<InvalidDataException>(() => boot.Confirm(trial, confirmed));
            // The trial is running, so it is promoted: Confirmed becomes the same object and Trial
            // is cleared.
            Assert.True(boot.Confirm(trial, trial));
            Assert.Same(trial, boot.Confirmed);
            Assert.Null(boot.Trial);
            // No trial is pending any more, so a repeat confirm returns false and does not throw.
            Assert.False(boot.Confirm(trial, trial));
        }

        [Fact]
        public void OfferedPairMustBeTheOneTheIndexNames()
        {
            BridgeSignatures signatures = TestKey.Pair();
            byte[] launcher = Launcher(8), game = Game(8, launcher, TestKey.GameFiles());
            LauncherList list;
            // Index, game and launcher all come from the same sequence-8 build, so the candidate
            // passes and the launcher list is returned through list.
            VerifiedRelease next = signatures.Candidate(Index(8, game, launcher), game, launcher, Entry, DateTime.UtcNow, out list);
            Assert.Equal(8, next.Manifest.Sequence);
            Assert.Equal(8, BridgeBoot.Pointer(next).Sequence);
            // Another game of the same sequence, a paused index, another entry exe, and a launcher
            // of another sequence are each refused.
            var files = TestKey.GameFiles();
            files["Game.exe"] = Encoding.ASCII.GetBytes("other image");
            // Only Game.exe changed, so this game envelope has a digest other than the one the
            // index names.
            byte[] other = Game(8, launcher, files);
            Assert.Throws<InvalidDataException>(() => signatures.Candidate(Index(8, game, launcher), other, launcher, Entry, DateTime.UtcNow, out list));
            Assert.Throws<InvalidDataException>(() => signatures.Candidate(Index(8, game, launcher, true), game, launcher, Entry, DateTime.UtcNow, out list));
            // A digest of other bytes in place of Entry, so the launcher list's entry no longer
            // matches.
            Assert.Throws<InvalidDataException>(() => signatures.Candidate(Index(8, game, launcher), game, launcher, Hash.Bytes(new byte[1]), DateTime.UtcNow, out list));
            byte[] older = Launcher(7);
            // The index names the sequence-7 launcher correctly, so the refusal comes from pairing
            // it with a game bound to the sequence-8 launcher list.
            Assert.Throws<InvalidDataException>(() => signatures.Candidate(Index(8, game, older), game, older, Entry, DateTime.UtcNow, out list));
        }

        /// <summary>A slot as BridgeSlot.Open leaves it, for a game folder in a temporary place.</summary>
        static BridgeSlot Slot(string directory, out Dictionary<string, byte[]> files)
        {
            // Three files are written below, so a full verify reports 3 of 3.
            files = TestKey.GameFiles();
            byte[] launcher = Launcher(9), game = Game(9, launcher, files);
            // The release is checked at DateTime.MinValue as the check time and paired with the
            // launcher list for the same sequence.
            VerifiedRelease release = TestKey.Pair().Game(game, TestKey.Pair().Launcher(launcher, Entry), DateTime.MinValue);
            foreach (var file in files)
            {
                // Paths such as data/gui/widgetprop.xml are mapped below the directory, and their
                // parent folders are created first.
                string path = SafePaths.Under(directory, file.Key);
                SafePaths.CreateParent(path);
                File.WriteAllBytes(path, file.Value);
            }
            // The signed game envelope is stored beside the files under the name BridgeSlot
            // declares.
            File.WriteAllBytes(Path.Combine(directory, BridgeSlot.GameEnvelope), game);
            // The slot is made without running its constructor, and its non-public GameDirectory
            // field and Release property are set by reflection; renaming either member breaks this
            // helper.
            var slot = (BridgeSlot)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(BridgeSlot));
            typeof(BridgeSlot).GetField("GameDirectory", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(slot, directory);
            typeof(BridgeSlot).GetProperty("Release", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(slot, release);
            return slot;
        }

        [Fact]
        public void PlacedSlotIsVerifiedWhole()
        {
            string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                Dictionary<string, byte[]> files;
                BridgeSlot slot = Slot(directory, out files);
                var reports = new List<UpdateProgress>();
                var progress = new Progress(reports);
                // Reports go to the synchronous Progress, so the list is already complete when
                // Verify returns.
                BridgeTree.Verify(slot, progress, CancellationToken.None);
                UpdateProgress last = reports[reports.Count - 1];
                Assert.Equal(UpdateStage.Verify, last.Stage);
                // The last report counts all three written files as both completed and total.
                Assert.Equal(files.Count, last.Completed);
                Assert.Equal(files.Count, last.Total);
                // A carried player setting differs from the shipped default and still passes.
                File.WriteAllBytes(Path.Combine(directory, "option.ini"), new byte[] { 9 });
                BridgeTree.Verify(slot, null, CancellationToken.None);

                // The game's runtime folder goes to the setup helper's check when it asks; without
                // it, as in the launcher's switch, the folder fails the tree.
                Directory.CreateDirectory(Path.Combine(directory, "cache"));
                var runtime = new List<string>();
                // With a callback, the cache folder is handed to it and does not fail the tree.
                BridgeTree.Verify(slot, null, CancellationToken.None, runtime.Add);
                Assert.Equal(new[] { Path.Combine(directory, "cache") }, runtime);
                Assert.Throws<InvalidDataException>(() => BridgeTree.Verify(slot, null, CancellationToken.None));
                // The folder is removed so each later check fails only for its own reason.
                Directory.Delete(Path.Combine(directory, "cache"));

                // An unlisted file, a changed game file and a missing one each fail.
                File.WriteAllBytes(Path.Combine(directory, "data", "extra.dll"), new byte[1]);
                Assert.Throws<InvalidDataException>(() => BridgeTree.Verify(slot, null, CancellationToken.None));
                File.Delete(Path.Combine(directory, "data", "extra.dll"));
                // Same length as "game image" with one letter changed, so only the content digest
                // differs.
                File.WriteAllBytes(Path.Combine(directory, "Game.exe"), Encoding.ASCII.GetBytes("game imagf"));
                Assert.Throws<InvalidDataException>(() => BridgeTree.Verify(slot, null, CancellationToken.None));
                File.Delete(Path.Combine(directory, "Game.exe"));
                Assert.Throws<InvalidDataException>(() => BridgeTree.Verify(slot, null, CancellationToken.None));
                var cancelled = new CancellationTokenSource();
                cancelled.Cancel();
                // Game.exe is still missing here, so getting a cancellation and not
                // InvalidDataException means the token is honoured before the missing file is
                // reported.
                Assert.ThrowsAny<OperationCanceledException>(() => BridgeTree.Verify(slot, null, cancelled.Token));
            }
            finally { Directory.Delete(directory, true); }
        }

        /// <summary>Collects reports as they come, unlike Progress&lt;T&gt; which posts them.</summary>
        sealed class Progress : IProgress<UpdateProgress>
        {
            readonly List<UpdateProgress> reports;
            internal Progress(List<UpdateProgress> reports) { this.reports = reports; }
            /// <summary>
            /// Adds on the calling thread, so the test can read the last report straight after
            /// Verify returns.
            /// </summary>
            public void Report(UpdateProgress value) { reports.Add(value); }
        }
    }
}
