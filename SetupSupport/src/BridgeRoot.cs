/*
 * Locates the installation from the running executable and keeps its folders from changing
 * underneath the process. Open (launcher) and Setup (installer) check the folder names above the
 * executable. They then pin each directory from the drive root down to the install root and the
 * folders below it, holding open handles that refuse links and record volume and file index.
 * Marker files are held open and compared with fixed text. ReadLeaf, LockFolder and ReadSetting
 * require paths under Root, Validate reopens every pinned path to confirm it still names the same
 * directory, and Dispose releases all handles.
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

namespace GartaRio.Launcher
{
    internal sealed class BridgeRoot : IDisposable
    {
        internal const string Launcher = "亂世代啟動器.exe";
        internal const string Product = "GartaRio.PC.Bridge.v1|89BCAB2B-E150-4407-B4D8-E4FCFF6580B4";
        internal const string Owner = "GartaRio.Commercial.Launcher.Store.v1";
        string identity;
        /// <summary>
        /// Keyed by path, case-insensitively; Dictionary.Add in Pin throws on a path already
        /// pinned, which is why PinJournal checks first.
        /// </summary>
        readonly Dictionary<string, DirectoryPin> pins = new Dictionary<string,DirectoryPin>(StringComparer.OrdinalIgnoreCase);
        readonly List<FileStream> markers = new List<FileStream>();
        /// <summary>
        /// Set by the first Pin; every later Inspect requires this same volume serial.
        /// </summary>
        uint? volume;
        bool disposed;

        BridgeRoot() { }

        /// <summary>
        /// The regex allows 1 to 19 digits without a leading zero, a dash and 16 lowercase hex
        /// digits. TryParse then rejects digit runs above long.MaxValue, so 12-0123456789abcdef
        /// passes while 9999999999999999999-0123456789abcdef fails.
        /// </summary>
        internal static bool IsSlot(string value)
        {
            long parsed;
            return value != null && Regex.IsMatch(value, @"\A[1-9][0-9]{0,18}-[0-9a-f]{16}\z") &&
                long.TryParse(value.Substring(0, value.IndexOf('-')), NumberStyles.None, CultureInfo.InvariantCulture, out parsed);
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern uint GetModuleFileNameW(IntPtr module, StringBuilder buffer, int capacity);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security,
            uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Info info);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder path, uint capacity, uint flags);

        internal static BridgeRoot OpenSelf(bool entry)
        {
            // 32768 characters covers long paths; a returned length equal to the capacity means
            // the name was truncated, so it is refused.
            var builder = new StringBuilder(32768);
            uint length = GetModuleFileNameW(IntPtr.Zero, builder, builder.Capacity);
            if (length == 0 || length >= builder.Capacity) throw new IOException("無法取得啟動器路徑。");
            var result = new BridgeRoot();
            // On any failure the partly opened instance is disposed so its pinned handles don't
            // outlive the exception.
            try { result.Open(builder.ToString(), entry); return result; }
            catch { result.Dispose(); throw; }
        }

        static string Parent(string path, string leaf)
        {
            if (!string.Equals(Path.GetFileName(path), leaf, StringComparison.OrdinalIgnoreCase))
                throw new IOException("啟動器位置不符，請使用完整安裝檔。");
            return Path.GetDirectoryName(path);
        }

        void Open(string image, bool entry)
        {
            string directory = Parent(image, Launcher);
            // The executable must sit directly in App, or for a non-entry launch in
            // App\versions\<slot>, where the slot folder must pass IsSlot; Root is the folder
            // above App.
            if (!entry) { Slot = Path.GetFileName(directory); if (!IsSlot(Slot)) throw new IOException("啟動器版本目錄不符。"); directory = Parent(Path.GetDirectoryName(directory), "versions"); }
            Root = InstallationLayout.Normalize(Parent(directory, "App"));
            string rootPath = Path.GetPathRoot(Root);
            string current = rootPath;
            // Every component from the drive root down to Root is pinned in order, and this first
            // Pin fixes the reference volume.
            Pin(current);
            string remaining = Root.Substring(rootPath.Length);
            foreach (string part in remaining.Split('\\')) { current = Path.Combine(current, part); Pin(current); }
            Identity = pins[Root].Id;
            Pin(directory);
            Pin(Path.Combine(directory, "versions"));
            if (!entry) Pin(Path.GetDirectoryName(image));
            Pin(Path.Combine(Root, "client"));
            Pin(Store);
            Pin(Path.Combine(Store, "versions"));
            // Markers stay open for the life of the instance and must match their expected text
            // exactly.
            HoldMarker(Path.Combine(Root, "install.identity"), "GartaRioDev006266CDEE6|266CDEE6-630B-4418-83FD-C08AE95B720F");
            HoldMarker(Path.Combine(Root, "r481.product"), Product);
            HoldMarker(Path.Combine(Store, ".owner"), Owner);
            // A final Validate confirms no earlier pinned path was swapped while later ones were
            // being opened.
            Validate();
        }

        /// <summary>
        /// Directories request read-attributes and list access, files read access. Sharing is none
        /// when exclusive, otherwise read and write for directories and read only for files. Delete
        /// sharing is never granted, so the item can't be renamed or deleted while the handle is
        /// open. The reparse flag opens a link itself instead of following it, and backup semantics
        /// are needed for a directory handle.
        /// </summary>
        static SafeFileHandle OpenItem(string path, bool directory, bool exclusive = false)
        {
            const uint read = 0x80000000;
            const uint open = 3, openReparse = 0x00200000, backup = 0x02000000;
            SafeFileHandle handle = CreateFileW(path, directory ? 0x81u : read,
                exclusive ? 0u : (directory ? 3u : 1u), IntPtr.Zero, open,
                openReparse | backup, IntPtr.Zero);
            if (!handle.IsInvalid) return handle;
            int code = Marshal.GetLastWin32Error(); handle.Dispose();
            throw new IOException("無法開啟安裝項目 " + path, new Win32Exception(code));
        }

        /// <summary>
        /// The 0x410 mask takes the directory and reparse-point bits: a directory must show only
        /// the directory bit and a file neither, so any reparse point fails. A zero file index or a
        /// volume other than the pinned one fails too.
        /// </summary>
        Info Inspect(SafeFileHandle handle, bool directory)
        {
            Info info;
            if (!GetFileInformationByHandle(handle, out info) ||
                (info.Attr & 0x410u) != (directory ? 16u : 0u) || (info.High | info.Low) == 0 ||
                (volume.HasValue && volume.Value != info.Volume))
                throw new IOException("遊戲路徑含連結或檔案身分不符。");
            return info;
        }

        /// <summary>
        /// On the first pin only, the resolved final path must equal the requested path with the
        /// \\?\ prefix, so a path reached through a mapped or redirected name is refused before its
        /// volume becomes the reference.
        /// </summary>
        void Pin(string path)
        {
            SafeFileHandle handle = OpenItem(path, true);
            try { Info info = Inspect(handle, true);
                if (!volume.HasValue)
                {
                    var actual = new StringBuilder(32768);
                    uint finalLength = GetFinalPathNameByHandleW(handle, actual, (uint)actual.Capacity, 0);
                    if (finalLength == 0 || finalLength >= actual.Capacity || !string.Equals(actual.ToString(),
                        @"\\?\" + path, StringComparison.OrdinalIgnoreCase)) throw new IOException("無法確認原始磁碟，請從實際安裝位置開啟。");
                    volume = info.Volume;
                }
                // The handle stays open in pins until Dispose, and its Id is the baseline Validate
                // compares against.
                pins.Add(path, new DirectoryPin { Handle = handle, Id = info.Id }); }
            catch { handle.Dispose(); throw; }
        }

        /// <summary>
        /// The file must have a single hard link and its bytes must equal the expected text
        /// character by character, length first; the stream stays in markers, so the file remains
        /// open and read-shared only.
        /// </summary>
        void HoldMarker(string path, string expected)
        {
            SafeFileHandle handle = OpenItem(path, false);
            try { if (Inspect(handle, false).Links != 1) throw new IOException("安裝識別有其他連結。");
                var stream = new FileStream(handle, FileAccess.Read); markers.Add(stream);
                if (stream.Length != expected.Length) throw new IOException("安裝識別長度不符。");
                foreach (char value in expected) if (stream.ReadByte() != value) throw new IOException("安裝識別不符。"); }
            catch { handle.Dispose(); throw; }
        }

        /// <summary>
        /// The path must start with Root plus a separator and already be in normalized full form,
        /// because GetFullPath must return it unchanged, which refuses segments such as "..".
        /// Exclusive opens share nothing and also demand a single hard link. The caller owns the
        /// returned stream.
        /// </summary>
        internal FileStream ReadLeaf(string path, bool exclusive = false)
        {
            if (disposed) throw new ObjectDisposedException("BridgeRoot");
            if (!path.StartsWith(Root + @"\", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetFullPath(path), path, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("檔案離開安裝目錄。");
            SafePaths.NoReparse(path);
            SafeFileHandle handle = OpenItem(path, false, exclusive);
            try {
                Info info = Inspect(handle, false);
                if (exclusive && info.Links != 1) throw new InvalidDataException("更新鎖有其他連結。");
                return new FileStream(handle, FileAccess.Read);
            }
            catch { handle.Dispose(); throw; }
        }

        /// <summary>
        /// Gives the same volume-plus-index Id used for pins, also refusing a link or a file on
        /// another volume.
        /// </summary>
        internal string FileIdentity(FileStream file) { return Inspect(file.SafeFileHandle, false).Id; }

        /// <summary>
        /// Player settings must have one hard link and are read whole, up to 2 MiB.
        /// </summary>
        internal byte[] ReadSetting(FileStream file)
        {
            if (Inspect(file.SafeFileHandle, false).Links != 1)
                throw new InvalidDataException("玩家設定檔含有其他連結。");
            return ReadBounded(file, 2097152);
        }

        internal void PinJournal()
        {
            if (disposed) throw new ObjectDisposedException("BridgeRoot");
            string path = Path.Combine(Store, "update");
            if (!pins.ContainsKey(path)) Pin(path);
        }

        /// <summary>
        /// With allowChildren the folder is shared for read and write, otherwise for read only,
        /// which stops others opening it for writing while the caller holds the returned handle;
        /// the caller disposes it.
        /// </summary>
        internal SafeFileHandle LockFolder(string path, bool allowChildren = false)
        {
            if (disposed) throw new ObjectDisposedException("BridgeRoot");
            if (!path.StartsWith(Root + @"\", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetFullPath(path), path, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("目錄離開安裝位置。");
            SafePaths.NoReparse(path);
            SafeFileHandle handle = CreateFileW(path, 0x81, allowChildren ? 3u : 1u, IntPtr.Zero,
                3, 0x00200000 | 0x02000000, IntPtr.Zero);
            try { Inspect(handle, true); return handle; }
            catch { handle.Dispose(); throw; }
        }

        /// <summary>
        /// Empty streams and those over the limit are refused. The loop keeps reading because Read
        /// may return fewer bytes than asked, and a zero read before the end means the stream ended
        /// early.
        /// </summary>
        internal static byte[] ReadBounded(FileStream stream, int limit)
        {
            if (stream.Length == 0 || stream.Length > limit) throw new InvalidDataException("版本紀錄長度不符。");
            var bytes = new byte[(int)stream.Length]; int count = 0;
            while (count < bytes.Length)
            {
                int read = stream.Read(bytes, count, bytes.Length - count);
                if (read == 0) throw new EndOfStreamException(); count += read;
            }
            return bytes;
        }

        /// <summary>
        /// Reopens each pinned path by name and requires both the fresh handle and the held one to
        /// report the pinned Id, so a directory replaced or moved after pinning is caught; the
        /// fresh handle is closed either way.
        /// </summary>
        public void Validate()
        {
            if (disposed) throw new ObjectDisposedException("BridgeRoot");
            foreach (KeyValuePair<string, DirectoryPin> pin in pins)
            {
                SafeFileHandle current = OpenItem(pin.Key, true);
                try { Info info = Inspect(current, true);
                    if (info.Id != pin.Value.Id || Inspect(pin.Value.Handle, true).Id != pin.Value.Id) throw new IOException("安裝目錄已變更，請重新開啟。"); }
                finally { if (current != null) current.Dispose(); }
            }
        }

        /// <summary>
        /// Marks the instance disposed first so checked methods throw afterwards, then closes
        /// marker streams and pinned handles; a second call finds empty collections.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            foreach (FileStream item in markers) item.Dispose();
            foreach (DirectoryPin pin in pins.Values) pin.Handle.Dispose();
            pins.Clear(); markers.Clear();
        }

        /// <summary>
        /// The installer must run as SetupSupport.exe in App\Support, and bundle and client must be
        /// App\bundle and Root\client. It pins the root chain and bundle folders and holds the two
        /// install markers, but not the store owner marker, which InitSetup may still need to
        /// create.
        /// </summary>
        internal static BridgeRoot Setup(string bundle, string client)
        {
            var builder = new StringBuilder(32768);
            uint length = GetModuleFileNameW(IntPtr.Zero, builder, builder.Capacity);
            BridgePreflight.Require(length > 0 && length < builder.Capacity);
            string support = Parent(builder.ToString(), "SetupSupport.exe");
            string app = Parent(support, "Support");
            var result = new BridgeRoot();
            try {
                result.Root = InstallationLayout.Normalize(Parent(app, "App"));
                BridgePreflight.Require(string.Equals(bundle, Path.Combine(app, "bundle"), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(client, Path.Combine(result.Root, "client"), StringComparison.OrdinalIgnoreCase));
                string rootPath = Path.GetPathRoot(result.Root); result.Pin(rootPath);
                foreach (string part in result.Root.Substring(rootPath.Length).Split('\\')) { rootPath = Path.Combine(rootPath, part); result.Pin(rootPath); }
                result.Identity = result.pins[result.Root].Id;
                result.Pin(app);
                result.Pin(support);
                result.Pin(bundle);
                result.Pin(Path.Combine(bundle, "compat"));
                result.Pin(Path.Combine(bundle, "launcher"));
                result.Pin(Path.Combine(bundle, "launcher", "assets"));
                result.HoldMarker(Path.Combine(result.Root, "install.identity"), "GartaRioDev006266CDEE6|266CDEE6-630B-4418-83FD-C08AE95B720F");
                result.HoldMarker(Path.Combine(result.Root, "r481.product"), Product);
                result.Validate(); return result; }
            catch { result.Dispose(); throw; }
        }

        /// <summary>
        /// Writes only when the path doesn't exist; CreateNew with no sharing fails rather than
        /// overwriting if the file appears between check and create, and Flush(true) pushes the
        /// bytes to disk.
        /// </summary>
        void EnsureMarker(string path, string value)
        {
            if (BridgeStaging.Exists(path)) return;
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                byte[] bytes = Encoding.ASCII.GetBytes(value); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
        }

        /// <summary>
        /// Folders are listed parents first, so each is created inside an already pinned parent;
        /// Validate runs before each step and each folder is pinned at once. Since Pin rejects
        /// paths already pinned, this runs once, after Setup, which leaves client unpinned. The
        /// owner marker is created if needed and then held, while the update gate marker is only
        /// created.
        /// </summary>
        internal void InitSetup()
        {
            foreach (string leaf in new[] { @"App\versions", "client", @"client\compat", @"client\compat\versions",
                @"client\compat\staging", @"client\compat\update" })
            {
                string path = Path.Combine(Root, leaf); Validate();
                if (!BridgeStaging.Exists(path)) Directory.CreateDirectory(path);
                Pin(path);
            }
            EnsureMarker(Path.Combine(Store, ".owner"), Owner);
            HoldMarker(Path.Combine(Store, ".owner"), Owner);
            EnsureMarker(Path.Combine(Store, "update", "gate"), "GartaRio.PC.Update.v1");
            Validate();
        }

        /// <summary>
        /// Checks a handle the caller opened: it must pass Inspect on the pinned volume, a file
        /// must have one hard link, and its final path must equal the given path with the \\?\
        /// prefix.
        /// </summary>
        internal void CheckLegacyHandle(SafeFileHandle handle, string path, bool folder)
        {
            Info info = Inspect(handle, folder);
            var actual = new StringBuilder(32768);
            uint length = GetFinalPathNameByHandleW(handle, actual, (uint)actual.Capacity, 0);
            BridgePreflight.Require((folder || info.Links == 1) && length > 0 && length < actual.Capacity &&
                string.Equals(actual.ToString(), @"\\?\" + path, StringComparison.OrdinalIgnoreCase));
        }

        public string Root { get; private set; }
        public string Slot { get; private set; }
        public string Identity { get { return identity; } private set { identity = value; } }
        /// <summary>
        /// Store is Root\client\compat; the owner marker and the update folder sit below it.
        /// </summary>
        public string Store { get { return Path.Combine(Root, @"client\compat"); } }

        /// <summary>
        /// Field order follows the structure GetFileInformationByHandle fills; Id joins the volume
        /// serial and both halves of the file index as 24 hex digits, e.g. volume 0x1A2B3C4D with
        /// index 0 and 0x10 gives 1A2B3C4D0000000000000010.
        /// </summary>
        struct Info
        {
            public uint Attr, C1, C2, A1, A2, W1, W2, Volume, S1, S2, Links, High, Low;
            public string Id { get { return Volume.ToString("X8") + High.ToString("X8") + Low.ToString("X8"); } }
        }
        sealed class DirectoryPin { public SafeFileHandle Handle; public string Id; }
    }
}
