/*
 * Decides whether the game from this installation is still running and switches the installation
 * to a new verified release. BridgeGameGuard finds each process named Game, resolves its
 * executable's folder through the kernel's final path, and walks up to the installation root. It
 * then compares that root's volume serial and file index against the stored identity. BridgeSwitch
 * runs under the journal returned by BridgeEntry.Acquire. Apply checks the release and the free
 * space, downloads and assembles a staged slot, verifies it again and commits it. Resume commits a
 * trial slot that was recorded earlier but never switched to.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using ObnoVo;

namespace GartaRio.Launcher
{
    static class BridgeGameGuard
    {
        internal sealed class GameRunningException : IOException
        {
            internal GameRunningException()
                : base("這份亂世代仍在執行。請從遊戲內正常離開所有由這個資料夾開啟的遊戲視窗，再按「再試一次」。")
            {
            }
        }

        const string Unknown = "無法確認這份亂世代是否仍在執行。請先從這份安裝開啟的遊戲正常離開，再按「再試一次」。";

        /// <summary>
        /// Laid out like Win32 BY_HANDLE_FILE_INFORMATION, so Volume is the volume serial number
        /// and High and Low are the two halves of the file index.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Info
        {
            public uint Attr, C1, C2, A1, A2, W1, W2, Volume;
            public uint S1, S2, Links, High, Low;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern SafeFileHandle OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll")]
        static extern bool GetExitCodeProcess(SafeFileHandle process, out uint status);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageNameW(
            SafeFileHandle process, uint flags, StringBuilder path, ref int length);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFileW(
            string path, uint access, uint share, IntPtr security,
            uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern uint GetFinalPathNameByHandleW(
            SafeFileHandle handle, StringBuilder path, uint length, uint flags);

        [DllImport("kernel32.dll")]
        static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Info info);

        /// <summary>
        /// Throws GameRunningException as soon as one Game process resolves to this installation.
        /// Other Game processes are ignored. Every Process object is disposed even when the loop
        /// throws.
        /// </summary>
        internal static void EnsureStopped(BridgeRoot root)
        {
            root.Validate();
            var processes = Process.GetProcessesByName("Game");
            try
            {
                foreach (var process in processes)
                    if (IsRunning(process.Id, root.Identity))
                        throw new GameRunningException();
            }
            finally
            {
                foreach (var process in processes) process.Dispose();
            }
        }

        /// <summary>
        /// Returns true only when the process image resolves to the installation named by identity.
        /// If the outcome cannot be determined, it throws IOException with the Unknown message
        /// instead of answering false.
        /// </summary>
        internal static bool IsRunning(int pid, string identity)
        {
            using (var process = OpenProcess(0x1000, false, pid))
            {
                // Read right after OpenProcess, before any other call can overwrite the thread's
                // last error.
                int error = Marshal.GetLastWin32Error();
                if (process.IsInvalid)
                {
                    // ERROR_INVALID_PARAMETER for a positive pid means no such process exists any
                    // more, so it cannot be running. Any other failure, such as access denied, is
                    // reported as unknown.
                    if (error == 87 && pid > 0) return false;
                    throw new IOException(Unknown);
                }
                try
                {
                    var name = new StringBuilder(0x8000);
                    int length = name.Capacity;
                    // Flag 1 requests the native \Device\... form that DirectoryHandle expects. If
                    // the returned length fills the buffer, the name may have been cut off, so the
                    // call counts as failed.
                    if (!QueryFullProcessImageNameW(process, 1, name, ref length)
                        || length == 0 || length >= name.Capacity)
                        throw new IOException(Unknown);
                    return SameInstallation(name.ToString(), identity);
                }
                catch (IOException)
                {
                    // A failed lookup counts only if the process is gone. If the exit code cannot
                    // be read, or is STILL_ACTIVE (259), the process is treated as possibly alive
                    // and the error is rethrown.
                    if (!GetExitCodeProcess(process, out var status) || status == 259)
                        throw;
                    return false;
                }
            }
        }

        /// <summary>
        /// Accepts only native device paths and opens them through the \\?\GLOBALROOT prefix with a
        /// trailing backslash. It requests attribute-read access with all share modes,
        /// OPEN_EXISTING, and FILE_FLAG_BACKUP_SEMANTICS, which a directory needs. An invalid
        /// handle is returned to the caller, not thrown.
        /// </summary>
        static SafeFileHandle DirectoryHandle(string path)
        {
            if (!path.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase))
                throw new IOException(Unknown);
            return CreateFileW(
                @"\\?\GLOBALROOT" + path + "\\",
                0x80, 0x07, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);
        }

        static bool SameInstallation(string image, string identity)
        {
            const string suffix = @"\Game.exe";
            if (!image.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return false;
            string folder = image.Substring(0, image.Length - suffix.Length);
            using (var folderHandle = DirectoryHandle(folder))
            {
                var final = new StringBuilder(0x8000);
                // Flag 2 asks for the NT volume name, so the result again starts with \Device\ and
                // can be passed back to DirectoryHandle. Links in the path are resolved before the
                // parent checks.
                uint n = GetFinalPathNameByHandleW(folderHandle, final, (uint)final.Capacity, 2);
                if (folderHandle.IsInvalid || n == 0 || n >= final.Capacity)
                    throw new IOException(Unknown);
                string path = final.ToString().TrimEnd('\\');
                int slash = path.LastIndexOf('\\');
                if (slash < 0) throw new IOException(Unknown);
                string parent = path.Substring(0, slash);
                string versionsSuffix = @"\client\compat\versions";
                // The executable's folder must sit directly inside client\compat\versions. Any
                // other layout is a different program and counts as not matching.
                if (!parent.EndsWith(versionsSuffix, StringComparison.OrdinalIgnoreCase)) return false;

                string root = parent.Substring(0, parent.Length - versionsSuffix.Length);
                using (var rootHandle = DirectoryHandle(root))
                {
                    // The root must be a directory that is not a reparse point and must have a
                    // nonzero file index. Otherwise the identity cannot be trusted to compare, and
                    // the check throws.
                    if (rootHandle.IsInvalid || !GetFileInformationByHandle(rootHandle, out Info info)
                        || (info.Attr & (0x10 | 0x400)) != 0x10
                        || (info.High | info.Low) == 0)
                        throw new IOException(Unknown);
                    // Builds 24 hex digits. For example, volume 1A2B3C4D with index High 1 and Low
                    // 2A gives "1A2B3C4D000000010000002A".
                    string current = info.Volume.ToString("X8")
                        + info.High.ToString("X8") + info.Low.ToString("X8");
                    return identity == current;
                }
            }
        }
    }

    static class BridgeSwitch
    {
        static void Report(IProgress<UpdateProgress> progress, UpdateStage stage, long done, long total)
        {
            if (progress != null) progress.Report(
                new UpdateProgress { Stage = stage, Completed = done, Total = total });
        }

        /// <summary>
        /// Writes the signed envelope next to the staged launcher or game tree. If a resumed run
        /// already left one, its contents must equal bytes exactly, and the file is not rewritten.
        /// </summary>
        static void Envelope(BridgeRoot root, BridgeStaging stage, bool launcher, byte[] bytes)
        {
            string path = stage.Target(
                launcher, launcher ? ".launcher-envelope.json" : ".release-envelope.json");
            if (BridgeStaging.Exists(path))
            {
                using (var existing = root.ReadLeaf(path, false))
                    if (!BridgeRoot.ReadBounded(existing, bytes.Length).SequenceEqual(bytes))
                        throw new InvalidDataException("暫存的簽章清單不符。");
                return;
            }
            stage.WriteNew(path, s => s.Write(bytes, 0, bytes.Length));
        }

        /// <summary>
        /// Builds the staged tree from plan.Items. Targets that already exist are skipped, so an
        /// interrupted run can continue where it stopped.
        /// </summary>
        internal static void Assemble(BridgeRoot root, BridgeStaging stage,
            BridgePlan plan, VerifiedRelease next, byte[] launcherWire,
            IProgress<UpdateProgress> progress, CancellationToken token)
        {
            var timer = Stopwatch.StartNew();
            int done = 0;
            Report(progress, UpdateStage.Prepare, 0, plan.Items.Count);
            foreach (var item in plan.Items)
            {
                token.ThrowIfCancellationRequested();
                var file = item.File;
                string path = stage.Target(item.Launcher, file.Path);
                if (!BridgeStaging.Exists(path))
                {
                    // Uses a local file when the plan gives one. Otherwise it uses the downloaded
                    // object, which is named by its SHA-256 under stage.Objects.
                    string source = item.Local ?? Path.Combine(stage.Objects, file.Sha256);
                    // Player-editable files are copied, not linked, so edits in the new slot
                    // cannot change the source. A downloaded default is capped at 2 MiB and must
                    // match its manifest hash.
                    if (file.MutablePlayerState)
                    {
                        using (var src = root.ReadLeaf(source, false))
                        {
                            var bytes = item.Local != null
                                ? root.ReadSetting(src)
                                : BridgeRoot.ReadBounded(src, 2 * 1024 * 1024);
                            if (item.Local == null && Hash.Bytes(bytes) != file.Sha256)
                                throw new InvalidDataException("預設設定檔不符。");
                            stage.WriteNew(path, s => s.Write(bytes, 0, bytes.Length));
                        }
                    }
                    else stage.Link(source, path);
                }
                done++;
                // Progress is reported at most about once every 200 ms. A final report after the
                // loop always shows the finished count.
                if (timer.ElapsedMilliseconds >= 200)
                {
                    Report(progress, UpdateStage.Prepare, done, plan.Items.Count);
                    timer.Restart();
                }
            }
            // Each side gets its envelope before Place. A side that the plan marks as already
            // placed is left as it is.
            if (!plan.LauncherPlaced)
            {
                Envelope(root, stage, true, launcherWire);
                stage.Place(true, next.Id, token);
            }
            if (!plan.GamePlaced)
            {
                Envelope(root, stage, false, next.EnvelopeBytes);
                stage.Place(false, next.Id, token);
            }
            Report(progress, UpdateStage.Prepare, done, plan.Items.Count);
        }

        /// <summary>
        /// Copies the current slot's player-editable files that exist into the journal for the next
        /// release. Missing files are skipped.
        /// </summary>
        static void RefreshSettings(
            BridgeRoot root, BridgeJournal journal, BridgeSlot current, VerifiedRelease next)
        {
            foreach (var file in next.Manifest.Files.Where(f => f.MutablePlayerState))
            {
                string path = SafePaths.Under(current.GameDirectory, file.Path);
                if (!BridgeStaging.Exists(path)) continue;
                using (var stream = root.ReadLeaf(path, false))
                    journal.CarrySetting(next, file, root.ReadSetting(stream));
            }
        }

        internal static void Apply(BridgeRoot root, BridgeSignatures verifier,
            byte[] indexWire, byte[] gameWire, byte[] launcherWire, bool retry,
            IProgress<UpdateProgress> progress, CancellationToken token)
        {
            // Everything below runs while holding the journal returned by Acquire. If the slot
            // this launcher was opened from is no longer the confirmed active one, the update
            // stops.
            using (var journal = BridgeEntry.Acquire(root))
            {
                var boot = journal.Boot();
                var active = BridgeEntry.Select(root, boot, out _);
                if (root.Slot != active.ReleaseId || !BridgeBoot.Same(active, boot.Confirmed))
                    throw new InvalidOperationException("使用中的版本已變更，請重新開啟啟動器。");
                UpdateIndex index;
                ActiveState nextPointer;
                BridgeSlot next;
                using (var current = BridgeSlot.Open(root, active, verifier))
                {
                    index = journal.CheckIndex(verifier, indexWire, false);
                    var release = verifier.Candidate(index, gameWire, launcherWire,
                        current.EntryHash, DateTime.UtcNow, out var launcher);
                    nextPointer = BridgeBoot.Pointer(release);
                    boot.Prepare(nextPointer, retry);
                    // After two recorded failed trials of the new version, a new attempt is
                    // refused here.
                    if (boot.Failures >= 2)
                        throw new InvalidOperationException("新版尚未啟動成功，請按重試。");
                    BridgePlan.Preconditions(root);
                    var plan = new BridgePlan(root, current, release, launcher, token);

                    var retire = new BridgeRetire(root);
                    // Old data is retired before the space check, so that the freed space counts.
                    retire.BeforeSpace(journal, verifier, current.EntryHash, release.PayloadSha256, token);
                    BridgeFetch.CheckSpace(root, plan, release.PayloadSha256, token);
                    token.ThrowIfCancellationRequested();
                    journal.CheckIndex(verifier, indexWire, true);
                    // The download and assembly run inside WriteStage. The second callback repeats
                    // the space check with a freshly built plan.
                    UpdateSpaceException.WriteStage(root, () =>
                    {
                        using (var stage = new BridgeStaging(root, release.PayloadSha256))
                        {
                            BridgeFetch.Download(root, stage, plan, progress, token);
                            Assemble(root, stage, plan, release, launcherWire, progress, token);
                        }
                    }, () => BridgeFetch.CheckSpace(root,
                        new BridgePlan(root, current, release, launcher, token),
                        release.PayloadSha256, token), token);
                    // A game tree placed by an earlier run is opened once here, which checks it
                    // before settings are carried over.
                    if (plan.GamePlaced)
                        using (BridgeSlot.Open(root, nextPointer, verifier)) { }

                    RefreshSettings(root, journal, current, release);
                    next = BridgeSlot.Open(root, nextPointer, verifier);
                    using (next)
                    {
                        // The slot on disk must carry exactly the launcher and game envelopes that
                        // were verified from the wires passed in.
                        if (!next.LauncherWire.SequenceEqual(launcherWire)
                            || !next.Release.EnvelopeBytes.SequenceEqual(gameWire))
                            throw new InvalidDataException("新版清單與索引不符。");
                        BridgeTree.Verify(next, progress, token);
                        journal.CheckIndex(verifier, indexWire, false);
                        current.ValidateNamespace();
                        next.ValidateNamespace();
                        BridgePlan.Preconditions(root);
                        token.ThrowIfCancellationRequested();
                        Report(progress, UpdateStage.Switch, 0, 1);
                        Commit(root, journal, boot);
                    }
                }
            }
        }

        /// <summary>
        /// Requires a trial pointer and fewer than two failures. The confirmed pointer is saved
        /// first, then the boot record, then the trial pointer. The pointer written last is read
        /// back, and if it does not match the trial, the switch counts as incomplete.
        /// </summary>
        internal static void Commit(BridgeRoot root, BridgeJournal journal, BridgeBoot boot)
        {
            if (boot.Trial == null || boot.Failures >= 2)
                throw new InvalidDataException();
            journal.SavePointer(boot.Confirmed, true);
            journal.SaveBoot(boot);
            journal.SavePointer(boot.Trial, false);
            if (!BridgeBoot.Same(BridgeSlot.Pointer(root, false), boot.Trial))
                throw new InvalidDataException("更新切換未完成，請重開啟動器。");
        }

        /// <summary>
        /// Returns false when nothing is pending: there is no trial, a failure is already counted,
        /// or the selected slot is not the confirmed one. Otherwise it checks the trial again
        /// against the saved index and the confirmed entry hash, verifies its tree, and commits.
        /// </summary>
        internal static bool Resume(BridgeRoot root, BridgeSignatures verifier,
            IProgress<UpdateProgress> progress, CancellationToken token)
        {
            using (var journal = BridgeEntry.Acquire(root))
            {
                var boot = journal.Boot();
                var current = BridgeEntry.Select(root, boot, out _);
                if (boot.Trial == null || boot.Failures != 0
                    || !BridgeBoot.Same(current, boot.Confirmed))
                    return false;
                if (root.Slot != current.ReleaseId)
                    throw new InvalidDataException();
                BridgePlan.Preconditions(root);
                using (var confirmed = BridgeSlot.Open(root, current, verifier))
                using (var trial = BridgeSlot.Open(root, boot.Trial, verifier))
                {
                    var index = journal.CheckIndex(verifier, journal.SavedIndex(), false);
                    verifier.Candidate(index, trial.Release.EnvelopeBytes,
                        trial.LauncherWire, confirmed.EntryHash, DateTime.UtcNow, out _);
                    BridgeTree.Verify(trial, progress, token);
                    BridgePlan.Preconditions(root);
                    token.ThrowIfCancellationRequested();
                    Report(progress, UpdateStage.Switch, 0, 1);
                    Commit(root, journal, boot);
                    return true;
                }
            }
        }
    }
}
