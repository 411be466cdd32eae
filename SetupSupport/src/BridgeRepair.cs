/*
 * Repairs the game files of the currently confirmed release. Run takes the journal, checks that
 * the active state still matches the boot record and root.Slot, checks preconditions, and pins the
 * release folder. Scan then hashes every manifest file into a plan of damaged ones. The damaged
 * files are downloaded into a staging area named after the payload hash. Preconditions are checked
 * again, and Restore prepares and verifies every file before Replace moves any of them into the
 * release tree. Finally the slot is reopened to pin the game, and the active pointer is written if
 * none existed.
 */
using System;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using ObnoVo;

namespace GartaRio.Launcher;

internal static class BridgeRepair
{
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);
    /// <summary>
    /// A null progress sink is ignored.
    /// </summary>
    static void Report(IProgress<UpdateProgress> progress, UpdateStage stage, int done, int total)
    { if (progress!=null) progress.Report(new UpdateProgress{Stage=stage,Completed=done,Total=total}); }
    internal static BridgePlan Scan(BridgeSlot slot, IProgress<UpdateProgress> progress, CancellationToken token)
    {
        var damaged = new List<ReleaseFile>();
        var files = slot.Release.Manifest.Files;
        // A single 128 KB buffer is reused for hashing every file.
        byte[] buffer = new byte[128*1024];
        var timer=Stopwatch.StartNew();
        using (VerifiedFileScope scope=new VerifiedFileScope(slot.GameDirectory))
        {
        for (int index=0; index<files.Count; index=checked(index+1))
        {
            token.ThrowIfCancellationRequested(); ReleaseFile file=files[index];
            // Progress is reported at most every 200 ms. Completed counts the files already
            // checked.
            if (timer.ElapsedMilliseconds >= 200) { Report(progress, UpdateStage.Verify, index, files.Count); timer.Restart(); }
            string path=SafePaths.Under(slot.GameDirectory,file.Path);
            // A missing file counts as damaged.
            if (!BridgeStaging.Exists(path))
            { damaged.Add(file); continue; }
            using (var input=scope.OpenRead(file.Path))
                if (file.MutablePlayerState)
                    { if (input.Length<=0||input.Length>2*1024*1024) throw new InvalidDataException("玩家設定異常，請先備份設定再聯絡客服。"); }
                else if (!BridgeStaging.Matches(input,file,token,buffer)) damaged.Add(file);
        }
        }
        return new BridgePlan(damaged);
    }
    internal static void Replace(BridgeRoot root, string tree, ReleaseFile file, string replacement)
    {
        // Parent folder handles stay open until the rename is done.
        string path=SafePaths.Under(tree,file.Path); var parents=new List<SafeFileHandle>();
        try
        {
            string walk=tree; string[] parts=file.Path.Split('/');
            // For "a/b/c.txt" this creates, if needed, and locks tree\a and then tree\a\b.
            for (int i=0;i<parts.Length-1;i++)
            { walk=Path.Combine(walk,parts[i]); if (!BridgeStaging.Exists(walk)) Directory.CreateDirectory(walk); parents.Add(root.LockFolder(walk,true)); }
            // Requests read and delete access, shares only reading, and opens the file itself even
            // if it is a reparse point. The same handle is later passed to BridgeJournal.Rename.
            using (SafeFileHandle source=CreateFileW(replacement,0x80000000u|0x00010000u,1,IntPtr.Zero,3,0x00200000,IntPtr.Zero))
            {
                if (source.IsInvalid) throw new IOException("無法開啟修復檔案。",new Win32Exception(Marshal.GetLastWin32Error()));
                using (FileStream input=new FileStream(source,FileAccess.Read))
                {
                    root.FileIdentity(input);
                    // The content is verified through the handle that is renamed, so the bytes
                    // checked are the bytes moved.
                    if (!BridgeStaging.Matches(input,file,CancellationToken.None)) throw new InvalidDataException("修復內容不符。");
                    root.Validate();
                    // The root and path checks run again immediately before the rename.
                    SafePaths.NoReparse(path);
                    BridgeJournal.Rename(source,path,!file.MutablePlayerState);
                }
            }
        }
        finally { foreach (SafeFileHandle handle in parents) handle.Dispose(); }
    }
    /// <summary>
    /// Works in two passes. Every staged file is prepared and verified first, so a bad download
    /// throws before any live file is replaced.
    /// </summary>
    internal static void Restore(BridgeRoot root, BridgeStaging stage, string tree, BridgePlan plan, IProgress<UpdateProgress> progress, CancellationToken token)
    {
        int count=0;
        foreach (BridgePlan.Item item in plan.Items)
        {
            token.ThrowIfCancellationRequested();
            ReleaseFile file=item.File; string target=stage.Target(false,file.Path);
            // A target left over from an earlier run is reused, but it is still verified below.
            if (!BridgeStaging.Exists(target))
            {
                string cache=Path.Combine(stage.Objects,file.Sha256);
                if (file.MutablePlayerState)
                using (FileStream input=root.ReadLeaf(cache,false)) stage.WriteNew(target,output=>input.CopyTo(output));
                else stage.Link(cache,target);
            }
            using (FileStream input=root.ReadLeaf(target,false)) if (!BridgeStaging.Matches(input,file,token)) throw new InvalidDataException("修復檔案不符。");
            Report(progress,UpdateStage.Prepare,++count,plan.Items.Count);
        }
        // This is the last cancellation point. The replace loop runs to the end once it starts.
        token.ThrowIfCancellationRequested(); Report(progress,UpdateStage.Switch,0,plan.Items.Count);
        foreach (BridgePlan.Item item in plan.Items) Replace(root,tree,item.File,stage.Target(false,item.File.Path));
    }
    internal static bool Run(BridgeRoot root, BridgeSignatures signatures, IProgress<UpdateProgress> progress, CancellationToken token)
    {
        using (BridgeJournal journal=BridgeEntry.Acquire(root))
        {
        BridgeBoot boot=journal.Boot(); ActiveState active;
        ActiveState state=BridgeEntry.Select(root,boot,out active);
        // Repair runs only on the confirmed release that this root's slot names.
        if (!BridgeBoot.Same(state,boot.Confirmed) || state.ReleaseId!=root.Slot) throw new InvalidOperationException("版本已變更，請重開啟動器。");
        BridgePlan.Preconditions(root); string release=Path.Combine(root.Store,"versions",state.ReleaseId);
        // The release folder stays locked, and its envelope file stays open, for the whole repair.
        using (SafeFileHandle pin=root.LockFolder(release,true))
        using (var proof=root.ReadLeaf(Path.Combine(release,".release-envelope.json"),false))
        {
        // The slot is closed after scanning, before any download starts.
        BridgeSlot slot; BridgePlan plan; using (slot=BridgeSlot.Open(root,state,signatures)) plan=Scan(slot,progress,token);
        // Nothing damaged and an active pointer present: returns false because nothing changed.
        if (plan.Items.Count==0 && active!=null) return false;
        if (plan.Items.Count>0)
        {
            // The staging id depends only on the payload hash, so repeating a repair of the same
            // release uses the same staging id.
            string id=Hash.Bytes(Encoding.ASCII.GetBytes("repair|"+state.PayloadSha256)); BridgeFetch.CheckSpace(root,plan,id,token);
            // Preconditions are checked again after the download, just before files are replaced.
            using (BridgeStaging stage=new BridgeStaging(root,id)) { BridgeFetch.Download(root,stage,plan,progress,token); BridgePlan.Preconditions(root); Restore(root,stage,release,plan,progress,token); }
        }
        // The slot is reopened so pinning sees the restored files. The pointer is saved only when
        // none could be read.
        using (slot=BridgeSlot.Open(root,state,signatures))
        {
            slot.PinGame();
            if (active==null) { Report(progress,UpdateStage.Switch,0,1); journal.SavePointer(state,false); }
        }
        // Reached when files were restored or a missing pointer was written.
        return true;
        }
        }
    }
}
