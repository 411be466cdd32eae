/*
 * Checks for, applies and repairs launcher and game updates, and turns each outcome into an
 * UpdateStatus with a short code and a user-facing message. CheckAsync either finds a pending
 * trial to resume or downloads and verifies a signed index, and stores the result in resume, seen
 * and offered. ApplyAsync later consumes that state, so a normal apply must follow a check that
 * returned Available. One single-slot semaphore serialises all three operations: a check fails at
 * once with UP-BUSY when another operation is running, while apply and repair wait their turn.
 * Failure classifies exceptions, and any failure after the version switch has started is reported
 * as Blocked.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using GartaRio.Launcher;

namespace ObnoVo
{
    internal sealed class BridgeUpdater : ILauncherUpdate
    {
        private readonly BridgeRoot root;
        private readonly BridgeSignatures signatures;
        private readonly ActiveState running;
        private readonly string installedGame;
        private readonly string installedLauncher;
        /// <summary>
        /// Held for the whole of a check, apply or repair, so offered, resume and seen are never
        /// changed by two operations at once; each finally block releases it.
        /// </summary>
        private readonly SemaphoreSlim operation = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Last index a check accepted; a later candidate on the same channel is compared against
        /// it before it is accepted.
        /// </summary>
        private UpdateIndex seen;
        /// <summary>
        /// Raw bytes of the index that made the last check return Available; each check clears it
        /// first, and a normal apply needs it.
        /// </summary>
        private byte[] offered;
        /// <summary>
        /// Set by a check when the journal holds a trial that an apply should finish instead of
        /// starting a new download.
        /// </summary>
        private bool resume;

        internal BridgeUpdater(BridgeRoot root, BridgeSignatures signatures, BridgeSlot pair)
        {
            this.root = root;
            this.signatures = signatures;
            // Captured once as the version this process runs; CheckRunning rejects any journal
            // whose selected state differs from it.
            running = BridgeBoot.Pointer(pair.Release);
            // These hashes let a check reject an index that claims the running sequence but lists
            // different game or launcher bytes.
            installedGame = Hash.Bytes(pair.Release.EnvelopeBytes);
            installedLauncher = Hash.Bytes(pair.LauncherWire);
        }

        public string InstallationRoot { get { return root.Root; } }
        public string RecoveryNotice { get; internal set; }
        public bool RestartRequested { get; private set; }

        /// <summary>
        /// Forwards progress and records whether the Switch stage was ever reported; Switching
        /// never resets, so Run can tell a failure after the swap began from one before it.
        /// </summary>
        private sealed class Meter : IProgress<UpdateProgress>
        {
            internal IProgress<UpdateProgress> Output;
            internal bool Switching;

            public void Report(UpdateProgress value)
            {
                if (value.Stage == UpdateStage.Switch) Switching = true;
                if (Output != null) Output.Report(value);
            }
        }

        private static UpdateStatus Result(UpdateResult result, string code = null, string message = null)
        {
            return new UpdateStatus { Result = result, Code = code, Message = message, DownloadBytes = -1 };
        }

        /// <summary>
        /// Re-reads the boot journal and confirms the selected active state still matches this
        /// process; the Chinese message lets Failure show it to the user under UP-CHECK.
        /// </summary>
        private BridgeBoot CheckRunning(BridgeJournal journal)
        {
            ActiveState active;
            BridgeBoot current = journal.Boot();
            ActiveState now = BridgeEntry.Select(root, current, out active);
            if (!BridgeBoot.Same(running, now)) throw new InvalidOperationException("使用中的版本已變更。");
            return current;
        }

        public async Task<UpdateStatus> CheckAsync(CancellationToken cancel)
        {
            try
            {
                // A zero timeout makes a check return UP-BUSY at once instead of queueing behind
                // an apply or repair.
                if (!await operation.WaitAsync(0, cancel).ConfigureAwait(false))
                    return Result(UpdateResult.Unavailable, "UP-BUSY", "另一項更新或修復正在進行。請等它完成，再按「再試一次」。");
            }
            catch (OperationCanceledException) { return Result(UpdateResult.Cancelled); }
            try
            {
                return await Task.Run(async delegate()
                {
                    offered = null;
                    byte[] enrolled;
                    using (BridgeJournal journal = new BridgeJournal(root))
                    {
                        BridgeBoot boot = CheckRunning(journal);
                        // A resume needs a trial with no recorded failures whose confirmed state
                        // is the running one; the saved index must then still verify, be unpaused
                        // and carry the trial's sequence, e.g. a trial at sequence 12 with a saved
                        // index at 12.
                        resume = boot.Trial != null && boot.Failures == 0 && BridgeBoot.Same(boot.Confirmed, running);
                        if (resume)
                        {
                            try
                            {
                                UpdateIndex saved = journal.CheckIndex(signatures, journal.SavedIndex(), false);
                                resume = !saved.Paused && saved.Sequence == boot.Trial.Sequence;
                            }
                            catch (InvalidDataException) { resume = false; }
                            if (resume) return Result(UpdateResult.Available);
                        }
                        // The enrollment is read inside the journal, but the journal is disposed
                        // before the network call so it is not held open during the download.
                        enrolled = journal.Enrollment();
                    }
                    byte[] bytes = await BridgeHttp.IndexAsync(enrolled != null, cancel).ConfigureAwait(false);
                    using (BridgeJournal journal = new BridgeJournal(root))
                    {
                        // Checked again because the running version may have changed while the
                        // index was downloading.
                        BridgeBoot boot = CheckRunning(journal);
                        UpdateIndex index = journal.ObserveIndex(signatures, bytes, delegate(UpdateIndex candidate)
                        {
                            if (seen != null && candidate.Channel == seen.Channel) candidate.ComparePrevious(seen);
                            cancel.ThrowIfCancellationRequested();
                            // Rejects a rollback: with running sequence 10 and a trial at 12, a
                            // candidate at 11 throws, as does anything below 10.
                            if (candidate.Sequence < running.Sequence || (boot.Trial != null && candidate.Sequence < boot.Trial.Sequence))
                            {
                                throw new InvalidDataException();
                            }
                            if (candidate.Sequence == running.Sequence &&
                                (candidate.GameSha256 != installedGame || candidate.LauncherSha256 != installedLauncher))
                            {
                                throw new InvalidDataException("同一版本的更新清單不一致。");
                            }
                        }, () => BridgePlan.Preconditions(root));
                        seen = index;
                        // Paused is tested before the sequence, so a paused index is reported as
                        // unavailable even when it matches the running version.
                        if (index.Paused) return Result(UpdateResult.Unavailable, "UP-PAUSE", "目前暫停提供更新，請稍後重試。");
                        if (index.Sequence == running.Sequence) return Result(UpdateResult.Current);
                        // Only an index with a sequence other than the running one is kept for
                        // ApplyAsync.
                        offered = bytes;
                        return Result(UpdateResult.Available);
                    }
                }, cancel).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                if (cancel.IsCancellationRequested) return Result(UpdateResult.Cancelled);
                return RootFailure(error, UpdateResult.Unavailable);
            }
            finally { operation.Release(); }
        }

        public Task<UpdateStatus> ApplyAsync(IProgress<UpdateProgress> progress, CancellationToken cancel)
        {
            return Run(false, progress, cancel);
        }

        public Task<UpdateStatus> RepairAsync(IProgress<UpdateProgress> progress, CancellationToken cancel)
        {
            return Run(true, progress, cancel);
        }

        private async Task<UpdateStatus> Run(bool repair, IProgress<UpdateProgress> progress, CancellationToken cancel)
        {
            // Unlike a check, apply and repair wait for the operation slot, and cancellation still
            // ends the wait.
            try { await operation.WaitAsync(cancel).ConfigureAwait(false); }
            catch (OperationCanceledException) { return Result(UpdateResult.Cancelled); }
            Meter meter = new Meter { Output = progress };
            try
            {
                return await Task.Run(async delegate()
                {
                    if (repair)
                    {
                        // Repair reports Current when BridgeRepair.Run returns false.
                        if (!BridgeRepair.Run(root, signatures, meter, cancel)) return Result(UpdateResult.Current);
                    }
                    else if (resume)
                    {
                        if (!BridgeSwitch.Resume(root, signatures, meter, cancel))
                            return Result(UpdateResult.Failed, "UP-RESUME", "更新狀態已改變，請重新檢查。");
                    }
                    else
                    {
                        bool careful = false;
                        UpdateIndex index;
                        using (BridgeJournal journal = BridgeEntry.Acquire(root))
                        {
                            // Two or more recorded failures make the switch run in its careful
                            // mode.
                            careful = CheckRunning(journal).Failures >= 2;
                            // A normal apply needs offered from a check that returned Available;
                            // without it, the bare InvalidDataException ends as the generic
                            // UP-CHECK message.
                            if (offered == null) throw new InvalidDataException();
                            // The offered bytes are verified again under the acquired journal, and
                            // the journal is released before the pair is downloaded.
                            index = journal.CheckIndex(signatures, offered, false);
                        }
                        byte[][] pair = await BridgeHttp.PairAsync(index, cancel).ConfigureAwait(false);
                        cancel.ThrowIfCancellationRequested();
                        BridgeSwitch.Apply(root, signatures, offered, pair[0], pair[1], careful, meter, cancel);
                    }
                    // Once any operation reaches here, RestartRequested stays set for the rest of
                    // this object's life.
                    RestartRequested = true;
                    return Result(UpdateResult.Restart);
                }, cancel).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // Once the Switch stage was reported, even a cancellation is reported as Blocked,
                // because the switch had already begun.
                if (meter.Switching) return SwitchFailure(error);
                if (cancel.IsCancellationRequested) return Result(UpdateResult.Cancelled);
                return RootFailure(error, UpdateResult.Failed);
            }
            finally { operation.Release(); }
        }

        private UpdateStatus SwitchFailure(Exception error)
        {
            // The cause is classified first so the two codes below can reuse its message.
            UpdateStatus status = RootFailure(error, UpdateResult.Blocked);
            if (status.Code == "UP-SPACE" || status.Code == "UP-BUSY")
            {
                // These name a separate cause and tell the user exactly what to do.
                // Any other cause means the swap itself did not finish.
                return Result(UpdateResult.Blocked, "UP-STATE",
                    "版本切換未完成。" + status.Message + " 若仍無法完成，請關閉啟動器，再從原捷徑開啟。");
            }
            return Result(UpdateResult.Blocked, "UP-STATE", "切換未完成，請關閉啟動器並從捷徑重開。");
        }

        private UpdateStatus RootFailure(Exception error, UpdateResult result)
        {
            // A disk-full error is replaced by an UpdateSpaceException for the installation root,
            // so it maps to UP-SPACE.
            if (UpdateSpaceException.IsDiskFull(error)) error = new UpdateSpaceException(root, null);
            return Failure(error, result);
        }

        private static UpdateStatus Failure(Exception error, UpdateResult result)
        {
            // Takes the native code from a Win32Exception, directly or as the inner exception, and
            // otherwise the low 16 bits of HResult; for example, an IOException with HResult
            // 0x80070020 gives 32 and maps to UP-BUSY.
            Win32Exception native = error as Win32Exception ?? error.InnerException as Win32Exception;
            int code = native == null ? error.HResult & 0xFFFF : native.NativeErrorCode;
            // Type checks come before code checks, so a game-running error keeps its own message
            // under UP-BUSY.
            if (error is BridgeGameGuard.GameRunningException) return Result(result, "UP-BUSY", error.Message);
            if (error is UpdateSpaceException) return Result(result, "UP-SPACE", error.Message);
            if (error is MissingUpdateFileException) return Result(result, "UP-MISSING", "更新站缺少必要檔案，請稍後重試。");
            // The timeout case must come before the general WebException case, which would
            // otherwise report it as UP-NET.
            if (error is TimeoutException ||
                (error is WebException && ((WebException)error).Status == WebExceptionStatus.Timeout))
                return Result(result, "UP-TIMEOUT", "下載更新逾時，請稍後重試。");
            if (error is WebException) return Result(result, "UP-NET", "下載站暫時無法連線，請檢查網路後重試。");
            if (error is UnauthorizedAccessException || code == 5)
                return Result(result, "UP-ACCESS", "Windows 拒絕存取安裝資料夾裡的檔案。" +
                    "請確認你用的是原安裝帳戶，且對下方資料夾有「修改」權限，再按「再試一次」。");
            if (code == 32 || code == 33)
                return Result(result, "UP-BUSY", "安裝檔案正被使用。請關閉使用這個資料夾內檔案的程式，再按「再試一次」。");
            if (code == 225 || code == 226) return Result(result, "UP-PROTECTION", "檔案被安全軟體攔截，請查看防護紀錄。");
            // An exception thrown from code in this module whose message begins with a CJK unified
            // ideograph, U+4E00 to U+9FFF, is treated as already written for the user and is shown
            // as is.
            if (error.TargetSite != null && error.TargetSite.Module == typeof(BridgeUpdater).Module &&
                !string.IsNullOrEmpty(error.Message) && error.Message[0] >= 0x4E00 && error.Message[0] <= 0x9FFF)
                return Result(result, "UP-CHECK", error.Message);
            return Result(result, "UP-CHECK", "無法確認更新內容，請重試或下載完整安裝檔。");
        }

        public void OpenFullDownload()
        {
            // Process.Start can return null when no new process is started, hence the conditional
            // Dispose.
            Process.Start(new ProcessStartInfo("https://game-launcher.example/download/") { UseShellExecute = true })?.Dispose();
        }
    }
}
