/*
 * Holds open handles on a root directory and every ancestor so paths checked under the root keep
 * naming the same objects while files are read and deleted. Pin walks down from the volume root,
 * opening each directory without delete sharing, so held directories cannot be renamed or removed.
 * Under maps catalog paths into Root, FileHandle opens files after pinning their folder, Unlink
 * marks an open file for deletion, and RemoveEmpty deletes an empty directory after confirming its
 * identity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GartaRio.Removal
{
    // Pins every ancestor so an installed file cannot be replaced under a path
    // whose catalog identity was validated.
    internal sealed class LockedTree : IDisposable
    {
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);
        [DllImport("kernel32", SetLastError = true)]
        static extern bool GetFileInformationByHandle(SafeFileHandle h, out Info info);
        [DllImport("kernel32", SetLastError = true)]
        static extern bool SetFileInformationByHandle(SafeFileHandle h, int cls, ref byte data, uint count);

        const uint FILE_LIST_DIRECTORY = 0x1;
        const uint FILE_READ_ATTRIBUTES = 0x80;
        const int ERROR_DIR_NOT_EMPTY = 145;

        struct Info
        {
            /// <summary>
            /// Mirrors BY_HANDLE_FILE_INFORMATION; Volume with IdHi and IdLo identifies an object,
            /// and Links is its hard-link count.
            /// </summary>
            public uint Attr; public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
            public uint Volume, SizeHi, SizeLo, Links, IdHi, IdLo;
        }

        readonly Dictionary<string, SafeFileHandle> held = new Dictionary<string, SafeFileHandle>(StringComparer.OrdinalIgnoreCase);
        public readonly string Root;
        readonly bool restore;

        public LockedTree(string root, bool restoring)
        {
            Root = root; restore = restoring;
            // If an ancestor fails to open, handles already taken are released before the error
            // propagates.
            try { Pin(root); } catch { Dispose(); throw; }
        }

        // Native-path opens avoid .NET directory helpers.
        SafeFileHandle Open(string path, bool directory, uint access, uint share, uint mode, bool immutable = false)
        {
            // 0x00200000 opens a reparse point itself rather than following it; 0x02000000 is
            // needed to open a directory.
            var h = CreateFile(path, access, share, IntPtr.Zero, mode, 0x00200000u | (directory ? 0x02000000u : 0), IntPtr.Zero);
            if (h.IsInvalid) {
                var error = new Win32Exception(Marshal.GetLastWin32Error());
                h.Dispose(); throw error;
            }
            try {
                Info info; if (!GetFileInformationByHandle(h, out info)) throw new Win32Exception(Marshal.GetLastWin32Error());
                // Rejects reparse points (0x400), a directory/file mismatch (0x10), and files with
                // extra hard links unless immutable is set.
                if ((info.Attr & 0x400) != 0 || ((info.Attr & 0x10) != 0) != directory ||
                    (!directory && !immutable && info.Links != 1)) throw new InvalidDataException("Unexpected link or object type.");
                return h;
            } catch { h.Dispose(); throw; }
        }

        // Parents are locked before removal begins. Files inside the mutation
        // root may be deleted; all enclosing directories reject replacement.
        public void Pin(string dir)
        {
            if (held.ContainsKey(dir)) return;
            var parent = Path.GetDirectoryName(dir);
            // Recursion stops at the volume root, where GetDirectoryName returns null; for C:\A\B
            // it pins C:\, C:\A, then C:\A\B.
            if (parent != null) Pin(parent);
            var mutable = EqualsPath(dir, Root) || dir.StartsWith(Root + @"\", StringComparison.OrdinalIgnoreCase);
            // Directories at or below Root also get list access and share read only, or read and
            // write when restoring; ancestors share read and write. No mode shares delete.
            held.Add(dir, Open(dir, true, mutable ? FILE_READ_ATTRIBUTES | FILE_LIST_DIRECTORY : FILE_READ_ATTRIBUTES, !mutable || restore ? 3u : 1u, 3));
        }

        static bool EqualsPath(string x, string y) { return string.Equals(x, y, StringComparison.OrdinalIgnoreCase); }

        public string Under(string relative)
        {
            // Catalog paths are already normalized; no absolute paths or
            // traversal are admitted. Recheck containment after canonicalizing.
            if (relative.Length == 0 || Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0) throw new InvalidDataException("Invalid relative path.");
            var parts = relative.Replace('/', '\\').Split('\\');
            // Trailing spaces and dots are rejected because Windows strips them, which could let
            // two catalog names reach one file.
            foreach (var part in parts) if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(" ") || part.EndsWith(".")) throw new InvalidDataException("Unsafe path component.");
            var combined = Path.GetFullPath(Path.Combine(Root, relative.Replace('/', '\\')));
            // Root itself fails this check, so only strict descendants are returned.
            if (!combined.StartsWith(Root + @"\", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Outside root.");
            return combined;
        }

        // Absence is distinguishable; a reparse point remains an error.
        public static FileAttributes? Attr(string p)
        {
            try { var a = File.GetAttributes(p); if ((a & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse point."); return a; }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }

        public FileStream FileHandle(string path, bool deletable, bool lease = false, bool immutable = false, bool exclusive = false)
        {
            Pin(Path.GetDirectoryName(path));
            // GENERIC_READ plus DELETE when deletable; lease or exclusive opens share nothing, and
            // a lease uses OPEN_ALWAYS (4), creating the file if absent.
            var h = Open(path, false, 0x80000000u | (deletable ? 0x10000u : 0u), lease || exclusive ? 0u : 1u, lease ? 4u : 3u, immutable);
            try { return new FileStream(h, FileAccess.Read, 1 << 16, false); }
            catch { h.Dispose(); throw; }
        }
        // Native disposition removes the held identity, not a path the process
        // later obtained; no directory-wide access is widened.
        public static void Unlink(FileStream f) { Disposition(f.SafeFileHandle); }
        /// <summary>
        /// Class 4 is FileDispositionInfo; the handle needs DELETE access, so Unlink requires a
        /// stream opened with deletable set. The file is removed once its last handle closes.
        /// </summary>
        static void Disposition(SafeFileHandle h) { byte one = 1; if (!SetFileInformationByHandle(h, 4, ref one, 1)) throw new Win32Exception(Marshal.GetLastWin32Error()); }

        // Directory removal rechecks file identity to prevent a reclaimed
        // name from swapping a protected child into place.
        public void RemoveEmpty(string path)
        {
            if (Attr(path) == null) return;
            Pin(path);
            using (var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator())
                if (entries.MoveNext()) return;
            // The pinned handle shares no delete access and would block a DELETE open, so its
            // identity is recorded and the handle closed before reopening.
            var old = held[path]; Info before; if (!GetFileInformationByHandle(old, out before)) throw new Win32Exception(Marshal.GetLastWin32Error());
            held.Remove(path); old.Dispose();
            using (var h = Open(path, true, 0x00010000u | FILE_READ_ATTRIBUTES | FILE_LIST_DIRECTORY, 1, 3)) {
                Info after;
                // A different volume serial or file index means the name now points at another
                // directory.
                if (!GetFileInformationByHandle(h, out after) || after.Volume != before.Volume || after.IdHi != before.IdHi || after.IdLo != before.IdLo) throw new IOException("Directory changed.");
                // A not-empty error means an entry appeared after the check, and the directory
                // stays.
                try { Disposition(h); } catch (Win32Exception e) { if (e.NativeErrorCode != ERROR_DIR_NOT_EMPTY) throw; }
            }
        }

        public void Dispose()
        {
            foreach (var h in held.Values) h.Dispose();
            held.Clear();
        }
    }
}
