using System;
using System.IO;
using System.Text;
using GartaRio.Launcher;
using Xunit;

namespace GartaRio.Tests
{
    /// <summary>
    /// The decisions BridgeEntry.Run takes through the boot journal.
    /// </summary>
    public class BridgeEntryTests
    {
        internal static ActiveState Pointer(long sequence, char fill = 'a')
        {
            string payload = new string(fill, 64);
            return new ActiveState { Sequence = sequence, HighestSequence = sequence, PayloadSha256 = payload,
                HighestPayloadSha256 = payload, ReleaseId = sequence + "-" + payload.Substring(0, 16) };
        }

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
        public void RestartAndCleanExitAreNotFailures()
        {
            ActiveState confirmed, trial;
            BridgeBoot boot = Trial(out confirmed, out trial);
            // 72 from the confirmed release: Run starts it again.
            Assert.True(BridgeBoot.Same(boot.Select(confirmed, null), boot.Confirmed));
            Assert.False(boot.Failed(confirmed, false, BridgeEntry.Restart));
            Assert.False(boot.Failed(trial, false, 0));
            Assert.Equal(0, boot.Failures);
        }

        [Fact]
        public void ConfirmPromotesTheRunningTrialOnly()
        {
            ActiveState confirmed, trial;
            BridgeBoot boot = Trial(out confirmed, out trial);
            Assert.Throws<InvalidDataException>(() => boot.Confirm(trial, confirmed));
            Assert.True(boot.Confirm(trial, trial));
            Assert.Same(trial, boot.Confirmed);
            Assert.Null(boot.Trial);
            Assert.False(boot.Confirm(trial, trial));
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
            // A trial that is not newer than the confirmed release is refused.
            Assert.Throws<InvalidDataException>(() => boot.Prepare(Pointer(9, 'c'), false));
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
        public void JournalRoundTripsAndRefusesMissingMembers()
        {
            ActiveState confirmed, trial;
            BridgeBoot boot = Trial(out confirmed, out trial);
            byte[] wire = Json.Write(boot);
            BridgeBoot read = Json.Read<BridgeBoot>(wire);
            read.Validate();
            Assert.True(BridgeBoot.Same(trial, read.Trial));
            Assert.Equal(wire, Json.Write(read));
            Assert.Throws<System.Runtime.Serialization.SerializationException>(
                () => Json.Read<BridgeBoot>(Encoding.UTF8.GetBytes("{\"Failures\":0}")));
        }
    }
}
