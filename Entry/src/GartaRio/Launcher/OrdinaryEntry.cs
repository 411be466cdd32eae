/*
 * Relaunches the given image under a non-administrator, medium-integrity token when the current
 * process runs with more than that. The reduced token is computed from a Safer level, restricted
 * further, given an explicit medium integrity label and the caller as owner, and checked again
 * before use. The GARTARIO_START_REDUCED variable is set before the child starts; a process that
 * sees it and still needs reducing throws instead of relaunching.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace GartaRio.Launcher {
    internal static class OrdinaryEntry {
        private const string EntryHash = "80D435F8DEE47BBC6E147E60E3F12D30EC9D6F02C48E47416D4EC9D5177C1CFC";
        private const string HandoffMarker = "GARTARIO_PC_ORDINARY_HANDOFF";
        /// <summary>
        /// Token information class numbers, and the integrity value that Integrity reads back; 8192
        /// is the last sub-authority of the S-1-16-8192 label.
        /// </summary>
        private const int TokenIntegrityLevel = 25;
        private const int TokenElevation = 20;
        private const int TokenOwner = 4;
        private const int MediumIntegrity = 8192;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessWithTokenW(SafeFileHandle token, uint flags, string app, IntPtr cmd, uint creationFlags, IntPtr env, string cwd, ref StartupInfo startup, out ProcessInfo process);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SaferCreateLevel(int scope, int level, int flags, out IntPtr handle, IntPtr reserved);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SaferComputeTokenFromLevel(IntPtr level, IntPtr caller, out SafeFileHandle token, int flags, IntPtr reserved);
        [DllImport("advapi32.dll")]
        private static extern bool SaferCloseLevel(IntPtr handle);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CreateRestrictedToken(SafeFileHandle existing, uint flags, uint disabledCount, IntPtr disabled, uint privilegeCount, IntPtr privileges, uint restrictedCount, IntPtr restricted, out SafeFileHandle token);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetTokenInformation(SafeFileHandle token, int kind, IntPtr buffer, int size);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr buffer, int size, out int length);
        [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)]
        private static extern bool GetTokenNumber(IntPtr token, int kind, out int value, int size, out int length);
        [DllImport("advapi32.dll")]
        private static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);
        [DllImport("advapi32.dll")]
        private static extern IntPtr GetSidSubAuthority(IntPtr sid, uint index);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUser(SafeFileHandle token, string app, IntPtr command, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string cwd, ref StartupInfo startup, out ProcessInfo child);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns false, starting nothing, only when the caller is not an administrator, has
        /// integrity at most 8192, reports no elevation and reads zero for token class 26;
        /// otherwise it starts the image reduced and returns true, or throws.
        /// </summary>
        internal static bool RelaunchIfNeeded(string image) {
            using(WindowsIdentity self = WindowsIdentity.GetCurrent()) {
                if(!new WindowsPrincipal(self).IsInRole(WindowsBuiltInRole.Administrator) && Integrity(self.Token) <= MediumIntegrity && Scalar(self.Token, TokenElevation) == 0 && Scalar(self.Token, 26) == 0) return false;
                // A process already started by this path that still needs reducing fails with
                // native code 5 instead of looping.
                if(Environment.GetEnvironmentVariable("GARTARIO_START_REDUCED") == "1") throw new Win32Exception(5);
                using(SafeFileHandle reduced = CreateNormalToken(self)) {
                    // The reduced token must also read zero for class 26 before it is used.
                    if(Scalar(reduced.DangerousGetHandle(), 26) != 0) throw new Win32Exception(5);
                    StartupInfo startup = new StartupInfo { Size = Marshal.SizeOf(typeof(StartupInfo)) };
                    Environment.SetEnvironmentVariable("GARTARIO_START_REDUCED", "1");
                    ProcessInfo info;
                    // The child gets no command line and runs in the image's folder; on native
                    // code 1314 the start is retried with CreateProcessWithTokenW, and any other
                    // failure is thrown.
                    if(!CreateProcessAsUser(reduced, image, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, Path.GetDirectoryName(image), ref startup, out info)) {
                        int failure = Marshal.GetLastWin32Error();
                        if(failure != 1314) throw new Win32Exception(failure);
                        if(!CreateProcessWithTokenW(reduced, 0, image, IntPtr.Zero, 0, IntPtr.Zero, Path.GetDirectoryName(image), ref startup, out info)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    // Only the handles are closed; the parent does not wait for the child.
                    CloseHandle(info.Thread); CloseHandle(info.Process); return true;
                }
            }
        }
        /// <summary>
        /// Computes a token from the Safer level, derives a restricted token from it, labels it
        /// medium integrity and sets the caller as owner, then verifies same user and owner, no
        /// administrator role, integrity 8192 and no elevation. A failed check throws native code 5
        /// and disposes the token.
        /// </summary>
        internal static SafeFileHandle CreateNormalToken(WindowsIdentity caller) {
            IntPtr level; if(!SaferCreateLevel(1, 131072, 1, out level, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
            SafeFileHandle normal;
            // The Safer level handle is closed whether or not the token was computed.
            try { if(!SaferComputeTokenFromLevel(level, caller.Token, out normal, 0, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error()); } finally { SaferCloseLevel(level); }
            SafeFileHandle reduced;
            // The intermediate token is disposed once the restricted copy exists.
            using(normal) if(!CreateRestrictedToken(normal, 0x5, 0, IntPtr.Zero, 0, IntPtr.Zero, 0, IntPtr.Zero, out reduced)) throw new Win32Exception(Marshal.GetLastWin32Error());
            try {
                SetSid(reduced, TokenIntegrityLevel, new SecurityIdentifier("S-1-16-8192"), 32);
                SetSid(reduced, TokenOwner, caller.User, 0);
                using(WindowsIdentity transformed = new WindowsIdentity(reduced.DangerousGetHandle()))
                    if(!caller.User.Equals(transformed.User) || !caller.User.Equals(transformed.Owner) || new WindowsPrincipal(transformed).IsInRole(WindowsBuiltInRole.Administrator) || Integrity(transformed.Token) != MediumIntegrity || Scalar(transformed.Token, TokenElevation) != 0) throw new Win32Exception(5);
                return reduced;
            } catch { reduced.Dispose(); throw; }
        }
        /// <summary>
        /// Builds the token-information buffer in unmanaged memory: a pointer at offset 0 to a SID
        /// copied right after the header. For the integrity label the header is two pointers wide
        /// and the attributes go at offset IntPtr.Size; for the owner it is one pointer. Example on
        /// 64-bit: the label SID starts at offset 16.
        /// </summary>
        private static void SetSid(SafeFileHandle token, int kind, SecurityIdentifier sid, int attributes) {
            int prefix = kind == TokenIntegrityLevel ? 2 * IntPtr.Size : IntPtr.Size;
            byte[] raw = new byte[sid.BinaryLength]; sid.GetBinaryForm(raw, 0);
            int size = prefix + raw.Length;
            IntPtr memory = Marshal.AllocHGlobal(size);
            try {
                IntPtr data = IntPtr.Add(memory, prefix); Marshal.Copy(raw, 0, data, raw.Length); Marshal.WriteIntPtr(memory, data);
                if(kind == TokenIntegrityLevel) Marshal.WriteInt32(memory, IntPtr.Size, attributes);
                if(!SetTokenInformation(token, kind, memory, size)) throw new Win32Exception(Marshal.GetLastWin32Error());
            } finally { Marshal.FreeHGlobal(memory); }
        }
        /// <summary>
        /// Reads a four-byte token value; a failed call or any other returned size throws.
        /// </summary>
        private static int Scalar(IntPtr token, int kind) { int value; int length; if(!GetTokenNumber(token, kind, out value, 4, out length) || length != 4) throw new Win32Exception(Marshal.GetLastWin32Error()); return value; }
        /// <summary>
        /// The first call only learns the needed size, which must exceed one pointer and be at most
        /// 4096 bytes. The level is the SID's last sub-authority: for S-1-16-8192 the count is 1
        /// and the value 8192. A SID with no sub-authorities fails with native code 5.
        /// </summary>
        private static int Integrity(IntPtr token) {
            int length; GetTokenInformation(token, TokenIntegrityLevel, IntPtr.Zero, 0, out length);
            if(length <= IntPtr.Size || length > 4096) throw new Win32Exception(5);
            IntPtr raw = Marshal.AllocHGlobal(length);
            try {
                if(!GetTokenInformation(token, TokenIntegrityLevel, raw, length, out length)) throw new Win32Exception(Marshal.GetLastWin32Error());
                IntPtr sid = Marshal.ReadIntPtr(raw); int count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                if(count == 0) throw new Win32Exception(5);
                return Marshal.ReadInt32(GetSidSubAuthority(sid, (uint)(count - 1)));
            } finally { Marshal.FreeHGlobal(raw); }
        }
        /// <summary>
        /// Sequential layouts passed to the process-creation calls; StartupInfo's Size is filled
        /// from Marshal.SizeOf before use.
        /// </summary>
        private struct ProcessInfo { internal IntPtr Process, Thread; internal int Pid, Tid; }
        private struct StartupInfo {
            internal int Size; internal IntPtr Reserved, Desktop, Title;
            internal int X, Y, XSize, YSize, XChars, YChars, Fill, Flags; internal short Show, ReservedSize;
            internal IntPtr ReservedBytes, Input, Output, Error;
        }
    }
}
