/*
 * Records which release is confirmed good and which newer release is on trial, serialized with
 * every field required. Prepare sets the trial, Select picks the release to launch, Failed counts
 * failed trial launches, and Confirm promotes the trial once it runs. Each of these validates the
 * record first, so a corrupted record throws before any decision.
 */
using System.IO;
using System.Runtime.Serialization;

namespace GartaRio.Launcher
{
    [DataContract]
    internal sealed class BridgeBoot
    {
        [DataMember(IsRequired = true)] public ActiveState Confirmed;
        [DataMember(IsRequired = true)] public ActiveState Trial;
        [DataMember(IsRequired = true)] public int Failures;
        [DataMember(IsRequired = true)] public bool GameStarted;

        /// <summary>
        /// Both must be non-null, so two nulls are not the same; the Highest fields are not
        /// compared.
        /// </summary>
        internal static bool Same(ActiveState a, ActiveState b)
        {
            return a != null && b != null && a.Sequence == b.Sequence &&
                a.PayloadSha256 == b.PayloadSha256 && a.ReleaseId == b.ReleaseId;
        }
        internal static ActiveState Pointer(VerifiedRelease release)
        {
            return new ActiveState { Sequence = release.Manifest.Sequence,
                HighestSequence = release.Manifest.Sequence,
                PayloadSha256 = release.PayloadSha256, HighestPayloadSha256 =
                    release.PayloadSha256, ReleaseId = release.Id };
        }
        internal void Validate()
        {
            BridgeSlot.ValidatePointer(Confirmed);
            // Confirmed carries no higher-sequence history, the failure count stays within 0..2,
            // and it must be zero without a trial.
            if (Confirmed.Sequence != Confirmed.HighestSequence || Failures < 0 ||
                Failures > 2 || Trial == null && Failures != 0) throw Invalid();
            if (Trial != null)
            {
                BridgeSlot.ValidatePointer(Trial);
                if (Trial.Sequence <= Confirmed.Sequence ||
                    Trial.Sequence != Trial.HighestSequence) throw Invalid();
            }
        }
        static InvalidDataException Invalid()
        {
            return new InvalidDataException("版本確認紀錄不符，請使用完整安裝檔。");
        }

        internal void Prepare(ActiveState next, bool explicitRetry)
        {
            Validate();
            BridgeSlot.ValidatePointer(next);
            // With Confirmed at 5 and Trial at 7, a next of 6 throws, a next of 7 is accepted only
            // if it is the same release, and a next of 8 replaces the trial.
            if (next.Sequence <= Confirmed.Sequence || next.Sequence != next.HighestSequence ||
                Trial != null && (next.Sequence < Trial.Sequence ||
                (next.Sequence == Trial.Sequence && !Same(next, Trial))))
                throw Invalid();
            // Preparing the same trial again keeps its failure count unless explicitRetry resets
            // it.
            if (!Same(next, Trial) || explicitRetry) Failures = 0;
            Trial = next;
        }

        internal ActiveState Select(ActiveState active, ActiveState previous)
        {
            Validate();
            if (active == null)
            {
                if (previous != null) BridgeSlot.ValidatePointer(previous);
                if (!Same(previous, Confirmed)) return Confirmed;
                return previous;
            }
            BridgeSlot.ValidatePointer(active);
            if (Same(active, Confirmed)) return Confirmed;
            if (!Same(active, Trial)) throw Invalid();
            // After two failures the confirmed release is launched instead of the trial.
            return Failures < 2 ? Trial : Confirmed;
        }

        internal bool Failed(ActiveState launched, bool imageInvalid, int exitCode)
        {
            Validate();
            if (!Same(launched, Trial) || Failures == 2 || !imageInvalid && exitCode == 0)
                return false;
            // An invalid image jumps straight to 2, so the next Select falls back at once; a
            // non-zero exit adds one.
            Failures = imageInvalid ? 2 : Failures + 1;
            return true;
        }

        internal bool Confirm(ActiveState active, ActiveState running)
        {
            // Only Confirmed, or a trial with fewer than two failures, can match running here, so
            // passing this check with running not Confirmed means the trial is being promoted.
            if (!Same(Select(active, null), running)) throw Invalid();
            if (Same(running, Confirmed)) return false;
            Confirmed = Trial; Trial = null; Failures = 0; GameStarted = false;
            return true;
        }
    }
}
