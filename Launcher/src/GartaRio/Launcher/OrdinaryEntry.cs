/*
 * Moves an administrator or elevated launcher back to ordinary rights by starting a pinned
 * executable under a reduced token. TryHandoff decides whether a handoff is needed and whether the
 * desktop user matches. StartPinnedEntry checks the executable's SHA-256 against a fixed value. It
 * then gets a token from CreateNormalToken and starts the child with a marker variable in its
 * inherited environment. CreateNormalToken combines a Safer normal-user level, a restricted token,
 * a medium integrity label and the caller as owner. It then re-reads the result and rejects
 * anything still administrative or elevated. Every failure becomes an UpdateStatus pause, except
 * exception types outside the handled set, which are rethrown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace GartaRio.Launcher {
    internal static class OrdinaryEntry {
        /// <summary>
        /// Expected uppercase hex SHA-256 with no separators, compared case-sensitively in
        /// StartPinnedEntry.
        /// </summary>
        private const string EntryHash="80D435F8DEE47BBC6E147E60E3F12D30EC9D6F02C48E47416D4EC9D5177C1CFC";
        /// <summary>
        /// The child inherits this as "1". A launcher that starts with it already set is pausing a
        /// second elevated start rather than handing off again.
        /// </summary>
        private const string HandoffMarker="GARTARIO_PC_ORDINARY_HANDOFF";
        /// <summary>
        /// Token information class numbers passed to GetTokenInformation and SetTokenInformation,
        /// plus the medium mandatory level (0x2000, the last subauthority of S-1-16-8192).
        /// </summary>
        private const int TokenIntegrityLevel=25;
        private const int TokenElevation=20;
        private const int TokenOwner=4;
        private const int MediumIntegrity=8192;
       [DllImport("advapi32.dll",SetLastError=true)]
        private static extern bool SaferCreateLevel(int scope,int level,
            int flags,out IntPtr handle,IntPtr reserved);
       [DllImport("advapi32.dll",SetLastError=true)]
        private static extern bool SaferComputeTokenFromLevel(IntPtr level,
            IntPtr caller,out SafeFileHandle token,int flags,IntPtr reserved);
       [DllImport("advapi32.dll")]
        private static extern bool SaferCloseLevel(IntPtr handle);
       [DllImport("advapi32.dll",SetLastError=true)]
        private static extern bool CreateRestrictedToken(SafeFileHandle existing,
            uint flags,uint disabledCount,IntPtr disabled,uint privilegeCount,
            IntPtr privileges,uint restrictedCount,IntPtr restricted,
            out SafeFileHandle token);
       [DllImport("advapi32.dll",SetLastError=true)]
        private static extern bool SetTokenInformation(SafeFileHandle token,
            int kind,IntPtr buffer,int size);
       [DllImport("advapi32.dll",SetLastError=true)]
        private static extern bool GetTokenInformation(IntPtr token,
            int kind,IntPtr buffer,int size,out int length);
       /// <summary>
       /// Same native function as GetTokenInformation, declared with an out int for classes whose
       /// data is a single 4-byte value.
       /// </summary>
       [DllImport("advapi32.dll",EntryPoint="GetTokenInformation",SetLastError=true)]
        private static extern bool GetTokenNumber(IntPtr token,
            int kind,out int value,int size,out int length);
       [DllImport("advapi32.dll")]
        private static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);
       [DllImport("advapi32.dll")]
        private static extern IntPtr GetSidSubAuthority(IntPtr sid,uint index);
       [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        private static extern bool CreateProcessAsUser(SafeFileHandle token,
            string app,IntPtr command,IntPtr processAttributes,
            IntPtr threadAttributes,bool inherit,uint flags,IntPtr environment,
            string cwd,ref StartupInfo startup,out ProcessInfo child);
       [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
        [StructLayout(LayoutKind.Sequential)]private struct ProcessInfo {
            internal IntPtr Process,Thread;
            internal int Pid,Tid;
        }
        [StructLayout(LayoutKind.Sequential)]private struct StartupInfo {
            internal int Size;
            internal IntPtr Reserved,Desktop,Title;
            internal int X,Y,XSize,YSize,XChars,YChars,Fill,Flags;
            internal short Show,ReservedSize;
            internal IntPtr ReservedBytes,Input,Output,Error;
        }
        /// <summary>
        /// Returns true only after a child process has started. It returns false with pause null
        /// when the caller already runs with ordinary rights, and false with pause set when a
        /// handoff was needed but refused or failed.
        /// </summary>
        internal static bool TryHandoff(BridgeRoot root,Action beforeStart,
                out ObnoVo.UpdateStatus pause) {
            pause=null;
            try {
                using (var current=WindowsIdentity.GetCurrent()) {
                    bool admin=new WindowsPrincipal(current)
                        .IsInRole(WindowsBuiltInRole.Administrator);
                    // All three must hold to skip the handoff: not in the Administrators role,
                    // integrity at or below medium, and TokenElevation reporting 0.
                    if(!admin&&Integrity(current.Token)<=MediumIntegrity
                            &&Scalar(current.Token,TokenElevation)==0)
                        return false;
                    var match=CurrentPlayer.CompareDesktopShell();
                    if(match==DesktopPlayerMatch.OtherPlayer)
                        return Paused(out pause,"UP-OTHERUSER",
                            "這次開啟啟動器的 Windows 帳號與桌面不同。要更新時，請回到平常玩遊戲的帳號再試一次。");
                    // Unknown, or any value other than the two named ones, ends up here.
                    if(match!=DesktopPlayerMatch.SamePlayer)
                        return Paused(out pause,"UP-SESSION",
                            "目前無法確認桌面的使用者。要更新時，請回到平常玩遊戲的 Windows 桌面再試一次。");
                    if(Environment.GetEnvironmentVariable(HandoffMarker)=="1")
                        return Paused(out pause,"UP-HANDOFF",
                            "Windows 再次以管理員權限啟動。請在捷徑的相容性設定中取消「以系統管理員身分執行」，再從捷徑開啟。");
                    StartPinnedEntry(root,current,beforeStart);
                    return true;
                }
            } catch (Win32Exception ex) {
                // The native code is appended, so access denied (5) becomes "UP-HANDOFF-5".
                return Paused(out pause,"UP-HANDOFF-"+ex.NativeErrorCode,
                    "Windows 未能以一般權限開啟更新程式。請從平常玩遊戲的桌面再試一次。");
            } catch (Exception ex) {
                // Only these types are turned into a pause; any other exception propagates to the
                // caller.
                if(ex is UnauthorizedAccessException||ex is IOException
                    ||ex is InvalidDataException||ex is System.Security.SecurityException
                    ||ex is CryptographicException)
                    return Paused(out pause,"UP-HANDOFF",
                        "目前無法驗證或開啟更新程式。請回到原安裝的 Windows 桌面再試一次。");
                throw;
            }
        }
        /// <summary>
        /// Always returns false so call sites can return its result directly.
        /// </summary>
        private static bool Paused(out ObnoVo.UpdateStatus status,string code,
                string text) {
            status=new ObnoVo.UpdateStatus{Result=ObnoVo.UpdateResult
                .Unavailable,Code=code,Message=text};
            return false;
        }
        /// <summary>
        /// The file stream stays open from hashing until the child has been created, because token
        /// creation and process start run inside its using block.
        /// </summary>
        private static void StartPinnedEntry(BridgeRoot root,
                WindowsIdentity caller,Action beforeStart) {
            string app=Path.Combine(root.Root,"App");
            string path=Path.Combine(app,"亂世代啟動器.exe");
            using (var file=root.ReadLeaf(path,false)) {
                using (var hash=SHA256.Create()) {
                    // BitConverter yields pairs like "AB-CD-…"; removing dashes gives the
                    // 64-character form EntryHash uses.
                    var actual=BitConverter.ToString(hash.ComputeHash(file))
                        .Replace("-","");
                    if(actual!=EntryHash)
                        throw new InvalidDataException(
                            "固定啟動器與安裝版本不符，請從官網下載完整安裝包。");
                }
                using (var token=CreateNormalToken(caller)) {
                    root.Validate();
                    var startup=new StartupInfo{
                        Size=Marshal.SizeOf(typeof(StartupInfo))};
                    ProcessInfo child;
                    // The previous value is saved because the marker is set on this process's own
                    // environment. The child inherits it, since no environment block is passed,
                    // and the finally restores it even if creation fails.
                    var old=Environment.GetEnvironmentVariable(HandoffMarker);
                    // Runs before the process is created, so whatever it releases is already gone
                    // when the child starts, including when creation then fails.
                    if(beforeStart!=null) beforeStart();
                    Environment.SetEnvironmentVariable(HandoffMarker,"1");
                    try {
                        // No command line is passed, so the child gets only the executable path.
                        // The working directory is the App folder and no handles are inherited.
                        if(!CreateProcessAsUser(token,path,IntPtr.Zero,IntPtr.Zero,
                                IntPtr.Zero,false,0,IntPtr.Zero,app,ref startup,
                                out child))
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                    } finally {
                        Environment.SetEnvironmentVariable(HandoffMarker,old);
                    }
                    // The child is not waited on; both handles are closed straight away.
                    CloseHandle(child.Thread);
                    CloseHandle(child.Process);
                }
            }
        }
        /// <summary>
        /// The caller owns the returned handle; on any failure it is disposed before the exception
        /// propagates. The Safer level is always closed and the filtered token is always disposed.
        /// </summary>
        internal static SafeFileHandle CreateNormalToken(WindowsIdentity caller) {
            IntPtr level;
            // Scope 1 with level 0x20000 opens the Safer normal-user level; flag 1 opens it rather
            // than creating a new one.
            if(!SaferCreateLevel(1,0x00020000,1,out level,IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            SafeFileHandle filtered;
            try {
                if(!SaferComputeTokenFromLevel(level,caller.Token,out filtered,
                        0,IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            } finally {
                SaferCloseLevel(level);
            }
            SafeFileHandle restricted;
            using (filtered) {
                // Flags 5 combine disable-max-privilege (1) with the LUA token flag (4). No SIDs
                // are disabled or restricted here.
                if(!CreateRestrictedToken(filtered,5,0,IntPtr.Zero,0,IntPtr.Zero,
                        0,IntPtr.Zero,out restricted))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try {
                // Attribute 32 marks the label as an integrity SID; the owner is then reset to the
                // caller's own user.
                SetSid(restricted,TokenIntegrityLevel,
                    new SecurityIdentifier("S-1-16-8192"),32);
                SetSid(restricted,TokenOwner,caller.User,0);
                using (var reduced=new WindowsIdentity(restricted.DangerousGetHandle()))
                {
                    // The reduced token is re-read and must match the caller's user and owner. It
                    // must not be an administrator, must sit at exactly medium integrity and must
                    // not be elevated. Any mismatch is reported as access denied (5).
                    if(!caller.User.Equals(reduced.User)
                            ||!caller.User.Equals(reduced.Owner)
                            ||new WindowsPrincipal(reduced).IsInRole(
                                WindowsBuiltInRole.Administrator)
                            ||Integrity(reduced.Token)!=MediumIntegrity
                            ||Scalar(reduced.Token,TokenElevation)!=0)
                        throw new Win32Exception(5);
                }
                return restricted;
            } catch {
                restricted.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Builds one buffer holding the info structure followed by the SID bytes, with the
        /// structure's first pointer aimed at those bytes. The integrity label uses a
        /// two-pointer-sized prefix (pointer plus padded attributes); the owner uses one pointer.
        /// For example, on 64-bit, S-1-16-8192 is 12 bytes, giving prefix 16 and size 28, with
        /// attributes written at offset 8.
        /// </summary>
        private static void SetSid(SafeFileHandle token,int kind,
                SecurityIdentifier sid,int attributes) {
            int prefix=kind==TokenIntegrityLevel?2*IntPtr.Size:IntPtr.Size;
            var bytes=new byte[sid.BinaryLength];
            sid.GetBinaryForm(bytes,0);
            int size=prefix+bytes.Length;
            IntPtr buffer=Marshal.AllocHGlobal(size);
            try {
                var sidPointer=IntPtr.Add(buffer,prefix);
                Marshal.Copy(bytes,0,sidPointer,bytes.Length);
                Marshal.WriteIntPtr(buffer,sidPointer);
                if(kind==TokenIntegrityLevel)
                    Marshal.WriteInt32(buffer,IntPtr.Size,attributes);
                if(!SetTokenInformation(token,kind,buffer,size))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            } finally {
                // Freed once SetTokenInformation returns, whether or not it succeeded.
                Marshal.FreeHGlobal(buffer);
            }
        }
        private static int Scalar(IntPtr token,int kind) {
            int value,length;
            // Success is not enough; the returned length must also be exactly 4 bytes.
            if(!GetTokenNumber(token,kind,out value,4,out length)||length!=4)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return value;
        }
        /// <summary>
        /// Returns the last subauthority of the token's integrity SID; for S-1-16-8192 the count is
        /// 1 and subauthority 0 is 8192.
        /// </summary>
        private static int Integrity(IntPtr token) {
            int needed;
            // This call only queries the needed size; its result is ignored, and the size is
            // range-checked next.
            GetTokenInformation(token,TokenIntegrityLevel,IntPtr.Zero,0,out needed);
            if(needed<=IntPtr.Size||needed>4096)
                throw new Win32Exception(5);
            var buffer=Marshal.AllocHGlobal(needed);
            try {
                if(!GetTokenInformation(token,TokenIntegrityLevel,buffer,needed,
                        out needed))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                var sid=Marshal.ReadIntPtr(buffer);
                int count=Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                // A count of 0 is rejected because count-1 would wrap as uint.
                if(count==0)throw new Win32Exception(5);
                return Marshal.ReadInt32(
                    GetSidSubAuthority(sid,(uint)(count-1)));
            } finally {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
