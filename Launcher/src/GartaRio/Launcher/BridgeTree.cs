using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ObnoVo;

namespace GartaRio.Launcher
{
    /// <summary>
    /// Checks a whole game slot against its signed manifest before a switch or an install commits
    /// it: every listed file is present and matches, and the tree holds nothing else. Folders the
    /// manifest does not list go to runtime when one is given (the game's own cache and log
    /// folders in a slot that already existed); without it they fail the check.
    /// </summary>
    static class BridgeTree
    {
        static void Report(IProgress<UpdateProgress> progress, int done, int total)
        {
            if (progress == null) return;
            progress.Report(new UpdateProgress { Stage = UpdateStage.Verify, Completed = done, Total = total });
        }

        static InvalidDataException Invalid()
        {
            return new InvalidDataException("新版檔案未通過檢查，請再試一次或下載完整安裝檔。");
        }

        internal static void Verify(BridgeSlot slot, IProgress<UpdateProgress> progress,
            CancellationToken token, Action<string> runtime = null)
        {
            // The repair scan hashes every listed file; anything it would repair fails the check.
            if (BridgeRepair.Scan(slot, progress, token).Items.Count != 0) throw Invalid();
            var files = slot.Release.Manifest.Files;
            Report(progress, files.Count, files.Count);
            string top = Path.GetFullPath(slot.GameDirectory).TrimEnd(Path.DirectorySeparatorChar);
            var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Path.Combine(top, BridgeSlot.GameEnvelope)
            };
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ReleaseFile file in files)
            {
                var path = SafePaths.Under(top, file.Path);
                listed.Add(path);
                for (var parent = Path.GetDirectoryName(path); parent.Length > top.Length;
                    parent = Path.GetDirectoryName(parent))
                    folders.Add(parent);
            }
            Walk(top, listed, folders, runtime, token);
        }

        static void Walk(string directory, HashSet<string> listed, HashSet<string> folders,
            Action<string> runtime, CancellationToken token)
        {
            foreach (string child in Directory.EnumerateFileSystemEntries(directory))
            {
                token.ThrowIfCancellationRequested();
                FileAttributes attributes = File.GetAttributes(child);
                // A link anywhere in the tree fails, whatever it points at.
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw Invalid();
                if ((attributes & FileAttributes.Directory) == 0)
                {
                    if (!listed.Contains(child)) throw Invalid();
                }
                else if (folders.Contains(child)) Walk(child, listed, folders, runtime, token);
                else if (runtime != null) runtime(child);
                else throw Invalid();
            }
        }
    }
}
