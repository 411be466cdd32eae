/*
 * Repairs an installed release in place. Run takes the journal, confirms that the selected release
 * pointer matches both the confirmed boot record and this root's slot, and keeps the version
 * folder locked throughout. Scan compares each manifest file on disk against the manifest and
 * collects the missing or mismatched ones into a plan. When the plan is non-empty, Run stages
 * content under an id derived from the payload hash and downloads it. Restore then prepares and
 * verifies every staged file before Replace renames each one into the tree through a handle that
 * was just checked. Finally the slot's game is pinned, and the pointer is saved if no active state
 * was found.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
    static class BridgeRepair
    {
        /// <summary>
        /// Imported directly so Replace controls the exact access, share and flag bits used to open
        /// the staged file.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFileW(string path, uint access, uint share,
            IntPtr security, uint mode, uint flags, IntPtr template);

        static void Report(IProgress<UpdateProgress> progress, UpdateStage stage,
            int done, int total)
        {
            // Progress is optional; the re-scan callback in Run passes null.
            if (progress == null) return;
            progress.Report(new UpdateProgress { Stage = stage, Completed = done, Total = total });
        }

        internal static BridgePlan Scan(BridgeSlot slot, IProgress<UpdateProgress> progress,
            CancellationToken token)
        {
            var planned = new List<ReleaseFile>();
            var files = slot.Release.Manifest.Files;
            // One 128 KiB buffer is shared by every content comparison in the loop.
            var buffer = new byte[128 * 1024];
            var sw = Stopwatch.StartNew();
            using (var access = new VerifiedFileScope(slot.GameDirectory))
            {
                for (var i = 0; i < files.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var file = files[i];
                    // Reports at most once per 200 ms, and the count is the number of files
                    // finished before this one, so the first report can read 0 of N.
                    if (sw.ElapsedMilliseconds >= 200)
                    {
                        Report(progress, UpdateStage.Verify, i, files.Count);
                        sw.Restart();
                    }

                    // A file absent from the game directory needs no comparison and is planned for
                    // restore straight away.
                    if (!BridgeStaging.Exists(SafePaths.Under(slot.GameDirectory, file.Path)))
                    {
                        planned.Add(file);
                        continue;
                    }
                    using (var read = access.OpenRead(file.Path))
                    {
                        // Player-state files are never content-compared or planned here; they only
                        // have to be non-empty and at most 2097152 bytes (2 MiB), otherwise the
                        // whole scan aborts.
                        if (file.MutablePlayerState)
                        {
                            if (read.Length == 0 || read.Length > 2097152)
                                throw new InvalidDataException("玩家設定異常，請先備份設定再聯絡客服。");
                            continue;
                        }
                        // Any other present file is planned only if its content does not match the
                        // manifest entry.
                        if (!BridgeStaging.Matches(read, file, token, buffer)) planned.Add(file);
                    }
                }
            }
            return new BridgePlan(planned);
        }

        // Keep the destination folders open while replacing their names
        internal static void Replace(BridgeRoot root, string tree, ReleaseFile file, string replacement)
        {
            // Each parent folder of the target stays locked until the finally block, so none of
            // them can be replaced between the checks below and the rename.
            var target = SafePaths.Under(tree, file.Path);
            var folders = new List<SafeFileHandle>();
            try
            {
                var current = tree;
                var parts = file.Path.Split('/');
                // The last segment is the file name, so only folders are walked; for example
                // data/maps/a.pak creates, if needed, and locks tree/data, then tree/data/maps.
                for (var i = 0; i < parts.Length - 1; i++)
                {
                    current = Path.Combine(current, parts[i]);
                    if (!BridgeStaging.Exists(current)) Directory.CreateDirectory(current);
                    folders.Add(root.LockFolder(current, true));
                }

                // Opens the file for read plus delete access (the rename goes through this
                // handle), lets others only read, requires it to exist, and opens a reparse point
                // itself rather than what it points to.
                using (var handle = CreateFileW(replacement, 0x80000000u | 0x00010000u, 1u,
                    IntPtr.Zero, 3u, 0x00200000u, IntPtr.Zero))
                {
                    if (handle.IsInvalid)
                        throw new IOException("無法開啟修復檔案。", new Win32Exception(Marshal.GetLastWin32Error()));
                    using (var held = new FileStream(handle, FileAccess.Read))
                    {
                        // Identity, content, root validity and the target's reparse state are all
                        // checked while this handle is held, immediately before renaming it, so
                        // the bytes that passed the hash are the ones moved.
                        root.FileIdentity(held);
                        if (!BridgeStaging.Matches(held, file, CancellationToken.None))
                            throw new InvalidDataException("修復內容不符。");
                        root.Validate();
                        SafePaths.NoReparse(target);
                        BridgeJournal.Rename(handle, target, !file.MutablePlayerState);
                    }
                }
            }
            finally { foreach (var h in folders) h.Dispose(); }
        }

        /// <summary>
        /// Works in two passes: every planned file is staged and re-verified first, and only when
        /// all pass does the second pass replace files in the tree, so a bad staged file fails
        /// before the tree changes.
        /// </summary>
        internal static void Restore(BridgeRoot root, BridgeStaging stage, string tree,
            BridgePlan plan, IProgress<UpdateProgress> progress, CancellationToken token)
        {
            var prepared = 0;
            foreach (var item in plan.Items)
            {
                token.ThrowIfCancellationRequested();
                var file = item.File;
                var target = stage.Target(false, file.Path);
                // A target left by an earlier attempt is reused, but it is still re-verified
                // below.
                if (!BridgeStaging.Exists(target))
                {
                    // Staged content comes from the object store, keyed by the file's SHA-256;
                    // player-state files get their own written copy, while other files are linked
                    // to the stored object.
                    var source = Path.Combine(stage.Objects, file.Sha256);
                    if (file.MutablePlayerState)
                        using (var input = root.ReadLeaf(source, false))
                            stage.WriteNew(target, output => input.CopyTo(output));
                    else
                        stage.Link(source, target);
                }
                using (var check = root.ReadLeaf(target, false))
                    if (!BridgeStaging.Matches(check, file, token)) throw new InvalidDataException("修復檔案不符。");
                Report(progress, UpdateStage.Prepare, ++prepared, plan.Items.Count);
            }
            // This is the last cancellation point: the replacement loop takes no token, so once it
            // starts it runs to the end or throws.
            token.ThrowIfCancellationRequested();
            Report(progress, UpdateStage.Switch, 0, plan.Items.Count);
            foreach (var item in plan.Items) Replace(root, tree, item.File, stage.Target(false, item.File.Path));
        }

        /// <summary>
        /// Returns false only when nothing needed repair and an active state already exists; in
        /// every other case it repairs as needed and returns true.
        /// </summary>
        internal static bool Run(BridgeRoot root, BridgeSignatures signatures,
            IProgress<UpdateProgress> progress, CancellationToken token)
        {
            using (var journal = BridgeEntry.Acquire(root))
            {
                var boot = journal.Boot();
                ActiveState active;
                var pointer = BridgeEntry.Select(root, boot, out active);
                // Refuses to continue if the selected release changed since boot or belongs to a
                // different slot than this root.
                if (!BridgeBoot.Same(pointer, boot.Confirmed) || pointer.ReleaseId != root.Slot)
                    throw new InvalidOperationException("版本已變更，請重開啟動器。");
                BridgePlan.Preconditions(root);
                var tree = Path.Combine(root.Store, "versions", pointer.ReleaseId);
                // The version folder stays locked, and its envelope file stays open, for the whole
                // repair including the final pin.
                using (var treeHandle = root.LockFolder(tree, true))
                using (root.ReadLeaf(Path.Combine(tree, ".release-envelope.json"), false))
                {
                    string entryHash;
                    BridgePlan plan;
                    // The slot is disposed right after the scan and reopened later for the pin.
                    using (var slot = BridgeSlot.Open(root, pointer, signatures))
                    {
                        entryHash = slot.EntryHash;
                        plan = Scan(slot, progress, token);
                    }
                    if (plan.Items.Count == 0 && active != null) return false;
                    if (plan.Items.Count > 0)
                    {
                        // The staging id depends only on the payload hash: it is the hash of the
                        // ASCII text repair| followed by PayloadSha256, so retries for the same
                        // release reuse the same id.
                        var id = Hash.Bytes(Encoding.ASCII.GetBytes("repair|" + pointer.PayloadSha256));
                        new BridgeRetire(root).BeforeSpace(journal, signatures, entryHash, id, token);
                        BridgeFetch.CheckSpace(root, plan, id, token);
                        // WriteStage receives the staging work plus a second callback that
                        // re-scans without progress and yields 0 when nothing is left to repair,
                        // or else the CheckSpace result for what remains.
                        UpdateSpaceException.WriteStage(root, () =>
                        {
                            using (var stage = new BridgeStaging(root, id))
                            {
                                BridgeFetch.Download(root, stage, plan, progress, token);
                                // Preconditions are checked again after the download, just before
                                // any file in the tree is touched.
                                BridgePlan.Preconditions(root);
                                Restore(root, stage, tree, plan, progress, token);
                            }
                        }, () =>
                        {
                            using (var slot = BridgeSlot.Open(root, pointer, signatures))
                            {
                                var repairing = Scan(slot, null, token);
                                return repairing.Items.Count == 0
                                    ? 0 : BridgeFetch.CheckSpace(root, repairing, id, token);
                            }
                        }, token);
                    }
                    using (var slot = BridgeSlot.Open(root, pointer, signatures))
                    {
                        slot.PinGame();
                        // The pointer is written only when no active state was found, after a
                        // single-step Switch report.
                        if (active == null)
                        {
                            Report(progress, UpdateStage.Switch, 0, 1);
                            journal.SavePointer(pointer, false);
                        }
                    }
                    return true;
                }
            }
        }
    }
}
