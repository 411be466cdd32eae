using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace GartaRio.Launcher {
    /// <summary>
    /// Tells whether this process runs as the Windows user who owns the interactive desktop: the
    /// user of the shell window's process (Explorer). An elevated start by another account (an
    /// administrator's credentials typed at the prompt) is OtherPlayer.
    /// </summary>
    internal static class CurrentPlayer {
        private const uint QueryLimitedInformation=0x1000;
        private const uint TokenQuery=0x0008;
        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();
        [DllImport("user32.dll",SetLastError=true)]
        private static extern uint GetWindowThreadProcessId(IntPtr window,out int pid);
        [DllImport("kernel32.dll",SetLastError=true)]
        private static extern SafeFileHandle OpenProcess(uint access,bool inherit,int pid);
        [DllImport("advapi32.dll",SetLastError=true)]
        private static extern bool OpenProcessToken(SafeFileHandle process,uint access,
            out SafeFileHandle token);
        /// <summary>
        /// Unknown when there is no shell window (no desktop, or Explorer restarting) or its
        /// process or token cannot be read; the caller then pauses rather than guessing.
        /// </summary>
        internal static DesktopPlayerMatch CompareDesktopShell() {
            IntPtr shell=GetShellWindow();
            if(shell==IntPtr.Zero)return DesktopPlayerMatch.Unknown;
            int pid;
            if(GetWindowThreadProcessId(shell,out pid)==0||pid==0)
                return DesktopPlayerMatch.Unknown;
            try {
                using (var process=OpenProcess(QueryLimitedInformation,false,pid)) {
                    if(process.IsInvalid)return DesktopPlayerMatch.Unknown;
                    SafeFileHandle token;
                    if(!OpenProcessToken(process,TokenQuery,out token))
                        return DesktopPlayerMatch.Unknown;
                    using (token)
                    using (var owner=new WindowsIdentity(token.DangerousGetHandle()))
                    using (var current=WindowsIdentity.GetCurrent()) {
                        if(owner.User==null||current.User==null)return DesktopPlayerMatch.Unknown;
                        return owner.User.Equals(current.User)
                            ?DesktopPlayerMatch.SamePlayer:DesktopPlayerMatch.OtherPlayer;
                    }
                }
            } catch (Win32Exception) {
                return DesktopPlayerMatch.Unknown;
            } catch (UnauthorizedAccessException) {
                return DesktopPlayerMatch.Unknown;
            } catch (System.Security.SecurityException) {
                return DesktopPlayerMatch.Unknown;
            } catch (ArgumentException) {
                // WindowsIdentity refuses a token it cannot read as an argument error.
                return DesktopPlayerMatch.Unknown;
            }
        }
    }
}
