/*
 * Decides whether a running process's executable lies inside a given folder by comparing both as
 * final NT device paths. DirectoryName opens a path and asks Windows for its resolved \Device\
 * form; InRoot takes a process's native image path, opens its folder through GLOBALROOT, resolves
 * it the same way and compares it with physicalRoot, which must already be in that form. Malformed
 * or unreadable data is raised as access denied (error 5).
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace GartaRio.Removal
{
    internal static class CleanupProcessPath
    {
        /// <summary>
        /// Buffer capacity in characters; a reported length at or above it is treated as truncation
        /// and rejected.
        /// </summary>
        private const int Limit = 32768;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeFileHandle OpenProcess(uint access,
            bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(
            SafeFileHandle process, out uint status);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode,
            SetLastError = true)]
        private static extern bool QueryFullProcessImageNameW(
            SafeFileHandle process, uint flags, StringBuilder name,
            ref int size);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode,
            SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string path,
            uint access, uint share, IntPtr security, uint disposition,
            uint flags, IntPtr template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode,
            SetLastError = true)]
        private static extern uint GetFinalPathNameByHandleW(
            SafeFileHandle file, StringBuilder path, uint size, uint flags);

        internal static string DirectoryName(string path)
        {
            // 0x80 is FILE_READ_ATTRIBUTES, share 7 allows read, write and delete, 3 is
            // OPEN_EXISTING, and 0x02000000 (backup semantics) lets directories be opened.
            using (var h = CreateFileW(path, 0x80, 7, IntPtr.Zero, 3,
                0x02000000, IntPtr.Zero)) {
                // Path reservation failure is access, not absence.
                if (h.IsInvalid)
                    throw new Win32Exception(5);
                var value = new StringBuilder(Limit);
                // Flag 2 requests the NT volume name, so the result starts with \Device\ and
                // reflects the final path after links are followed.
                var size = GetFinalPathNameByHandleW(h, value,
                    (uint)value.Capacity, 2);
                if (size == 0 || size >= value.Capacity
                    || !value.ToString().StartsWith("\\Device\\",
                        StringComparison.OrdinalIgnoreCase))
                    throw new Win32Exception(5);
                return value.ToString().TrimEnd('\\');
            }
        }

        internal static bool InRoot(int pid, string physicalRoot)
        {
            // An invalid or reused PID counts as a process outside the root. Other
            // access failures remain actionable and propagate.
            using (var p = OpenProcess(0x1000, false, pid)) {
                var error = Marshal.GetLastWin32Error();
                if (p.IsInvalid) {
                    // Error 87 (invalid parameter) is what OpenProcess reports for a PID with no
                    // process behind it.
                    if (error == 87 && pid > 0) return false;
                    throw new Win32Exception(5);
                }
                try {
                    var value = new StringBuilder(Limit);
                    var size = value.Capacity;
                    // Reject malformed path data rather than forming
                    // a sibling prefix or filesystem root.
                    if (!QueryFullProcessImageNameW(p, 1, value, ref size)
                        || size == 0 || size >= value.Capacity)
                        throw new Win32Exception(5);
                    var image = value.ToString();
                    var i = image.LastIndexOf('\\');
                    // "\Device\" ends at index 7, so i <= 8 rejects an image with no folder below
                    // a device name.
                    if (!image.StartsWith("\\Device\\",
                        StringComparison.OrdinalIgnoreCase) || i <= 8)
                        throw new Win32Exception(5);
                    // For image \Device\HarddiskVolume3\App\run.exe this opens
                    // \\?\GLOBALROOT\Device\HarddiskVolume3\App\ and resolves it to its final
                    // device path.
                    var imageFolder = DirectoryName(
                        "\\\\?\\GLOBALROOT" + image.Substring(0, i) + "\\");
                    // The backslash in the prefix test keeps root \Device\HarddiskVolume3\App from
                    // matching \Device\HarddiskVolume3\App2.
                    return imageFolder.Equals(physicalRoot,
                        StringComparison.OrdinalIgnoreCase) ||
                        imageFolder.StartsWith(physicalRoot + "\\",
                            StringComparison.OrdinalIgnoreCase);
                } catch (Win32Exception) {
                    uint exited;
                    // 259 is STILL_ACTIVE; a process that exited during the checks counts as
                    // outside the root, while a live one rethrows.
                    if (GetExitCodeProcess(p, out exited) && exited != 259)
                        return false;
                    throw;
                }
            }
        }
    }
}
