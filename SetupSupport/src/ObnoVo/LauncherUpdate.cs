/*
 * Declares the launcher update contract: a check, apply and repair operation, each asynchronous
 * and cancellable, plus a way to open the full download. It also defines the result and stage
 * values; SetupExtract implements the IProgress<UpdateProgress> side to print progress.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoVo
{
    internal interface ILauncherUpdate
    {
        string InstallationRoot { get; }
        string RecoveryNotice { get; }
        Task<UpdateStatus> CheckAsync(CancellationToken cancel);
        Task<UpdateStatus> ApplyAsync(
            IProgress<UpdateProgress> progress,
            CancellationToken cancel);
        Task<UpdateStatus> RepairAsync(
            IProgress<UpdateProgress> progress,
            CancellationToken cancel);
        void OpenFullDownload();
    }

    internal enum UpdateResult
    {
        Current,
        Available,
        Unavailable,
        Failed,
        Cancelled,
        Restart,
        Blocked
    }

    internal enum UpdateStage
    {
        Download,
        Prepare,
        Verify,
        Switch
    }
}
