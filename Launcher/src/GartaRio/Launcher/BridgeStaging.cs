/*
 * Builds a staging tree for one payload under the store's staging folder, writes and hard-links
 * release files into it, and moves a finished launcher or game subtree into a versions slot. The
 * constructor claims the directory with an owner file tied to the payload hash and keeps that file
 * open for the object's lifetime. Each folder it uses is registered with a lock handle, and
 * folders below the staging directory also hold a .hold guard file; writes and links are accepted
 * only inside registered folders. Place releases the handles of the subtree it moves, and Dispose
 * releases the rest.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace GartaRio.Launcher
{
    internal sealed class BridgeStaging : IDisposable
    {
        readonly BridgeRoot root;
        FileStream marker;
        internal string DirectoryPath { get; private set; }
        internal string Objects { get; private set; }
        /// <summary>
        /// Lock handles keyed by full folder path, compared case-insensitively; a path can serve as
        /// a parent only once it is listed here.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, SafeFileHandle> folders =
            new System.Collections.Generic.Dictionary<string, SafeFileHandle>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Exclusive delete-on-close .hold files for folders under DirectoryPath, released together
        /// with their locks.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, FileStream> guards =
            new System.Collections.Generic.Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFileW(string path, uint access, uint share,
            IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetFileInformationByHandle(
            SafeFileHandle file, int kind, byte[] info, uint length);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateHardLinkW(string destination, string source, IntPtr security);

        internal BridgeStaging(BridgeRoot root, string payloadHash)
        {
            // The first eight characters of the checked hash name the staging directory.
            if (!BridgeSignatures.Digest(payloadHash)) throw new InvalidDataException();
            this.root = root;
            // Any failure releases the handles gathered so far before rethrowing.
            try
            {
                root.Validate();
                var staging = System.IO.Path.Combine(root.Store, "staging");
                folders.Add(staging, root.LockFolder(staging, false));
                DirectoryPath = Folder(staging, payloadHash.Substring(0, 8));
                var owner = System.IO.Path.Combine(DirectoryPath, "owner");
                var expected = Encoding.ASCII.GetBytes("GartaRio.PC.Update.v1|" + payloadHash);
                // An owner file is written only into an empty directory, so a folder holding
                // unowned data is refused rather than adopted.
                if (!Exists(owner))
                {
                    if (Directory.EnumerateFileSystemEntries(DirectoryPath).Any())
                        throw new IOException("暫存位置已有其他資料。");
                    WriteNew(owner, s => s.Write(expected, 0, expected.Length));
                }
                // At most 128 bytes of the owner file are compared with the expected tag and hash.
                marker = root.ReadLeaf(owner, false);
                if (!BridgeRoot.ReadBounded(marker, 128).SequenceEqual(expected))
                    throw new IOException("暫存版本不符。");
                Objects = Folder(DirectoryPath, "objects");
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// A reparse point throws instead of counting as present; a missing file or parent
        /// directory returns false.
        /// </summary>
        internal static bool Exists(string path)
        {
            try
            {
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("更新位置含有連結。");
                return true;
            }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }

        /// <summary>
        /// Folders must be built top-down because the parent has to be registered already; a
        /// repeated call returns the cached path without touching the disk.
        /// </summary>
        string Folder(string parent, string name)
        {
            var path = System.IO.Path.Combine(parent, name);
            if (!folders.ContainsKey(path))
            {
                if (!folders.ContainsKey(parent)) throw new InvalidOperationException();
                if (!Exists(path)) Directory.CreateDirectory(path);
                folders.Add(path, root.LockFolder(path, false));
                // DirectoryPath is still null while the hash directory itself is created, so only
                // folders below it get a guard.
                if (DirectoryPath != null)
                {
                    // CreateNew makes this fail if a .hold file already exists.
                    guards.Add(path, new FileStream(System.IO.Path.Combine(path, ".hold"),
                        FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose));
                    // The shared lock is taken before the first one is released, so the folder is
                    // never unlocked in between.
                    var shared = root.LockFolder(path, true);
                    folders[path].Dispose();
                    folders[path] = shared;
                }
            }
            return path;
        }

        internal string Target(bool launcher, string relative)
        {
            // For example, game with "bin/x64/a.dll" registers game, bin and x64 in turn and
            // returns game\bin\x64\a.dll.
            var folder = Folder(DirectoryPath, launcher ? "launcher" : "game");
            if (relative != (launcher ? ".launcher-envelope.json" : ".release-envelope.json"))
                SafePaths.Relative(relative);
            var parts = relative.Split('/');
            for (var i = 0; i < parts.Length - 1; i++) folder = Folder(folder, parts[i]);
            return System.IO.Path.Combine(folder, parts[parts.Length - 1]);
        }

        void CheckTarget(string path)
        {
            // The parent must be registered, the path must lie strictly inside DirectoryPath, and
            // GetFullPath must leave it unchanged, so paths with relative segments are refused.
            if (!folders.ContainsKey(System.IO.Path.GetDirectoryName(path)) ||
                !path.StartsWith(DirectoryPath + "\\", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(path, System.IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("暫存路徑不符。");
        }

        /// <summary>
        /// The file is created with no sharing; Disposition is set before the callback and cleared
        /// only after Flush(true), so if write throws the clearing step never runs.
        /// </summary>
        internal void WriteNew(string path, Action<FileStream> write)
        {
            CheckTarget(path);
            using (var handle = CreateFileW(path,
                0x40000000u | 0x00010000u, 0u, IntPtr.Zero, 1u, 0x00200000u,
                IntPtr.Zero))
            {
                if (handle.IsInvalid)
                    throw new IOException("無法建立暫存檔。", new Win32Exception(Marshal.GetLastWin32Error()));
                Disposition(handle, true);
                using (var stream = new FileStream(handle, FileAccess.Write, 64 * 1024, false))
                {
                    write(stream);
                    stream.Flush(true);
                    Disposition(handle, false);
                }
            }
        }

        static void Disposition(SafeFileHandle handle, bool delete)
        {
            if (!SetFileInformationByHandle(handle, 4, new[] { (byte)(delete ? 1 : 0) }, 1u))
                throw new IOException("無法完成暫存檔。", new Win32Exception(Marshal.GetLastWin32Error()));
        }

        /// <summary>
        /// Allocates a fresh 64 KiB buffer; the other overload lets a caller reuse one across
        /// files.
        /// </summary>
        internal static bool Matches(FileStream stream, ReleaseFile file, CancellationToken token)
        {
            return Matches(stream, file, token, new byte[64 * 1024]);
        }

        internal static bool Matches(FileStream stream, ReleaseFile file,
            CancellationToken token, byte[] buffer)
        {
            // A size mismatch returns false without reading; otherwise the stream is hashed from
            // position 0, checking cancellation per read, and the hex digest is compared by
            // ordinal equality.
            if (stream.Length != file.Size) return false;
            stream.Position = 0L;
            using (var hash = SHA256.Create())
            {
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    token.ThrowIfCancellationRequested();
                    hash.TransformBlock(buffer, 0, count, null, 0);
                }
                hash.TransformFinalBlock(buffer, 0, 0);
                return Hash.Hex(hash.Hash) == file.Sha256;
            }
        }

        internal void Link(string source, string target)
        {
            CheckTarget(target);
            // The source stays open across the link, and its file identity must equal that of the
            // new target, or the call throws.
            using (var before = root.ReadLeaf(source, false))
            {
                if (!CreateHardLinkW(target, source, IntPtr.Zero))
                    throw new IOException("無法連結版本檔案。", new Win32Exception(Marshal.GetLastWin32Error()));
                using (var after = root.ReadLeaf(target, false))
                    if (root.FileIdentity(before) != root.FileIdentity(after))
                        throw new InvalidDataException("連結的來源已更換。");
            }
        }

        internal void Place(bool launcher, string id, CancellationToken token)
        {
            if (!BridgeRoot.IsSlot(id)) throw new InvalidDataException();
            var source = System.IO.Path.Combine(DirectoryPath, launcher ? "launcher" : "game");
            var versions = launcher ? System.IO.Path.Combine(root.Root, "App", "versions")
                : System.IO.Path.Combine(root.Store, "versions");
            var slot = System.IO.Path.Combine(versions, id);

            // Every lock and guard in the source subtree is released and forgotten before the
            // move, and the .hold files delete themselves on close.
            foreach (var value in folders.Keys.Where(x => x == source ||
                x.StartsWith(source + "\\", StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                guards[value].Dispose();
                guards.Remove(value);
                folders[value].Dispose();
                folders.Remove(value);
            }
            // Retry access-denied, sharing and lock violations for up to a minute.
            var watch = Stopwatch.StartNew();
            for (; ; )
            {
                // Each attempt re-checks the root and that neither source nor slot is a reparse
                // point.
                token.ThrowIfCancellationRequested();
                root.Validate();
                SafePaths.NoReparse(source);
                SafePaths.NoReparse(slot);
                try { Directory.Move(source, slot); break; }
                catch (IOException exception)
                {
                    // The low 16 bits of HResult hold the Win32 error code; cancellation ends the
                    // 300 ms wait early and the next pass throws.
                    var code = exception.HResult & 0xffff;
                    if ((code == 5 || code == 32 || code == 33) && watch.ElapsedMilliseconds < 60000)
                    { token.WaitHandle.WaitOne(300); continue; }
                    throw;
                }
            }
            root.Validate();
        }

        /// <summary>
        /// The owner marker closes first, then guards before folder locks; clearing the
        /// dictionaries keeps a second call from reaching those handles again.
        /// </summary>
        public void Dispose()
        {
            if (marker != null) marker.Dispose();
            foreach (var value in guards.Values) value.Dispose();
            guards.Clear();
            foreach (var value in folders.Values) value.Dispose();
            folders.Clear();
        }
    }
}
