/*
 * Anchors a launcher instance to its installation by walking up from the running executable's
 * path, checking each directory name against the expected layout, and holding open handles on
 * every directory from the drive root down to the store folders. Each handle is opened on the link
 * itself and checked to be a plain directory on one volume, and its volume-plus-file-index
 * identity is recorded. Three marker files are then held open and compared byte by byte. Later
 * calls (ReadLeaf, ReadSetting, LockFolder, PinJournal, Validate) reuse those pins and identities,
 * so OpenSelf must come first and Dispose releases everything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace GartaRio.Launcher {
    /// <summary>
    /// Pins the installation directories and marker files on the original volume
    /// before bridge files are opened.
    /// </summary>
    internal sealed partial class BridgeRoot : IDisposable {
        internal const string Launcher = "亂世代啟動器.exe";
        /// <summary>
        /// Expected exact contents of the r481.product and Store\.owner markers; HoldMarker
        /// compares each char with one byte, so only characters below 256 can ever match.
        /// </summary>
        internal const string Product = "GartaRio.PC.Bridge.v1|89BCAB2B-E150-4407-B4D8-E4FCFF6580B4";
        internal const string Owner = "GartaRio.Commercial.Launcher.Store.v1";

        public string Root { get; private set; }
        public string Slot { get; private set; }
        public string Identity { get; private set; }
        /// <summary>
        /// Derived from Root on each read, so it equals Root\client\compat as long as Root is set.
        /// </summary>
        public string Store { get { return Path.Combine(Root, "client\\compat"); } }

        /// <summary>
        /// Keyed by full path, case-insensitively to match Windows; Dictionary.Add throws on a
        /// repeated key, which is why PinJournal checks first.
        /// </summary>
        private readonly Dictionary<string, DirectoryPin> pins = new Dictionary<string, DirectoryPin>(
            StringComparer.OrdinalIgnoreCase);
        private readonly List<FileStream> markers = new List<FileStream>();
        /// <summary>
        /// Null until the first Pin records the drive root's volume serial; Inspect then rejects
        /// any handle on another volume.
        /// </summary>
        private uint? volume;
        private bool disposed;

        private BridgeRoot() { }

        /// <summary>
        /// The numeric part may have up to 19 digits with no leading zero, but TryParse with
        /// NumberStyles.None also requires it to fit in Int64, so
        /// "9999999999999999999-0123456789abcdef" passes the regex and still fails.
        /// </summary>
        internal static bool IsSlot(string value) {
            long ignored;
            return value != null
                && Regex.IsMatch(value, "\\A[1-9][0-9]{0,18}-[0-9a-f]{16}\\z")
                && long.TryParse(value.Substring(0, value.IndexOf('-')),
                    NumberStyles.None, CultureInfo.InvariantCulture, out ignored);
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetModuleFileNameW(IntPtr module, StringBuilder buffer, int capacity);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(
            string path, uint access, uint share, IntPtr security,
            uint disposition, uint flags, IntPtr template);

        [StructLayout(LayoutKind.Sequential)]
        private struct Info {
            /// <summary>
            /// Mirrors BY_HANDLE_FILE_INFORMATION: attributes, three FILETIMEs split into halves,
            /// volume serial, size halves, link count, then file index high and low.
            /// </summary>
            public uint Attr, C1, C2, A1, A2, W1, W2, Volume, S1, S2, Links, High, Low;
            /// <summary>
            /// Volume 0x1A2B3C4D with index 0:5 gives "1A2B3C4D0000000000000005", which identifies
            /// the object on that volume whatever path reaches it.
            /// </summary>
            public string Id { get { return Volume.ToString("X8") + High.ToString("X8") + Low.ToString("X8"); } }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Info info);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder buffer,
            uint capacity, uint flags);

        /// <summary>
        /// A null module handle asks for the current process's executable; entry selects which of
        /// the two layouts Open accepts.
        /// </summary>
        internal static BridgeRoot OpenSelf(bool entry) {
            StringBuilder image = new StringBuilder(32768);
            uint length = GetModuleFileNameW(IntPtr.Zero, image, image.Capacity);
            // A result equal to the capacity means the path was truncated, so it is treated as a
            // failure.
            if (length == 0 || length >= image.Capacity)
                throw new IOException("無法取得啟動器路徑。");
            BridgeRoot result = new BridgeRoot();
            // On any failure the handles pinned so far are released before rethrowing.
            try { result.Open(image.ToString(), entry); return result; }
            catch { result.Dispose(); throw; }
        }

        /// <summary>
        /// Returns the parent directory only if the last path element equals leaf, ignoring case.
        /// </summary>
        private static string Parent(string path, string leaf) {
            if (!string.Equals(Path.GetFileName(path), leaf, StringComparison.OrdinalIgnoreCase))
                throw new IOException("啟動器位置不符，請使用完整安裝檔。");
            return Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Accepted layouts are Root\App\亂世代啟動器.exe for the entry launcher and
        /// Root\App\versions\&lt;slot&gt;\亂世代啟動器.exe otherwise. Every name on that path is
        /// checked.
        /// </summary>
        private void Open(string image, bool entry) {
            string directory = Parent(image, Launcher);
            if (!entry) {
                Slot = Path.GetFileName(directory);
                if (!IsSlot(Slot)) throw new IOException("啟動器版本目錄不符。");
                directory = Parent(Path.GetDirectoryName(directory), "versions");
            }
            // From Root\App\versions\<slot>\ the walk climbs past the slot and "versions" so that
            // directory is Root\App in both layouts.
            Root = InstallationLayout.Normalize(Parent(directory, "App"));

            // Pin the root and then every component. Each directory is opened
            // without FILE_SHARE_DELETE, so none can be renamed while pinned.
            string current = Path.GetPathRoot(Root);
            Pin(current);
            // For Root C:\Games\X, current starts at C:\ and the loop pins C:\Games then
            // C:\Games\X, so the last pin's key is Root and pins[Root] below finds it.
            foreach (string part in Root.Substring(current.Length).Split('\\')) {
                current = Path.Combine(current, part);
                Pin(current);
            }
            Identity = pins[Root].Id;
            Pin(directory);
            Pin(Path.Combine(directory, "versions"));
            if (!entry) Pin(Path.GetDirectoryName(image));
            Pin(Path.Combine(Root, "client"));
            Pin(Store);
            Pin(Path.Combine(Store, "versions"));

            HoldMarker(Path.Combine(Root, "install.identity"),
                "GartaRioDev006266CDEE6|266CDEE6-630B-4418-83FD-C08AE95B720F");
            HoldMarker(Path.Combine(Root, "r481.product"), Product);
            HoldMarker(Path.Combine(Store, ".owner"), Owner);
            Validate();
        }

        /// <summary>
        /// Access is list/read-data plus read-attributes for directories and generic read for
        /// files; share is read+write for directories, read-only for files, none when exclusive; 3
        /// is OPEN_EXISTING; 0x02200000 combines backup semantics, needed to open directories, with
        /// open-reparse-point, so a link is opened itself rather than followed.
        /// </summary>
        private static SafeFileHandle OpenItem(string path, bool directory, bool exclusive = false) {
            SafeFileHandle handle = CreateFileW(path, directory ? 0x01u | 0x80u : 0x80000000u,
                exclusive ? 0u : (directory ? 3u : 1u), IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
            if (!handle.IsInvalid) return handle;
            int error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new IOException("無法開啟安裝項目 " + path, new Win32Exception(error));
        }

        private Info Inspect(SafeFileHandle handle, bool directory) {
            Info info;
            const uint plainDirectory = 0x00000010;
            // The reparse and directory bits must read exactly directory-only for directories and
            // neither for files; a zero file index is also rejected, as is any volume other than
            // the recorded one.
            if (!GetFileInformationByHandle(handle, out info) || (info.Attr & (0x00000400u | 0x00000010u))
                    != (directory ? plainDirectory : 0) || (info.High | info.Low) == 0
                    || (volume.HasValue && volume.Value != info.Volume))
                throw new IOException("遊戲路徑含連結或檔案身分不符。");
            return info;
        }

        private void Pin(string path) {
            SafeFileHandle handle = OpenItem(path, true);
            try {
                Info info = Inspect(handle, true);
                // Only the first pin, the drive root, is compared with its final path; that root
                // fixes the volume for every later check.
                if (!volume.HasValue) {
                    StringBuilder final = new StringBuilder(32768);
                    uint length = GetFinalPathNameByHandleW(handle, final, (uint)final.Capacity, 0u);
                    // With flags 0 the final path carries the \\?\ prefix, so for C:\ it must read
                    // \\?\C:\.
                    if (length == 0 || length >= final.Capacity
                            || !string.Equals(final.ToString(), "\\\\?\\" + path,
                                StringComparison.OrdinalIgnoreCase))
                        throw new IOException("無法確認原始磁碟，請從實際安裝位置開啟。");
                    volume = info.Volume;
                }
                pins.Add(path, new DirectoryPin { Handle = handle, Id = info.Id });
            } catch { handle.Dispose(); throw; }
        }

        private void HoldMarker(string path, string expected) {
            SafeFileHandle handle = OpenItem(path, false);
            try {
                // A marker with more than one hard link is rejected, and the read-only share mode
                // keeps it from being written while held.
                if (Inspect(handle, false).Links != 1)
                    throw new IOException("安裝識別有其他連結。");
                FileStream stream = new FileStream(handle, FileAccess.Read);
                markers.Add(stream);
                // Length is compared with the char count of expected, and ReadByte returns -1 at
                // the end of the file, so a shorter file fails.
                if (stream.Length != expected.Length) throw new IOException("安裝識別長度不符。");
                foreach (char c in expected)
                    if (stream.ReadByte() != c) throw new IOException("安裝識別不符。");
            } catch { handle.Dispose(); throw; }
        }

        internal FileStream ReadLeaf(string path, bool exclusive = false) {
            if (disposed) throw new ObjectDisposedException("BridgeRoot");
            // Paths must sit strictly below Root and already be in full form, so relative segments
            // such as ".." fail the comparison.
            if (!path.StartsWith(Root + "\\", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(Path.GetFullPath(path), path, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("檔案離開安裝目錄。");
            SafePaths.NoReparse(path);
            SafeFileHandle handle = OpenItem(path, false, exclusive);
            try {
                Info info = Inspect(handle, false);
                // With exclusive set no other handle can be open, and the single-link check stops
                // the same file being reached through another name.
                if (exclusive && info.Links != 1)
                    throw new InvalidDataException("更新鎖有其他連結。");
                return new FileStream(handle, FileAccess.Read);
            } catch { handle.Dispose(); throw; }
        }

        /// <summary>
        /// Lets callers compare two handles or a later reopen by volume and file index instead of
        /// by path.
        /// </summary>
        internal string FileIdentity(FileStream file) {
            return Inspect(file.SafeFileHandle, false).Id;
        }

        // The link check and the bounded read share one handle, so the file
        // cannot be swapped between them.
        internal byte[] ReadSetting(FileStream file) {
            if (Inspect(file.SafeFileHandle, false).Links != 1)
                throw new InvalidDataException("玩家設定檔含有其他連結。");
            // 2 MiB, that is 2097152 bytes.
            return ReadBounded(file, 2 * 1024 * 1024);
        }

        private sealed class DirectoryPin {
            public SafeFileHandle Handle;
            public string Id;
        }

        internal void PinJournal() {
            if (disposed) throw new ObjectDisposedException("BridgeRoot");
            string directory = Path.Combine(Store, "update");
            if (!pins.ContainsKey(directory)) Pin(directory);
        }

        /// <summary>Opens a plain directory below the installation root.</summary>
        internal SafeFileHandle LockFolder(string path, bool allowChildren = false) {
            if (disposed) throw new ObjectDisposedException("BridgeRoot");
            if (!path.StartsWith(Root + "\\", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(Path.GetFullPath(path), path, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("目錄離開安裝位置。");
            SafePaths.NoReparse(path);
            const uint attributes = 0x02200000;
            // allowChildren chooses read+write sharing; otherwise only readers may share the
            // folder. The caller owns and must dispose the returned handle.
            SafeFileHandle handle = CreateFileW(path, 0x01u | 0x80u, allowChildren ? 3u : 1u,
                IntPtr.Zero, 3, attributes, IntPtr.Zero);
            try { Inspect(handle, true); return handle; }
            catch { handle.Dispose(); throw; }
        }

        internal static byte[] ReadBounded(FileStream stream, int limit) {
            // Empty and oversized streams are both rejected before allocating, which also keeps
            // the int cast in range.
            if (stream.Length == 0 || stream.Length > limit)
                throw new InvalidDataException("版本紀錄長度不符。");
            byte[] result = new byte[(int)stream.Length];
            // Read may return fewer bytes than requested, so it loops; a zero return before the
            // buffer is full means the file shrank.
            for (int read = 0; read < result.Length;) {
                int bytes = stream.Read(result, read, result.Length - read);
                if (bytes == 0) throw new EndOfStreamException();
                read += bytes;
            }
            return result;
        }

        public void Validate() {
            if (disposed) throw new ObjectDisposedException("BridgeRoot");
            foreach (KeyValuePair<string, DirectoryPin> pin in pins) {
                SafeFileHandle handle = OpenItem(pin.Key, true);
                try {
                    Info info = Inspect(handle, true);
                    // Reopening each path and checking the held handle as well confirms that the
                    // path still names the same object and that the pinned object is unchanged.
                    if (info.Id != pin.Value.Id || Inspect(pin.Value.Handle, true).Id != pin.Value.Id)
                        throw new IOException("安裝目錄已變更，請重新開啟。");
                } finally { if (handle != null) handle.Dispose(); }
            }
        }

        public void Dispose() {
            // Set first so the guarded methods refuse work; the collections are cleared, so a
            // second call does nothing.
            disposed = true;
            foreach (FileStream stream in markers) stream.Dispose();
            foreach (DirectoryPin pin in pins.Values) pin.Handle.Dispose();
            pins.Clear();
            markers.Clear();
        }
    }
}
