/*
 * Guards the update directory under the install store and performs the journal's reads and writes
 * there while the gate file is held open. The constructor opens update/gate and checks its first
 * bytes against GateMarker. Each later call runs Check, which fails after Dispose and revalidates
 * the root. Reads are size-bounded; writes go to a new temporary file in the update directory, are
 * flushed to disk and then renamed over the target through the same handle. CheckIndex verifies a
 * downloaded index against the saved one and stores it only when it differs.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace GartaRio.Launcher {
    internal sealed class BridgeJournal : IDisposable {
        public const string GateMarker = "GartaRio.PC.Update.v1";
        private readonly BridgeRoot root;
        private readonly string directory;
        private readonly FileStream gate;
        private bool disposed;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string file, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int infoClass, byte[] info, uint size);
        /// <summary>
        /// Opened through BridgeEntry.Acquire; the gate stream stays open until Dispose, and is
        /// closed before rethrowing if the marker check fails.
        /// </summary>
        internal BridgeJournal(BridgeRoot root) {
            this.root = root; root.PinJournal(); root.Validate(); directory = Path.Combine(root.Store, "update");
            gate = root.ReadLeaf(Path.Combine(directory, "gate"), true);
            try { if(!BridgeRoot.ReadBounded(gate, 64).SequenceEqual(Encoding.ASCII.GetBytes(GateMarker))) throw new InvalidDataException("更新鎖識別不符。"); }
            catch { gate.Dispose(); throw; }
        }
        private void Check() { if(disposed) throw new ObjectDisposedException("BridgeJournal"); root.Validate(); }
        /// <summary>
        /// Only a missing file may yield null, and only when optional is set; the content is read
        /// through ReadLeaf with the given byte limit.
        /// </summary>
        private byte[] Read(string name, int limit, bool optional = false) {
            Check(); string file = Path.Combine(directory, name);
            try { File.GetAttributes(file); } catch(FileNotFoundException) { if(optional) return null; throw; }
            using(FileStream stream = root.ReadLeaf(file, false)) return BridgeRoot.ReadBounded(stream, limit);
        }
        /// <summary>
        /// boot.json is capped at 8192 bytes and must parse to a non-null state that passes
        /// Validate.
        /// </summary>
        internal BridgeBoot Boot() { BridgeBoot value = Json.Read<BridgeBoot>(Read("boot.json", 8192)); if(value == null) throw new InvalidDataException("缺少版本確認紀錄。"); value.Validate(); return value; }
        internal void SaveBoot(BridgeBoot state) { state.Validate(); Write(Path.Combine(directory, "boot.json"), Json.Write(state)); }
        /// <summary>
        /// Pointer files sit in the store root, not the update directory; Write still stages them
        /// in the update directory before renaming.
        /// </summary>
        internal void SavePointer(ActiveState state, bool previous) { BridgeSlot.ValidatePointer(state); Write(Path.Combine(root.Store, previous ? "previous.json" : "active.json"), Json.Write(state)); }
        internal byte[] Enrollment() { return Read("qa.json", BridgeSignatures.SmallLimit, true); }
        private static string IndexName(bool qa) { return qa ? "index-qa.json" : "index-pc.json"; }
        /// <summary>
        /// The presence of qa.json switches saved-index reads and writes between index-qa.json and
        /// index-pc.json.
        /// </summary>
        internal byte[] SavedIndex() { return Read(IndexName(Enrollment() != null), BridgeSignatures.SmallLimit); }
        internal void RecordCleanup(int removed, int deferred, int retained) {
            string text = String.Format(CultureInfo.InvariantCulture, "Removed={0}\r\nDeferred={1}\r\nRetained={2}\r\n", removed, deferred, retained);
            Write(Path.Combine(directory, "cleanup.txt"), Encoding.ASCII.GetBytes(text));
        }
        internal void CarrySetting(VerifiedRelease next, ReleaseFile setting, byte[] bytes) {
            BridgeBoot boot = Boot();
            // Accepted only for a strictly newer sequence than the confirmed one, a slot id, a
            // setting marked mutable by both the release file and the policy, and 1 to 2097152
            // bytes.
            if(next.Manifest.Sequence <= boot.Confirmed.Sequence || !BridgeRoot.IsSlot(next.Id) || !setting.MutablePlayerState || !LauncherPolicy.Mutable(setting.Path) || bytes.Length == 0 || bytes.Length > 2097152L) throw new InvalidDataException("無法移植玩家設定。");
            string version = Path.Combine(root.Store, "versions", next.Id);
            // The version, data and data/gui folders stay locked while the file is compared and
            // replaced.
            using(SafeFileHandle version_handle = root.LockFolder(version, true))
            using(SafeFileHandle data_handle = root.LockFolder(Path.Combine(version, "data"), true))
            using(SafeFileHandle gui_handle = root.LockFolder(Path.Combine(version, "data", "gui"), true)) {
            string path = SafePaths.Under(version, setting.Path);
            // Identical content returns without writing.
            using(FileStream old = root.ReadLeaf(path, false)) if(BridgeRoot.ReadBounded(old, 2097152).SequenceEqual(bytes)) return;
            Write(path, bytes);
            }
        }
        internal UpdateIndex CheckIndex(BridgeSignatures verifier, byte[] wire, bool remember) { return CheckIndex(verifier, wire, remember, null, null); }
        internal UpdateIndex ObserveIndex(BridgeSignatures verifier, byte[] wire, Action<UpdateIndex> validate, Action beforeWrite) { if(validate == null || beforeWrite == null) throw new ArgumentNullException(); return CheckIndex(verifier, wire, true, validate, beforeWrite); }
        private UpdateIndex CheckIndex(BridgeSignatures verifier, byte[] wire, bool remember, Action<UpdateIndex> validate, Action beforeWrite) {
            byte[] enrollment = Enrollment(); string name = IndexName(enrollment != null);
            byte[] old = Read(name, BridgeSignatures.SmallLimit, true);
            // Verification uses the stored index for the same channel, the enrollment, the root
            // identity and the current UTC time.
            UpdateIndex parsed = verifier.Index(wire, old, enrollment, root.Identity, DateTime.UtcNow);
            if(validate != null) validate(parsed);
            // The wire bytes are written only when remembered and different from the stored copy,
            // after beforeWrite runs, and are then read back and compared.
            if(remember && (old == null || !wire.SequenceEqual(old))) { if(beforeWrite != null) beforeWrite(); Write(Path.Combine(directory, name), wire); if(!Read(name, BridgeSignatures.SmallLimit).SequenceEqual(wire)) throw new InvalidDataException("更新索引未能保存。"); }
            return parsed;
        }
        /// <summary>
        /// Builds a rename record for SetFileInformationByHandle class 3: the replace flag at
        /// offset 0, a zero root handle, the name's byte length at offset 2*IntPtr.Size, then the
        /// UTF-16 name and two zero bytes. On 64-bit the length sits at 16 and the name starts at
        /// 20.
        /// </summary>
        internal static void Rename(SafeFileHandle handle, string target, bool replace = true) {
            byte[] name = Encoding.Unicode.GetBytes(target);
            int header = 2 * IntPtr.Size; byte[] record = new byte[header + 4 + name.Length + 2]; record[0] = (byte)(replace ? 1 : 0);
            Buffer.BlockCopy(BitConverter.GetBytes(name.Length), 0, record, header, 4); Buffer.BlockCopy(name, 0, record, header + 4, name.Length);
            if(!SetFileInformationByHandle(handle, 3, record, (uint)record.Length)) throw new IOException("無法切換版本紀錄。", new Win32Exception(Marshal.GetLastWin32Error()));
        }
        private void Write(string target, byte[] bytes) {
            // The temporary name is a fresh GUID in the update directory.
            Check(); SafePaths.NoReparse(target); string temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            const uint write_through = 0x80000000, open_reparse = 0x00200000;
            // Creates the file new, with no sharing, write-through and without following reparse
            // points; delete access lets the same handle rename it.
            using(SafeFileHandle handle = CreateFileW(temp, 0x40000000 | 0x00010000, 0, IntPtr.Zero, 1, write_through | open_reparse, IntPtr.Zero)) {
            if(handle.IsInvalid) throw new IOException("無法寫入版本紀錄。", new Win32Exception(Marshal.GetLastWin32Error()));
            using(FileStream stream = new FileStream(handle, FileAccess.Write)) {
                // If writing, flushing or renaming throws, the handle is flagged with class 4 so
                // the temporary file is deleted when it closes, and the error is rethrown.
                try {
                    // Flush(true) reaches disk before the rename, and the root and target are
                    // checked again right before the target is replaced.
                    stream.Write(bytes, 0, bytes.Length); stream.Flush(true); Check(); SafePaths.NoReparse(target); Rename(handle, target);
                } catch { SetFileInformationByHandle(handle, 4, new byte[] { 1 }, 1); throw; }
            }
            }
            Check();
        }
        public void Dispose() { disposed = true; gate.Dispose(); }
    }
}
