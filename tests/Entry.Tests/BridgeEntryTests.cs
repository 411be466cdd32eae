using System;
using System.IO;
using GartaRio.Launcher;
using Xunit;

namespace GartaRio.Tests
{
    /// <summary>
    /// The decisions BridgeEntry.Run takes through the boot journal.
    /// </summary>
    public class BridgeEntryTests
    {
        static ActiveState Pointer(long sequence, char fill = 'a') { return TestKey.Pointer(sequence, fill); }

        static BridgeBoot Trial(out ActiveState confirmed, out ActiveState trial)
        {
            confirmed = Pointer(10);
            trial = Pointer(11, 'b');
            var boot = new BridgeBoot { Confirmed = confirmed };
            boot.Prepare(trial, false);
            return boot;
        }

        [Fact]
        public void TrialThatExitsBadlyTwiceFallsBackToConfirmed()
        {
            ActiveState confirmed, trial;
            BridgeBoot boot = Trial(out confirmed, out trial);
            Assert.Same(trial, boot.Select(trial, null));
            Assert.True(boot.Failed(trial, false, 1));
            Assert.Same(trial, boot.Select(trial, null));
            Assert.True(boot.Failed(trial, false, 1));
            Assert.Equal(2, boot.Failures);
            Assert.Same(confirmed, boot.Select(trial, null));
            // A third failure is declined: Run returns the exit code.
            Assert.False(boot.Failed(trial, false, 1));
        }

        [Fact]
        public void BrokenTrialImageFallsBackAtOnce()
        {
            ActiveState confirmed, trial;
            BridgeBoot boot = Trial(out confirmed, out trial);
            Assert.True(boot.Failed(trial, true, 0));
            Assert.Same(confirmed, boot.Select(trial, null));
        }

        [Fact]
        public void SelectionFromPointers()
        {
            ActiveState confirmed, trial;
            BridgeBoot boot = Trial(out confirmed, out trial);
            // No active pointer: previous counts only when it is the confirmed release.
            ActiveState previous = Pointer(10);
            Assert.Same(previous, boot.Select(null, previous));
            Assert.Same(confirmed, boot.Select(null, Pointer(9, 'c')));
            // An active pointer that is neither confirmed nor trial is refused.
            Assert.Throws<InvalidDataException>(() => boot.Select(Pointer(12, 'c'), null));
        }

        [Fact]
        public void PointerIdMustBeSequenceAndHash()
        {
            ActiveState pointer = Pointer(42);
            BridgeSlot.ValidatePointer(pointer);
            pointer.ReleaseId = "42-bbbbbbbbbbbbbbbb";
            Assert.Throws<InvalidDataException>(() => BridgeSlot.ValidatePointer(pointer));
            pointer = Pointer(42);
            pointer.HighestSequence = 41;
            Assert.Throws<InvalidDataException>(() => BridgeSlot.ValidatePointer(pointer));
        }

        [Fact]
        public void EntryVerifierIsBuiltFromTheProductKeys()
        {
            // EntryMain hands this verifier to Run: a built-in policy that fails Validate would end
            // every start in U-START.
            Assert.NotNull(ObnoVo.BridgeBuild.Verifier());
        }
    }
}
