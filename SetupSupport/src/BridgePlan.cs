/*
 * Builds the list of files an update or repair must place, and the set of downloads it needs. Each
 * item records whether it belongs to the launcher set and a local source path to copy from, or
 * null when the file must be fetched. Items without a local source are added to Missing once per
 * hash, and their sizes are summed into Bytes. Preconditions checks that the process is not
 * elevated, that the install is on a fixed NTFS drive, and that the game is stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace GartaRio.Launcher;

internal sealed class BridgePlan
{
    internal sealed class Item { internal ReleaseFile File; internal bool Launcher; internal string Local; }
    internal long Bytes { get; private set; }
    internal bool GamePlaced { get; private set; }
    internal bool LauncherPlaced { get; private set; }
    internal readonly List<Item> Items = new List<Item>();
    /// <summary>
    /// Keyed by SHA-256, so several items sharing one hash are downloaded once. For example, two
    /// items of 100 bytes with the same hash give Bytes 100, not 200.
    /// </summary>
    internal readonly Dictionary<string,ReleaseFile> Missing = new Dictionary<string,ReleaseFile>(StringComparer.Ordinal);
    internal BridgePlan(IEnumerable<ReleaseFile> damaged)
    { foreach (ReleaseFile file in damaged) AddItem(file,false,null); }
    void AddItem(ReleaseFile file, bool launcher, string local)
    {
        Items.Add(new Item{File=file,Launcher=launcher,Local=local});
        // The checked addition throws OverflowException instead of wrapping.
        if (local==null && !Missing.ContainsKey(file.Sha256)) { Missing.Add(file.Sha256,file); Bytes=checked(Bytes+file.Size); }
    }

    internal static void Preconditions(BridgeRoot root)
    {
        root.Validate();
        using (WindowsIdentity identity=WindowsIdentity.GetCurrent())
            if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) throw new InvalidOperationException("請用一般方式開啟啟動器，或下載完整安裝檔。");
        var drive=new DriveInfo(Path.GetPathRoot(root.Root));
        if (drive.DriveType!=DriveType.Fixed||drive.DriveFormat!="NTFS") throw new IOException("自動更新需要本機 NTFS 磁碟。請下載完整安裝檔。");
        BridgeGameGuard.EnsureStopped(root);
    }
    internal BridgePlan(BridgeRoot root, BridgeSlot current, VerifiedRelease next, LauncherList launcher, CancellationToken token)
    {
        // The new release must have a strictly greater sequence.
        if (next.Manifest.Sequence<=current.Release.Manifest.Sequence) throw new InvalidDataException("只能更新到較新版本。");
        var local=new Dictionary<string,string>(StringComparer.Ordinal);
        // Player-state sources are found by manifest path, ignoring case. Other sources are found
        // by hash.
        var settings=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        Collect(current.GameDirectory,current.Release.Manifest.Files,local,settings);
        Collect(current.LauncherDirectory,current.Launcher.Files,local,settings);
        string staging=Path.Combine(root.Store,"staging",next.PayloadSha256.Substring(0,8));
        // Checks that a 64-character file name under staging\objects fits the length limits.
        CheckLength(Path.Combine(staging,"objects",new string('a',64)));
        foreach (bool launcherSet in new[]{false,true})
        {
            // Launcher versions live under Root\App, and game versions live under Store.
            string versions=launcherSet ? Path.Combine(root.Root,"App") : root.Store;
            string dir=Path.Combine(versions,"versions",next.Id); bool placed=BridgeStaging.Exists(dir);
            if (launcherSet) LauncherPlaced=placed; else GamePlaced=placed;
            // A set whose versions folder already exists adds no items.
            if (placed) continue;
            List<ReleaseFile> list=launcherSet ? launcher.Files : next.Manifest.Files;
            foreach (ReleaseFile file in list)
            {
                token.ThrowIfCancellationRequested(); string name=file.Path.Replace('/','\\');
                CheckLength(Path.Combine(dir,name)); CheckLength(Path.Combine(staging,launcherSet ? "launcher" : "game",name));
                string src=null;
                // Player-state files are taken from the same path in the current install, so the
                // player's settings carry over instead of being reset to the release copy.
                if (file.MutablePlayerState) settings.TryGetValue(file.Path,out src);
                else local.TryGetValue(file.Sha256,out src);
                // A source that no longer exists is dropped, so the file is downloaded instead.
                if (src!=null && !BridgeStaging.Exists(src)) src=null;
                AddItem(file,launcherSet,src);
            }
        }
    }
    /// <summary>
    /// Rejects full paths of 260 characters or more, and directories of 248 characters or more.
    /// </summary>
    static void CheckLength(string path) { if (path.Length>=260||Path.GetDirectoryName(path).Length>=248) throw new PathTooLongException("安裝路徑太長，請將完整包安裝到較短的資料夾路徑。"); }
    static void Collect(string directory, List<ReleaseFile> files, Dictionary<string,string> local, Dictionary<string,string> settings)
    {
        foreach (ReleaseFile file in files)
        {
            string path=Path.Combine(directory,file.Path.Replace('/', '\\'));
            // Add throws on a player-state path seen twice. For a repeated hash, only the first
            // path is kept, and game files are collected before launcher files.
            if (file.MutablePlayerState) settings.Add(file.Path,path);
            else if (!local.ContainsKey(file.Sha256)) local.Add(file.Sha256,path);
        }
    }
}
