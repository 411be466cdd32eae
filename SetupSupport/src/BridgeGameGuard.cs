/*
 * Decides whether any running process named Game belongs to this installation, so that an update
 * can refuse to run while the game is open. For each candidate process, IsRunning gets its
 * executable path in NT device form and passes it to SameInstallation. SameInstallation resolves
 * the folder holding Game.exe, requires it to sit directly under client\compat\versions, and opens
 * the install root two levels above. It then compares the root directory's volume serial and file
 * index with the given identity. When a process cannot be judged, the code throws unless that
 * process has already exited.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace GartaRio.Launcher;

internal static class BridgeGameGuard
{
    const string Unknown = "無法確認遊戲是否已關閉，請關閉遊戲後重試更新。";
    [DllImport("kernel32.dll", SetLastError=true)] static extern SafeFileHandle OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] static extern bool GetExitCodeProcess(SafeFileHandle process, out uint status);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] static extern bool QueryFullProcessImageNameW(SafeFileHandle process, uint flags, StringBuilder path, ref int length);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder path, uint length, uint flags);
    [DllImport("kernel32.dll")] static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Info info);
    struct Info { public uint Attr,C1,C2,A1,A2,W1,W2,Volume,S1,S2,Links,High,Low; }

    internal static void EnsureStopped(BridgeRoot root)
    {
        root.Validate();
        // Only processes named Game are examined, and every one of them is disposed even when the
        // check throws.
        var processes=Process.GetProcessesByName("Game");
        try { foreach (var process in processes) if (IsRunning(process.Id,root.Identity)) throw new IOException("請先關閉這份安裝中所有正在執行的遊戲，再重新更新。"); } finally { foreach (var process in processes) process.Dispose(); }
    }

    internal static bool IsRunning(int pid, string identity)
    {
        using (SafeFileHandle process=OpenProcess(0x1000,false,pid))
        {
            int error=Marshal.GetLastWin32Error();
            // Error 87 on a positive pid is treated as the process no longer existing. Any other
            // failure is treated as not knowing.
            if (process.IsInvalid) { if (error==87 && pid>0) return false; throw new IOException(Unknown); }
            StringBuilder path; int length; uint status;
            // Flag 1 asks for the native \Device\... path that DirectoryHandle requires.
            try { path=new StringBuilder(32768); length=path.Capacity; if (!QueryFullProcessImageNameW(process,1,path,ref length)||length==0||length>=path.Capacity) throw new IOException(Unknown); return SameInstallation(path.ToString(),identity); }
            catch (IOException) { if (!GetExitCodeProcess(process,out status)||status==259) throw; return false; }
        }
    }
    /// <summary>
    /// Opens a directory through the \\?\GLOBALROOT prefix. The flags request attribute-only
    /// access, full sharing, open-existing and backup semantics, which is what lets CreateFileW
    /// open a directory.
    /// </summary>
    static SafeFileHandle DirectoryHandle(string path)
    {
        if (!path.StartsWith(@"\Device\",StringComparison.OrdinalIgnoreCase)) throw new IOException(Unknown);
        return CreateFileW(@"\\?\GLOBALROOT"+path+@"\",0x80,7,IntPtr.Zero,3,0x02000000,IntPtr.Zero);
    }
    static bool SameInstallation(string image,string identity)
    {
        if (!image.EndsWith(@"\Game.exe",StringComparison.OrdinalIgnoreCase)) return false;
        // The 9 characters removed are the length of "\Game.exe".
        using (SafeFileHandle gameDir=DirectoryHandle(image.Substring(0,image.Length-9)))
        {
            var gameBuffer=new StringBuilder(32768);
            // Flag 2 keeps the resolved path in NT device form, so the root derived from it can be
            // reopened the same way.
            uint finalLength=GetFinalPathNameByHandleW(gameDir,gameBuffer,(uint)gameBuffer.Capacity,2);
            if (gameDir.IsInvalid||finalLength==0||finalLength>=gameBuffer.Capacity) throw new IOException(Unknown);
            var final=gameBuffer.ToString().TrimEnd('\\'); int separator=final.LastIndexOf('\\');
            if (separator<0) throw new IOException(Unknown);
            var versions=final.Substring(0,separator);
            if (!versions.EndsWith(@"\client\compat\versions",StringComparison.OrdinalIgnoreCase)) return false;
            // The 23 characters removed are the length of "\client\compat\versions".
            var root=versions.Substring(0,versions.Length-23);
            using (SafeFileHandle rootDir=DirectoryHandle(root))
            {
                Info info;
                // The root must be a directory that is not a reparse point, and it must have a
                // nonzero file index.
                if (rootDir.IsInvalid||!GetFileInformationByHandle(rootDir,out info)||(info.Attr&0x410u)!=0x10||(info.High|info.Low)==0) throw new IOException(Unknown);
                // The identity is 24 uppercase hex digits: the volume serial, then the high and
                // low halves of the file index, padded to 8 digits each.
                return identity==info.Volume.ToString("X8")+info.High.ToString("X8")+info.Low.ToString("X8");
            }
        }
    }
}
