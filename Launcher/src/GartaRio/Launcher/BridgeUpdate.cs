/*
 * Plans and commits the on-disk side of an in-place update. BridgePlan walks the next release's
 * game and launcher file lists and matches each file against copies already installed: by content
 * hash, or by path for player-editable files. It then totals the distinct content that still has
 * to be fetched. It can also be built straight from a damaged-file list for a repair.
 * BridgeJournal holds the update gate open for its whole lifetime and saves small records (boot
 * record, active/previous pointers, saved index, cleanup counts, carried settings) by writing a
 * write-through temp file and renaming it over the target through its handle; every journal
 * operation first revalidates the root and fails once the journal is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace GartaRio.Launcher {
    internal sealed class BridgePlan {
        /// <summary>
        /// One planned placement. Launcher tells which set it belongs to (App versions or store
        /// versions), and Local is an installed copy to reuse, or null when the content must be
        /// fetched.
        /// </summary>
        internal sealed class Item {
            internal ReleaseFile File;
            internal bool Launcher;
            internal string Local;
        }

        internal long Bytes { get; private set; }
        /// <summary>
        /// Set by the planning constructor when the target version folder already exists; a placed
        /// set contributes no items.
        /// </summary>
        internal bool GamePlaced { get; private set; }
        internal bool LauncherPlaced { get; private set; }
        internal readonly List<Item> Items = new List<Item>();
        internal readonly Dictionary<string, ReleaseFile> Missing = new Dictionary<string, ReleaseFile>(
            StringComparer.Ordinal);

        /// <summary>
        /// Repair plan: every damaged file gets no local source, so each distinct hash lands in
        /// Missing.
        /// </summary>
        internal BridgePlan(IEnumerable<ReleaseFile> damaged) {
            foreach (var file in damaged)
                AddItem(file, false, null);
        }

        private void AddItem(ReleaseFile file, bool launcher, string local) {
            Items.Add(new Item { File = file, Launcher = launcher, Local = local });
            // Only items without a local source are fetched, and each hash is recorded and counted
            // once. Two items sharing a 100-byte hash add 100 to Bytes, not 200, and the checked
            // sum throws OverflowException rather than wrapping.
            if (local == null && !Missing.ContainsKey(file.Sha256)) {
                Missing.Add(file.Sha256, file);
                Bytes = checked(Bytes + file.Size);
            }
        }

        /// <summary>
        /// Refusals run in order (invalid root, elevated process, non-fixed or non-NTFS drive, game
        /// still running), and the first failure stops the rest.
        /// </summary>
        internal static void Preconditions(BridgeRoot root) {
            root.Validate();
            using (var identity = WindowsIdentity.GetCurrent()) {
                if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                    throw new InvalidOperationException("請用一般方式開啟啟動器，或下載完整安裝檔。");
            }
            var drive = new DriveInfo(Path.GetPathRoot(root.Root));
            if (drive.DriveType != DriveType.Fixed || drive.DriveFormat != "NTFS")
                throw new IOException("自動更新需要本機 NTFS 磁碟。請下載完整安裝檔。");
            BridgeGameGuard.EnsureStopped(root);
        }

        /// <summary>
        /// Plans an upgrade from current to next. A next release whose sequence is not strictly
        /// higher is rejected before any disk work, so re-applying or downgrading fails here.
        /// </summary>
        internal BridgePlan(BridgeRoot root, BridgeSlot current, VerifiedRelease next,
            LauncherList launcher, CancellationToken token) {
            if (next.Manifest.Sequence <= current.Release.Manifest.Sequence)
                throw new InvalidDataException("只能更新到較新版本。");
            // local maps a content hash to the first installed path with that hash; settings maps
            // a player-state file's manifest path to its installed path, with keys compared
            // case-insensitively.
            var local = new Dictionary<string, string>(StringComparer.Ordinal);
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Collect(current.GameDirectory, current.Release.Manifest.Files, local, settings);
            Collect(current.LauncherDirectory, current.Launcher.Files, local, settings);
            // The staging folder is keyed by the first 8 characters of the payload hash.
            var staging = Path.Combine(root.Store, "staging", next.PayloadSha256.Substring(0, 8));
            // Probes an object path with a 64-character name, the length of a hex SHA-256, so a
            // root that is too deep fails during planning rather than midway through staging.
            CheckLength(Path.Combine(staging, "objects", new string('a', 64)));
            // Game set first (store versions folder), then launcher set (Root\App\versions); a set
            // whose version folder already exists is marked placed and skipped entirely.
            foreach (var launcherSet in new[] { false, true }) {
                var directory = Path.Combine(launcherSet ? Path.Combine(root.Root, "App") : root.Store,
                    "versions", next.Id);
                var exists = BridgeStaging.Exists(directory);
                if (launcherSet) LauncherPlaced = exists;
                else GamePlaced = exists;
                if (exists) continue;
                foreach (var file in launcherSet ? launcher.Files : next.Manifest.Files) {
                    token.ThrowIfCancellationRequested();
                    var relative = file.Path.Replace('/', '\\');
                    // Both the final and the staging location of every file must fit the path
                    // limits.
                    CheckLength(Path.Combine(directory, relative));
                    CheckLength(Path.Combine(staging, launcherSet ? "launcher" : "game", relative));
                    string source;
                    // Player-state files are reused from the same path in the current install,
                    // whatever their content hash; all other files are reused from any installed
                    // copy with the same hash.
                    if (file.MutablePlayerState)
                        settings.TryGetValue(file.Path, out source);
                    else
                        local.TryGetValue(file.Sha256, out source);
                    // A mapped source that no longer exists falls back to a download.
                    if (source != null && !BridgeStaging.Exists(source)) source = null;
                    AddItem(file, launcherSet, source);
                }
            }
        }

        /// <summary>
        /// Full path must stay under 260 characters and its directory under 248; a 250-character
        /// directory fails however short the file name is.
        /// </summary>
        private static void CheckLength(string path) {
            if (path.Length >= 260 || Path.GetDirectoryName(path).Length >= 248)
                throw new PathTooLongException("安裝路徑太長，請將完整包安裝到較短的資料夾路徑。");
        }

        /// <summary>
        /// settings.Add throws on a player-state path that appears twice across the two lists,
        /// while a repeated hash just keeps its first path.
        /// </summary>
        private static void Collect(string directory, List<ReleaseFile> files,
            Dictionary<string, string> local, Dictionary<string, string> settings) {
            foreach (var file in files) {
                var path = Path.Combine(directory, file.Path.Replace('/', '\\'));
                if (file.MutablePlayerState) {
                    settings.Add(file.Path, path);
                } else if (!local.ContainsKey(file.Sha256)) {
                    local.Add(file.Sha256, path);
                }
            }
        }
    }

    /// <summary>
    /// Every read and write goes through Check, so a disposed journal or a root that no longer
    /// validates stops further changes.
    /// </summary>
    internal sealed class BridgeJournal : IDisposable {
        public const string GateMarker = "GartaRio.PC.Update.v1";

        private readonly BridgeRoot root;
        private readonly string directory;
        private readonly FileStream gate;
        private bool disposed;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string file, uint access, uint share,
            IntPtr security, uint mode, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int infoClass,
            byte[] info, uint size);

        /// <summary>
        /// Pins the journal and validates the root, then opens the gate leaf and requires its first
        /// bytes (at most 64) to equal the ASCII marker exactly. On a mismatch or a read failure
        /// the gate is released before rethrowing, because Dispose never runs for a constructor
        /// that throws.
        /// </summary>
        internal BridgeJournal(BridgeRoot root) {
            this.root = root;
            root.PinJournal();
            root.Validate();
            directory = Path.Combine(root.Store, "update");
            gate = root.ReadLeaf(Path.Combine(directory, "gate"), true);
            try {
                if (!BridgeRoot.ReadBounded(gate, 64).SequenceEqual(Encoding.ASCII.GetBytes(GateMarker)))
                    throw new InvalidDataException("更新鎖識別不符。");
            } catch {
                gate.Dispose();
                throw;
            }
        }

        private void Check() {
            if (disposed) throw new ObjectDisposedException("BridgeJournal");
            root.Validate();
        }

        /// <summary>
        /// Existence is probed first, so an absent optional file returns null while a required one
        /// rethrows FileNotFoundException; content is capped at limit bytes.
        /// </summary>
        private byte[] Read(string name, int limit, bool optional = false) {
            Check();
            var path = Path.Combine(directory, name);
            try { File.GetAttributes(path); } catch (FileNotFoundException) { if (optional) return null; throw; }
            using (var stream = root.ReadLeaf(path, false))
                return BridgeRoot.ReadBounded(stream, limit);
        }

        /// <summary>
        /// Required record: a missing file or a JSON null is an error, and the parsed record must
        /// pass its own validation.
        /// </summary>
        internal BridgeBoot Boot() {
            var state = Json.Read<BridgeBoot>(Read("boot.json", 8192, false));
            if (state == null) throw new InvalidDataException("缺少版本確認紀錄。");
            state.Validate();
            return state;
        }

        internal void SaveBoot(BridgeBoot state) {
            state.Validate();
            Write(Path.Combine(directory, "boot.json"), Json.Write(state));
        }

        /// <summary>
        /// Pointers live in the store root, not the update folder; Write still stages the temp file
        /// in the update folder and renames it across.
        /// </summary>
        internal void SavePointer(ActiveState state, bool previous) {
            BridgeSlot.ValidatePointer(state);
            Write(Path.Combine(root.Store, previous ? "previous.json" : "active.json"), Json.Write(state));
        }

        /// <summary>
        /// Returns null when qa.json is absent; its presence switches every index read and write to
        /// the QA index file.
        /// </summary>
        internal byte[] Enrollment() {
            return Read("qa.json", BridgeSignatures.SmallLimit, true);
        }

        private static string IndexName(bool qa) { return qa ? "index-qa.json" : "index-pc.json"; }

        internal byte[] SavedIndex() {
            return Read(IndexName(Enrollment() != null), BridgeSignatures.SmallLimit, false);
        }

        /// <summary>
        /// Written as CRLF lines: counts 3, 1, 2 give Removed=3, Deferred=1 and Retained=2 on three
        /// lines.
        /// </summary>
        internal void RecordCleanup(int removed, int deferred, int retained) {
            var body = string.Format(CultureInfo.InvariantCulture,
                "Removed={0}\r\nDeferred={1}\r\nRetained={2}\r\n", removed, deferred, retained);
            Write(Path.Combine(directory, "cleanup.txt"), Encoding.ASCII.GetBytes(body));
        }

        /// <summary>
        /// Copies a setting into the next slot only when next is newer than the confirmed boot
        /// sequence, the slot id is valid, the file is both flagged and allowed as mutable, and the
        /// payload is 1 byte to 2 MiB.
        /// </summary>
        internal void CarrySetting(VerifiedRelease next, ReleaseFile setting, byte[] bytes) {
            var boot = Boot();
            if (next.Manifest.Sequence <= boot.Confirmed.Sequence ||
                !BridgeRoot.IsSlot(next.Id) || !setting.MutablePlayerState ||
                !LauncherPolicy.Mutable(setting.Path) || bytes.Length == 0 ||
                bytes.Length > 2097152)
                throw new InvalidDataException("無法移植玩家設定。");
            var slot = Path.Combine(root.Store, "versions", next.Id);
            // Locks slot, data and data\gui from outer to inner before touching the target;
            // identical existing content skips the write.
            using (root.LockFolder(slot, true))
            using (root.LockFolder(Path.Combine(slot, "data"), true))
            using (root.LockFolder(Path.Combine(slot, "data", "gui"), true)) {
                var target = SafePaths.Under(slot, setting.Path);
                using (var old = root.ReadLeaf(target, false)) {
                    if (BridgeRoot.ReadBounded(old, 2097152).SequenceEqual(bytes))
                        return;
                }
                Write(target, bytes);
            }
        }

        internal UpdateIndex CheckIndex(BridgeSignatures verifier, byte[] wire, bool remember) {
            return CheckIndex(verifier, wire, remember, null, null);
        }

        internal UpdateIndex ObserveIndex(BridgeSignatures verifier, byte[] wire, Action<UpdateIndex> validate, Action beforeWrite) {
            // Both callbacks are required, and the index is always remembered when it changed.
            if (validate == null || beforeWrite == null) throw new ArgumentNullException();
            return CheckIndex(verifier, wire, true, validate, beforeWrite);
        }

        /// <summary>
        /// Verifies the wire index against the stored one, the enrollment, the root identity and
        /// the current UTC time, and the caller's validate runs before anything is stored. Only a
        /// changed index is written, with beforeWrite run just before; the stored copy is then read
        /// back and compared, so a write that did not stick throws.
        /// </summary>
        private UpdateIndex CheckIndex(BridgeSignatures verifier, byte[] wire, bool remember, Action<UpdateIndex> validate, Action beforeWrite) {
            var enrollment = Enrollment();
            var name = IndexName(enrollment != null);
            var previous = Read(name, BridgeSignatures.SmallLimit, true);
            var result = verifier.Index(wire, previous, enrollment, root.Identity, DateTime.UtcNow);
            if (validate != null) validate(result);
            if (remember && (previous == null || !wire.SequenceEqual(previous))) {
                if (beforeWrite != null) beforeWrite();
                Write(Path.Combine(directory, name), wire);
                if (!Read(name, BridgeSignatures.SmallLimit, false).SequenceEqual(wire))
                    throw new InvalidDataException("更新索引未能保存。");
            }
            return result;
        }

        /// <summary>
        /// Fills a FILE_RENAME_INFO buffer: ReplaceIfExists in the first byte, a zero RootDirectory
        /// (so target must be a full path), FileNameLength in bytes, then the UTF-16 name and a
        /// two-byte terminator. A 4-character target in a 64-bit process gives 8 name bytes and a
        /// 16 + 4 + 8 + 2 = 30-byte buffer.
        /// </summary>
        internal static void Rename(SafeFileHandle handle, string target, bool replace = true) {
            var bytes = Encoding.Unicode.GetBytes(target);
            var offset = 2 * IntPtr.Size;  // RootDirectory, then FileNameLength
            var info = new byte[offset + 4 + bytes.Length + 2];
            info[0] = replace ? (byte)1 : (byte)0;
            Buffer.BlockCopy(BitConverter.GetBytes(bytes.Length), 0, info, offset, 4);
            Buffer.BlockCopy(bytes, 0, info, offset + 4, bytes.Length);
            if (!SetFileInformationByHandle(handle, 3 /* FileRenameInfo */,
                    info, (uint)info.Length))
                throw new IOException("無法切換版本紀錄。",
                    new Win32Exception(Marshal.GetLastWin32Error()));
        }

        /// <summary>
        /// The temp file is created new with exclusive sharing and write-through, flushed to disk,
        /// then renamed over the target through the same handle, so the target is replaced by one
        /// rename instead of being rewritten in place.
        /// </summary>
        private void Write(string target, byte[] bytes) {
            Check();
            // The target is checked for reparse points here and again just before the rename,
            // which shortens the gap between check and use.
            SafePaths.NoReparse(target);
            var temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            // DELETE access is what allows the handle to be renamed or marked for deletion; the
            // reparse-point flag opens the temp path itself rather than any link it might be.
            using (var handle = CreateFileW(temp, 0x40010000u /* write, delete */, 0u, IntPtr.Zero,
                    1u /* create new */, 0x80000000u | 0x00200000u /* write through, open reparse point */, IntPtr.Zero)) {
                if (handle.IsInvalid) throw new IOException("無法寫入版本紀錄。",
                    new Win32Exception(Marshal.GetLastWin32Error()));
                using (var stream = new FileStream(handle, FileAccess.Write)) {
                    try {
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush(true);
                        Check();
                        SafePaths.NoReparse(target);
                        Rename(handle, target, true);
                    } catch {
                        // On any failure the temp file is marked delete-on-close through
                        // FileDispositionInfo, so it is removed when the handle closes, and the
                        // original error is rethrown.
                        SetFileInformationByHandle(handle, 4 /* delete */, new byte[] { 1 }, 1);
                        throw;
                    }
                }
            }
            // Revalidates after the rename, so a root that changed during the write is reported to
            // the caller.
            Check();
        }

        /// <summary>
        /// Later journal calls throw ObjectDisposedException through Check; the gate is released
        /// here.
        /// </summary>
        public void Dispose() {
            disposed = true;
            gate.Dispose();
        }
    }
}
