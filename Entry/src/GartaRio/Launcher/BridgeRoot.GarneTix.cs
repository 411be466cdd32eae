using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace GartaRio.Launcher {
    /// <summary>
    /// The members only the personal-copy opener uses: opening an installation by its root,
    /// anchoring the personal folder and a stage in it, writing the stage, publishing it as the
    /// copy and writing the copy's binding.
    /// </summary>
    internal sealed partial class BridgeRoot {
        /// <summary>
        /// Folders and files this run created below the root, oldest first, for Rollback.
        /// </summary>
        private readonly List<string> created = new List<string>();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int infoClass, byte[] info, uint size);

        /// <summary>
        /// Opens &lt;root&gt; as an installation, with the same pins and markers as the entry
        /// launcher at &lt;root&gt;\App\亂世代啟動器.exe. Only the names of that path are used.
        /// </summary>
        internal static BridgeRoot OpenInstalled(string root) {
            BridgeRoot result = new BridgeRoot();
            try { result.Open(Path.Combine(root, "App", Launcher), true); return result; }
            catch { result.Dispose(); throw; }
        }

        /// <summary>
        /// Pins a plain folder and every folder above it, creating the missing ones from the top
        /// down. It holds no markers: Identity is the folder's own file ID.
        /// </summary>
        internal static BridgeRoot Anchor(string folder) {
            BridgeRoot result = new BridgeRoot();
            try {
                result.Root = InstallationLayout.Normalize(folder);
                string current = Path.GetPathRoot(result.Root);
                result.Pin(current);
                foreach (string part in result.Root.Substring(current.Length).Split('\\')) {
                    current = Path.Combine(current, part);
                    // Each new folder is made under a parent already pinned. A file at the name
                    // fails here, a link fails in Pin.
                    Directory.CreateDirectory(current);
                    result.Pin(current);
                }
                result.Identity = result.pins[result.Root].Id;
                result.Validate();
                return result;
            } catch { result.Dispose(); throw; }
        }

        /// <summary>
        /// A fresh, empty folder below this root, named so it can be neither an installation ID
        /// nor a binding.
        /// </summary>
        internal string NewStage() {
            Validate();
            string stage = Path.Combine(Root, "stage-" + Guid.NewGuid().ToString("N"));
            SafePaths.NoReparse(stage);
            Directory.CreateDirectory(stage);
            return stage;
        }

        /// <summary>Counts the root itself as created by this run, so Rollback removes it last.</summary>
        internal void RememberRoot() {
            if (disposed) throw new ObjectDisposedException("BridgeRoot");
            created.Add(Root);
        }

        /// <summary>
        /// path must be this root or below it in full form, as in ReadLeaf.
        /// </summary>
        private void Below(string path) {
            if (disposed) throw new ObjectDisposedException("BridgeRoot");
            if ((!string.Equals(path, Root, StringComparison.OrdinalIgnoreCase)
                    && !path.StartsWith(Root + "\\", StringComparison.OrdinalIgnoreCase))
                    || !string.Equals(Path.GetFullPath(path), path, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("檔案離開安裝目錄。");
        }

        /// <summary>
        /// Creates path and the folders between it and the root that are missing, remembering each
        /// one it made. An existing link anywhere on the path is refused.
        /// </summary>
        internal void NewFolder(string path) {
            Below(path);
            string current = Root;
            if (path.Length == Root.Length) return;
            foreach (string part in path.Substring(Root.Length + 1).Split('\\')) {
                current = Path.Combine(current, part);
                SafePaths.NoReparse(current);
                if (Directory.Exists(current)) continue;
                Directory.CreateDirectory(current);
                created.Add(current);
            }
        }

        /// <summary>
        /// CREATE_NEW with generic write and read-attributes (the copy reads the length back), no
        /// sharing, write-through and open-reparse-point, so an existing file or link fails
        /// instead of being overwritten or followed, and the bytes are on disk before the stage is
        /// published. The caller disposes the stream.
        /// </summary>
        internal FileStream NewFile(string path) {
            Below(path);
            SafePaths.NoReparse(path);
            SafeFileHandle handle = CreateFileW(path, 0x40000000u | 0x80u, 0u, IntPtr.Zero, 1, 0x80200000u, IntPtr.Zero);
            if (handle.IsInvalid) {
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new IOException("無法建立個人資料夾檔案 " + path, new Win32Exception(error));
            }
            created.Add(path);
            return new FileStream(handle, FileAccess.Write);
        }

        /// <summary>
        /// Moves the finished stage, a folder directly below this root, to destination beside it.
        /// The stage is opened with delete access and shared with no one; its file ID must be
        /// expectedIdentity, and that same handle is renamed, so no other folder can be published.
        /// An existing destination fails. Access-denied, sharing and lock violations (a scanner
        /// still reading a new file) are retried for up to a minute.
        /// </summary>
        internal void Publish(string stage, string expectedIdentity, string destination) {
            Below(stage);
            Below(destination);
            if (!string.Equals(Path.GetDirectoryName(stage), Root, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(Path.GetDirectoryName(destination), Root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("目錄離開安裝位置。");
            Stopwatch watch = Stopwatch.StartNew();
            while (true) {
                Validate();
                SafePaths.NoReparse(destination);
                using (SafeFileHandle handle = CreateFileW(stage, 0x00010000u | 0x80u, 0u, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero)) {
                    try {
                        if (handle.IsInvalid)
                            throw new IOException("無法完成個人資料夾。", new Win32Exception(Marshal.GetLastWin32Error()));
                        if (Inspect(handle, true).Id != expectedIdentity)
                            throw new InvalidDataException("個人資料夾已變更。");
                        BridgeJournal.Rename(handle, destination, false);
                        return;
                    } catch (IOException error) {
                        Win32Exception win32 = error.InnerException as Win32Exception;
                        int code = win32 == null ? 0 : win32.NativeErrorCode;
                        if ((code != 5 && code != 32 && code != 33) || watch.ElapsedMilliseconds >= 60000) throw;
                    }
                }
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Removes what this run created, newest first, by name only, so it also works after
        /// Dispose. It never throws: it runs while another failure is on its way out. A folder
        /// that still holds something this run did not create stays.
        /// </summary>
        internal void Rollback() {
            for (int i = created.Count - 1; i >= 0; i--) {
                try {
                    if (Directory.Exists(created[i])) Directory.Delete(created[i], false);
                    else File.Delete(created[i]);
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }
            }
            created.Clear();
        }

        /// <summary>
        /// Whether the launcher could not write where it keeps its state and places updates. A
        /// delete-on-close probe file is made in each of those folders; access denied or a write
        /// protected volume means blocked, and any other failure is an error.
        /// </summary>
        internal bool WriteBlocked() {
            Validate();
            foreach (string folder in new[] {
                    Path.Combine(Root, "App", "versions"), Store, Path.Combine(Store, "staging"),
                    Path.Combine(Store, "versions"), Path.Combine(Store, "update") }) {
                SafePaths.NoReparse(folder);
                using (SafeFileHandle probe = CreateFileW(Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp"),
                        0x40000000u | 0x00010000u, 0u, IntPtr.Zero, 1, 0x04000000u | 0x00200000u, IntPtr.Zero)) {
                    if (!probe.IsInvalid) continue;
                    int error = Marshal.GetLastWin32Error();
                    if (error == 5 || error == 19) return true;
                    throw new IOException("無法檢查安裝位置 " + folder, new Win32Exception(error));
                }
            }
            return false;
        }

        /// <summary>
        /// The first binding of this copy is written only while its .first-bind marker, held with
        /// no sharing, holds the same text: the binding is exactly the one the clone recorded.
        /// The binding must not exist yet.
        /// </summary>
        internal void CommitFirstBinding(BridgeRoot home, string bindPath, byte[] text) {
            Validate();
            using (FileStream marker = ReadLeaf(Path.Combine(Root, ".first-bind"), true)) {
                if (!ReadBounded(marker, 129 * 1024).SequenceEqual(text))
                    throw new InvalidDataException("個人資料夾的綁定不符。");
                home.SaveBinding(bindPath, text, false);
            }
        }

        /// <summary>
        /// Writes a binding directly below this root as BridgeJournal writes its records: a fresh
        /// temp file, flushed, then renamed over the binding (or onto a free name when replace is
        /// false). On failure the temp file is marked for deletion.
        /// </summary>
        internal void SaveBinding(string bindPath, byte[] text, bool replace) {
            Below(bindPath);
            if (!string.Equals(Path.GetDirectoryName(bindPath), Root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("檔案離開安裝目錄。");
            Validate();
            SafePaths.NoReparse(bindPath);
            string temp = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".tmp");
            // GENERIC_WRITE plus DELETE for the rename, no sharing, CREATE_NEW, write-through and
            // open-reparse-point.
            using (SafeFileHandle handle = CreateFileW(temp, 0x40000000u | 0x00010000u, 0u, IntPtr.Zero, 1, 0x80200000u, IntPtr.Zero)) {
                if (handle.IsInvalid)
                    throw new IOException("無法寫入個人資料夾的綁定。", new Win32Exception(Marshal.GetLastWin32Error()));
                using (FileStream stream = new FileStream(handle, FileAccess.Write)) {
                    try {
                        stream.Write(text, 0, text.Length);
                        stream.Flush(true);
                        Validate();
                        SafePaths.NoReparse(bindPath);
                        BridgeJournal.Rename(handle, bindPath, replace);
                    } catch { SetFileInformationByHandle(handle, 4, new byte[] { 1 }, 1); throw; }
                }
            }
        }
    }
}
