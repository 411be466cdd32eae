/*
 * Installs a signed game release and hands control to it, driven from the command line. Main
 * either runs a preflight inspection or calls Install, then maps failures to exit codes and stderr
 * lines. Install checks the bundle's hashes and signatures and has SetupExtract unpack launcher
 * and release files through a staging area. SetupLegacy then moves the old launcher files into an
 * archive folder, and the tree is verified while SetupExtract prints progress lines to stdout.
 * Last, the boot record and pointer are written and read back, and only then is the legacy move
 * committed; otherwise disposing SetupLegacy moves those files back.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using ObnoVo;

namespace GartaRio.Launcher
{
    /// <summary>
    /// Unpacks one verified release and its launcher files into their version folders and prints
    /// progress; it also acts as the progress sink that BridgeTree.Verify reports into during
    /// Install.
    /// </summary>
    internal sealed class SetupExtract : IProgress<UpdateProgress>
    {
        private readonly BridgeRoot root;
        private readonly VerifiedRelease release;
        private readonly long total;
        private readonly int count;
        /// <summary>
        /// A 128 KiB scratch buffer reused by Copy and Matches for every file, so an instance must
        /// work on one file at a time.
        /// </summary>
        private readonly byte[] buffer = new byte[131072];
        /// <summary>
        /// Limits "copy" progress lines to at most one per 200 ms.
        /// </summary>
        private readonly Stopwatch tick = Stopwatch.StartNew();

        internal SetupExtract(BridgeRoot root, VerifiedRelease release)
        {
            this.root = root;
            this.release = release;
            count = release.Manifest.Files.Count;
            // The byte total is the denominator for every progress line, and count is the number
            // of files that must be checked.
            total = release.Manifest.Files.Sum(f => f.Size);
        }

        private void Output(string step, long done, int checkedFiles)
        {
            // Writes "RAN005_PROGRESS|step|bytesDone|bytesTotal|filesChecked" to stdout for the
            // calling process to parse.
            Console.WriteLine("RAN005_PROGRESS|{0}|{1}|{2}|{3}",
                step, done, total, checkedFiles);
        }

        public void Report(UpdateProgress value)
        {
            // Clamps Completed to the file count, then turns the file count into a byte estimate.
            // Example: with 4 files and 1000 bytes, Completed 2 gives "verify" at 500, and
            // Completed 4 or more gives "runtime_check" at 1000.
            int completed = (int)Math.Min(count, value.Completed);
            Output(
                completed < count ? "verify" : "runtime_check",
                total * completed / count,
                completed);
        }

        internal void Complete() { Output("complete", total, count); }

        /// <summary>
        /// Reads at most as many bytes as the expected envelope holds and requires them to equal
        /// it, so a version folder or staged envelope from another release is rejected.
        /// </summary>
        private static void Envelope(
            BridgeRoot root, string path, byte[] bytes)
        {
            using (FileStream file = root.ReadLeaf(path, false))
            {
                BridgePreflight.Require(BridgeRoot.ReadBounded(file, bytes.Length)
                    .SequenceEqual(bytes));
            }
        }

        /// <summary>
        /// Copies exactly size bytes. Example: 300000 bytes takes reads of 131072, 131072 and
        /// 37856. A source that ends early throws EndOfStreamException, which Main reports as an
        /// I/O failure.
        /// </summary>
        private void Copy(Stream input, Stream output, long size)
        {
            long remain = size;
            while (remain > 0)
            {
                int part = input.Read(
                    buffer, 0, (int)Math.Min(remain, buffer.Length));
                if (part == 0) throw new EndOfStreamException();
                output.Write(buffer, 0, part);
                remain -= part;
            }
            // Requires the source to end exactly at the declared size, so an entry longer than the
            // manifest says is rejected.
            BridgePreflight.Require(input.ReadByte() == -1);
        }

        private bool Matches(string path, ReleaseFile file)
        {
            using (FileStream current = root.ReadLeaf(path, false))
            {
                return BridgeStaging.Matches(
                    current, file, CancellationToken.None, buffer);
            }
        }

        /// <summary>
        /// Fills Root/App/versions/&lt;id&gt; (app) or Store/versions/&lt;id&gt; (release) from the
        /// given files. If that folder already exists, files are repaired in place one at a time.
        /// If not, every file and the envelope are staged and then placed as a whole. The opener is
        /// called only for files that must actually be copied.
        /// </summary>
        private void Unpack(BridgeStaging stage, bool app,
            IEnumerable<ReleaseFile> files, byte[] envelope,
            Func<ReleaseFile, Stream> open, string previous)
        {
            string folder = Path.Combine(app ? Path.Combine(root.Root, "App")
                : root.Store, "versions", release.Id);
            string name = app ? ".launcher-envelope.json"
                : ".release-envelope.json";
            bool present = BridgeStaging.Exists(folder);
            // Holds a handle on the existing folder until the finally block, so the folder stays
            // pinned while files inside it are replaced.
            SafeFileHandle pin = present
                ? root.LockFolder(folder, true) : null;
            try
            {
                if (present)
                    Envelope(root, Path.Combine(folder, name), envelope);
                int filesDone = 0;
                long bytesDone = 0;
                foreach (ReleaseFile file in files)
                {
                    // Only release files are counted toward progress. The line is printed before
                    // the counters advance, so it reports the files already handled.
                    if (!app)
                    {
                        if (tick.ElapsedMilliseconds >= 200)
                        {
                            Output("copy", bytesDone, filesDone);
                            tick.Restart();
                        }
                        filesDone += 1;
                        bytesDone += file.Size;
                    }
                    if (present)
                    {
                        string current = SafePaths.Under(folder, file.Path);
                        // An existing player-state file is kept whatever its content. Any other
                        // existing file is skipped only if it matches the manifest.
                        if (BridgeStaging.Exists(current) && (file.MutablePlayerState
                            || Matches(current, file)))
                            continue;
                    }
                    string target = stage.Target(app, file.Path);
                    byte[] settings = null;
                    ReleaseFile expected = file;
                    // Player-state files are carried over from the previous release folder when
                    // one exists there. The expected entry is rebuilt from the carried bytes'
                    // length and hash, so the checks below compare against those bytes instead of
                    // the manifest.
                    if (file.MutablePlayerState && previous != null)
                    {
                        string old = SafePaths.Under(previous, file.Path);
                        if (BridgeStaging.Exists(old))
                        {
                            using (FileStream oldFile = root.ReadLeaf(
                                old, false))
                            {
                                settings = root.ReadSetting(oldFile);
                            }
                            expected = new ReleaseFile
                            {
                                Path = file.Path, MutablePlayerState = true,
                                Size = settings.Length,
                                Sha256 = Hash.Bytes(settings)
                            };
                        }
                    }
                    // A target already in the stage is not written again. Player-state targets are
                    // still re-checked below.
                    if (!BridgeStaging.Exists(target))
                    {
                        if (settings != null)
                            stage.WriteNew(target, s =>
                                s.Write(settings, 0, settings.Length));
                        else
                            using (Stream input = open(file))
                            {
                                stage.WriteNew(target, s =>
                                    Copy(input, s, file.Size));
                            }
                    }
                    if (file.MutablePlayerState)
                        BridgePreflight.Require(Matches(target, expected));
                    if (present)
                        BridgeRepair.Replace(root, folder, expected, target);
                }
                // For a new folder, the envelope is staged last, or checked if a staged copy
                // already exists, and the stage is then placed as the release's version folder.
                if (!present)
                {
                    string target = stage.Target(app, name);
                    if (BridgeStaging.Exists(target))
                        Envelope(root, target, envelope);
                    else stage.WriteNew(target, s =>
                        s.Write(envelope, 0, envelope.Length));
                    stage.Place(
                        app, release.Id, CancellationToken.None);
                }
            }
            finally
            {
                if (pin != null) pin.Dispose();
            }
        }

        /// <summary>
        /// Unpacks the launcher files from bundle/launcher and the release files from
        /// bundle/files.zip. The launcher is done first and uses the signed launcher list bytes as
        /// its envelope.
        /// </summary>
        internal void Run(string bundle, LauncherList launcher,
            byte[] wire, ActiveState current)
        {
            // The previous release folder is used only when an active release with a different id
            // exists. It is pinned for the whole run because player-state files are copied from
            // it.
            string old = current == null || current.ReleaseId == release.Id
                ? null
                : Path.Combine(root.Store, "versions", current.ReleaseId);
            var oldPin = old == null ? null : root.LockFolder(old, true);
            try
            {
                using (var archive = root.ReadLeaf(
                    Path.Combine(bundle, "files.zip"), false))
                using (var zip = new ZipArchive(archive, ZipArchiveMode.Read))
                {
                    // Together with the loop below, this requires the archive to hold exactly as
                    // many entries as the manifest, and every manifest path must name an entry
                    // with the declared uncompressed length. ToDictionary throws on duplicate
                    // entry names.
                    BridgePreflight.Require(zip.Entries.Count == count);
                    Dictionary<string, ZipArchiveEntry> entries =
                        zip.Entries.ToDictionary(
                            e => e.FullName, StringComparer.Ordinal);
                    foreach (ReleaseFile file in release.Manifest.Files)
                    {
                        ZipArchiveEntry entry;
                        BridgePreflight.Require(entries.TryGetValue(
                            file.Path, out entry)
                            && entry.Length == file.Size);
                    }
                    // The stage is keyed by the payload hash, so staged files left by an
                    // interrupted run of the same payload can be found and reused.
                    using (var stage = new BridgeStaging(
                        root, release.PayloadSha256))
                    {
                        Output("copy", 0, 0);
                        Unpack(stage, true, launcher.Files, wire,
                            f => root.ReadLeaf(SafePaths.Under(
                                Path.Combine(bundle, "launcher"), f.Path),
                                false), null);
                        Unpack(stage, false, release.Manifest.Files,
                            release.EnvelopeBytes,
                            f => entries[f.Path].Open(), old);
                        Output("copy", total, count);
                    }
                }
            }
            finally
            {
                if (oldPin != null) oldPin.Dispose();
            }
        }
    }

    /// <summary>
    /// Moves the legacy launcher files listed in BridgePreflight.LegacyFiles, each checked against
    /// its expected digest, from App into App/Support/legacy-&lt;guid&gt;, then deletes the emptied
    /// assets folder. Unless Commit follows a finished Move, Dispose moves them back. Every file
    /// and folder involved is held open by handle for the object's lifetime.
    /// </summary>
    internal sealed class SetupLegacy : IDisposable
    {
        private readonly BridgeRoot root;
        private readonly string app;
        private readonly string assets;
        private readonly string support;
        private readonly string archive;
        private readonly List<Item> files = new List<Item>();
        /// <summary>
        /// Maps folder paths to their open handles. This also records which folders exist, and
        /// Restore uses it to decide what it may recreate or delete.
        /// </summary>
        private readonly Dictionary<string, SafeFileHandle> pins =
            new Dictionary<string, SafeFileHandle>();
        private bool started, moved, removedAssets, committed, disposed;

        private sealed class Item
        {
            /// <summary>
            /// Original and Saved are the file's path in App and in the archive, and Digest is its
            /// expected hex SHA-256. Moved tells which of the two paths it is at now.
            /// </summary>
            internal string Original, Saved, Digest;
            /// <summary>
            /// The handle stays open across both renames, so the same file object is moved, checked
            /// and hashed throughout.
            /// </summary>
            internal FileStream File;
            internal bool Moved;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode,
            SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string path,
            uint access, uint share, IntPtr security, uint mode, uint flags,
            IntPtr template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode,
            SetLastError = true)]
        private static extern bool CreateDirectoryW(string path,
            IntPtr security);
        /// <summary>
        /// Information class 4 is FileDispositionInfo. Setting its flag marks the handle's file or
        /// folder for deletion when the handle closes, and the call fails for a folder that is not
        /// empty.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle
            file, int type, byte[] data, uint size);

        private static IOException Failure()
        {
            return new IOException("無法保全舊版啟動器檔案。",
                new Win32Exception(Marshal.GetLastWin32Error()));
        }

        private SafeFileHandle Open(string path, bool folder)
        {
            SafePaths.NoReparse(path);
            // Opens with DELETE access so the handle can later rename or delete the item. Files
            // are opened with GENERIC_READ and shared for reading only, so no one else can write,
            // rename or delete them while held. Folders get list and read-attribute access and
            // share read and write. The call uses OPEN_EXISTING with backup semantics, so folders
            // can be opened, and with reparse points opened as themselves rather than followed.
            SafeFileHandle file = CreateFileW(
                path, folder ? 0x00010081u : 0x80010000u,
                (uint)(folder ? 3 : 1), IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
            try
            {
                if (file.IsInvalid) throw Failure();
                root.CheckLegacyHandle(file, path, folder);
                return file;
            }
            catch
            {
                file.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Pins App, Support and, if present, assets, then opens and hashes each legacy file that
        /// exists. Any failure disposes what was opened; because Move has not started, nothing is
        /// restored. The GUID in the archive name gives each run its own folder.
        /// </summary>
        internal SetupLegacy(BridgeRoot root)
        {
            this.root = root;
            app = Path.Combine(root.Root, "App");
            assets = Path.Combine(app, "assets");
            support = Path.Combine(app, "Support");
            archive = Path.Combine(support, "legacy-" +
                Guid.NewGuid().ToString("N"));
            try
            {
                root.Validate();
                pins.Add(app, root.LockFolder(app, true));
                pins.Add(support, root.LockFolder(support, true));
                if (BridgeStaging.Exists(assets))
                    pins.Add(assets, Open(assets, true));
                foreach (var pair in BridgePreflight.LegacyFiles)
                {
                    string path = SafePaths.Under(app, pair.Key);
                    if (!BridgeStaging.Exists(path)) continue;
                    var item = new Item
                    {
                        Original = path,
                        Saved = SafePaths.Under(archive, pair.Key),
                        Digest = pair.Value
                    };
                    SafeFileHandle file = Open(path, false);
                    try
                    {
                        // The handle is closed here only if the FileStream could not be built;
                        // after that the stream owns it.
                        item.File = new FileStream(
                            file, FileAccess.Read);
                    }
                    catch
                    {
                        file.Dispose();
                        throw;
                    }
                    files.Add(item);
                    Verify(item);
                }
                CheckSources();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Confirms the open handle is still at the item's current path, then rehashes the whole
        /// file. The position is reset because the previous hash left the stream at its end.
        /// </summary>
        private void Verify(Item item)
        {
            root.CheckLegacyHandle(item.File.SafeFileHandle,
                item.Moved ? item.Saved : item.Original, false);
            item.File.Position = 0;
            using (SHA256 sha = SHA256.Create())
                BridgePreflight.Require(Hash.Hex(
                    sha.ComputeHash(item.File)) == item.Digest);
        }

        private void Check()
        {
            root.Validate();
            foreach (var pair in pins)
                root.CheckLegacyHandle(pair.Value, pair.Key, true);
        }

        /// <summary>
        /// Requires the assets folder to exist exactly when it is pinned, and to contain only names
        /// listed as "assets/&lt;name&gt;" legacy entries. Each legacy path must exist exactly when
        /// an unmoved item holds it, so after Move none may remain.
        /// </summary>
        private void CheckSources()
        {
            Check();
            BridgePreflight.Require(BridgeStaging.Exists(assets)
                == pins.ContainsKey(assets));
            if (pins.ContainsKey(assets))
                foreach (string item in Directory
                    .EnumerateFileSystemEntries(assets))
                    BridgePreflight.Require(BridgePreflight.LegacyFiles
                        .ContainsKey("assets/" + Path.GetFileName(item)));
            foreach (string path in BridgePreflight.LegacyFiles.Keys)
            {
                string full = SafePaths.Under(app, path);
                BridgePreflight.Require(BridgeStaging.Exists(full)
                    == files.Any(f => !f.Moved && f.Original == full));
            }
        }

        private void Create(string path)
        {
            Check();
            // CreateDirectoryW fails if the path already exists, so only folders made here are
            // pinned and later removed.
            if (!CreateDirectoryW(path, IntPtr.Zero)) throw Failure();
            pins.Add(path, Open(path, true));
        }

        private void RemoveEmpty(string path)
        {
            Check();
            if (!SetFileInformationByHandle(
                pins[path], 4, new byte[] { 1 }, 1)) throw Failure();
            pins[path].Dispose();
            pins.Remove(path);
        }

        /// <summary>
        /// Can run only once. It creates archive/assets only if a legacy file lives directly in
        /// assets. Moved is set only after a rename succeeds, so a failure partway leaves exactly
        /// the renamed items for Restore.
        /// </summary>
        internal void Move()
        {
            if (disposed || started)
                throw new InvalidOperationException();
            started = true;
            CheckSources();
            if (files.Count != 0)
            {
                Create(archive);
                if (files.Any(f => Path.GetDirectoryName(f.Original)
                    == assets)) Create(Path.Combine(archive, "assets"));
                foreach (Item item in files)
                {
                    Check();
                    Verify(item);
                    BridgeJournal.Rename(
                        item.File.SafeFileHandle, item.Saved, false);
                    item.Moved = true;
                    root.CheckLegacyHandle(item.File.SafeFileHandle,
                        item.Saved, false);
                }
            }
            CheckSources();
            // Deleting assets fails if anything unlisted remains in it. removedAssets tells
            // Restore to recreate the folder.
            if (pins.ContainsKey(assets))
            {
                RemoveEmpty(assets);
                removedAssets = true;
            }
            moved = true;
        }

        internal void Commit()
        {
            // Commit is allowed only after Move has fully finished, and it stops Dispose from
            // restoring.
            if (disposed || !moved) throw new InvalidOperationException();
            committed = true;
        }

        /// <summary>
        /// Recreates assets if it was removed, then renames each moved item back, but only into a
        /// folder that is pinned. A failed item does not stop the others. Any failure throws
        /// afterwards with the archive path named, and the archive folders are left in place.
        /// </summary>
        private void Restore()
        {
            Exception first = null;
            if (removedAssets)
                try { Create(assets); }
                catch (Exception error) { first = error; }
            foreach (Item item in files.Where(f => f.Moved))
                if (pins.ContainsKey(Path.GetDirectoryName(item.Original)))
                    try
                    {
                        Check();
                        Verify(item);
                        BridgeJournal.Rename(
                            item.File.SafeFileHandle, item.Original, false);
                        item.Moved = false;
                    }
                    catch (Exception error) { first = error; }
            if (first != null)
                throw new IOException("還原有衝突，舊版原件保留在 " + archive,
                    first);
            // Removes archive/assets before archive, and only those created by this object. The
            // deletion completes when the pin is disposed.
            foreach (string path in new[] {
                Path.Combine(archive, "assets"), archive })
                if (pins.ContainsKey(path)) RemoveEmpty(path);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Handles are closed in finally even if Restore throws, which also completes any
            // pending folder deletion.
            try { if (started && !committed) Restore(); }
            finally
            {
                foreach (Item item in files) item.File.Dispose();
                foreach (SafeFileHandle pin in pins.Values) pin.Dispose();
            }
        }
    }

    internal static class SetupSupport
    {
        /// <summary>
        /// Checks a runtime folder that Install's tree verification reports. The name must be
        /// cache, log, sflog or avital, in any case, and no entry inside may be a reparse point.
        /// Example: avital may hold only a folder named log, which is checked again as "log". Other
        /// folders may hold only plain files whose extension is not one of the executable kinds
        /// below.
        /// </summary>
        private static void Runtime(BridgeRoot root, string directory)
        {
            string name = Path.GetFileName(directory).ToLowerInvariant();
            BridgePreflight.Require(name == "cache" || name == "log"
                || name == "sflog" || name == "avital");
            using (SafeFileHandle pin = root.LockFolder(directory, false))
            {
                foreach (string path in Directory
                    .EnumerateFileSystemEntries(directory))
                {
                    FileAttributes attributes = File.GetAttributes(path);
                    BridgePreflight.Require((attributes
                        & FileAttributes.ReparsePoint) == 0);
                    if (name == "avital")
                    {
                        BridgePreflight.Require((attributes
                            & FileAttributes.Directory) != 0
                            && string.Equals(Path.GetFileName(path), "log",
                                StringComparison.OrdinalIgnoreCase));
                        Runtime(root, path);
                        continue;
                    }
                    BridgePreflight.Require((attributes
                        & FileAttributes.Directory) == 0);
                    switch (Path.GetExtension(path).ToLowerInvariant())
                    {
                        case ".exe": case ".dll": case ".ocx":
                        case ".asi": case ".manifest":
                            // Throwing InvalidDataException makes Main report VERIFY with exit
                            // code 13.
                            throw new InvalidDataException();
                    }
                }
            }
        }

        internal static void Install(string bundle, string client,
            BridgeSignatures verifier, string entrySha, long sequence,
            string payloadSha, string archiveSha)
        {
            // These four files stay open for the whole install.
            using (BridgeRoot root = BridgeRoot.Setup(bundle, client))
            using (FileStream entry = root.ReadLeaf(
                Path.Combine(root.Root, "App", "亂世代啟動器.exe"), false))
            using (FileStream launcherStream = root.ReadLeaf(
                Path.Combine(bundle, "compat", "launcher.json"), false))
            using (FileStream releaseStream = root.ReadLeaf(
                Path.Combine(bundle, "compat", "release.json"), false))
            using (FileStream archiveStream = root.ReadLeaf(
                Path.Combine(bundle, "files.zip"), false))
            using (SHA256 checker = SHA256.Create())
            {
                // The installed launcher executable must hash to entrySha before the launcher list
                // is verified against that same hash.
                BridgePreflight.Require(Hash.Hex(
                    checker.ComputeHash(entry)) == entrySha);
                byte[] wire = BridgeRoot.ReadBounded(
                    launcherStream, BridgeSignatures.SmallLimit);
                LauncherList launcher = verifier.Launcher(wire, entrySha);
                VerifiedRelease release = verifier.Game(
                    BridgeRoot.ReadBounded(
                        releaseStream, BridgeSignatures.GameLimit),
                    launcher, DateTime.UtcNow);
                // The signed release must match the sequence and payload hash passed in, and
                // files.zip must hash to archiveSha, before anything is written.
                BridgePreflight.Require(release.Manifest.Sequence == sequence
                    && release.PayloadSha256 == payloadSha
                    && Hash.Hex(checker.ComputeHash(archiveStream)) == archiveSha);
                BridgePreflight.Inspect(root.Root, sequence, payloadSha);
                BridgeGameGuard.EnsureStopped(root);
                root.InitSetup();
                using (var journal = new BridgeJournal(root))
                {
                    // Inspects again inside the journal, after the game has been stopped and setup
                    // initialized, and uses this result as the active release.
                    ActiveState active = BridgePreflight.Inspect(
                        root.Root, sequence, payloadSha);
                    ActiveState next = BridgeBoot.Pointer(release);
                    var extract = new SetupExtract(root, release);
                    // Recorded before Run can create the version folder. Only a folder that
                    // already existed gets the Runtime check during tree verification.
                    bool previous = BridgeStaging.Exists(
                        Path.Combine(root.Store, "versions",
                            release.Id));
                    extract.Run(bundle, launcher, wire, active);
                    using (var legacy = new SetupLegacy(root))
                    {
                        legacy.Move();
                        using (BridgeSlot slot = BridgeSlot.Open(
                            root, next, verifier))
                        {
                            BridgeTree.Verify(
                                slot, extract, CancellationToken.None,
                                !previous ? null : (Action<string>)(
                                    dir => Runtime(root, dir)));
                            // The game is checked again right before the switch, since
                            // verification may take a long time.
                            BridgeGameGuard.EnsureStopped(root);
                            slot.ValidateNamespace();
                            // The boot record is saved before the pointer. Both are then read back
                            // and compared with the new release before the legacy move is
                            // committed.
                            journal.SaveBoot(
                                new BridgeBoot { Confirmed = next, GameStarted = false });
                            journal.SavePointer(next, false);
                            BridgePreflight.Require(BridgeBoot.Same(
                                BridgeSlot.Pointer(root, false), next)
                                && BridgeBoot.Same(
                                    journal.Boot().Confirmed, next));
                            // Any exception before this line lets SetupLegacy's Dispose move the
                            // old launcher files back.
                            legacy.Commit();
                        }
                    }
                    extract.Complete();
                }
            }
        }

        /// <summary>
        /// Walks the inner-exception chain for either Win32 code. The code may appear as a
        /// Win32Exception's code or as an IOException whose HResult is 0x80070000 plus the code.
        /// Example: code 112 becomes 0x80070070. Main checks 112/39 for disk full and 32/33 for
        /// sharing or lock violations.
        /// </summary>
        private static bool NativeCode(Exception error, int first, int second)
        {
            for (; error != null; error = error.InnerException)
            {
                var native = error as Win32Exception;
                if (native != null && (native.NativeErrorCode == first
                    || native.NativeErrorCode == second)) return true;
                if (error is IOException && (error.HResult ==
                    unchecked((int)0x80070000) + first || error.HResult
                    == unchecked((int)0x80070000) + second)) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds "RAN623_SPACE|drive|MiB" with "?" for any value that cannot be found. A drive
        /// letter is read only from a path like "C:\" or "C:/". The shortfall is rounded up to
        /// whole MiB and is 0 when space already suffices. Example: 5,000,000 bytes needed with
        /// 2,000,000 free gives a 3,000,000-byte shortfall, which is 2 MiB with a remainder, so 3.
        /// </summary>
        private static string RetrySpace(string path, long? required)
        {
            string drive = "?";
            string megabytes = "?";
            if (path != null && path.Length >= 3
                && char.ToUpperInvariant(path[0]) >= 'A'
                && char.ToUpperInvariant(path[0]) <= 'Z'
                && path[1] == ':' && (path[2] == '\\' || path[2] == '/'))
            {
                drive = char.ToUpperInvariant(path[0]) + ":";
                if (required.HasValue)
                    try
                    {
                        long available = new DriveInfo(drive + "\\")
                            .AvailableFreeSpace;
                        long needed = required.Value > available
                            ? required.Value - available : 0;
                        megabytes = (needed / (1024 * 1024)
                            + (needed % (1024 * 1024) == 0 ? 0 : 1))
                            .ToString(CultureInfo.InvariantCulture);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    catch (System.Security.SecurityException)
                    {
                    }
            }
            return "RAN623_SPACE|" + drive + "|" + megabytes;
        }

        /// <summary>
        /// Accepts "--preflight &lt;path&gt;" or "--install-owned &lt;bundle&gt; &lt;client&gt;
        /// compat [bytes]". Exit codes: 0 success, 2 bad arguments, 5 access denied, 13
        /// verification failure, 32 disk full, in use or other I/O error, 1 anything else.
        /// </summary>
        private static int Main(string[] args)
        {
            string installPath = null;
            long? required = null;
            try
            {
                if (args.Length == 2 && args[0] == "--preflight")
                {
                    installPath = args[1];
                    BridgePreflight.Inspect(args[1],
                        GeneratedSetup.Sequence,
                        GeneratedSetup.PayloadSha256);
                    return 0;
                }
                if ((args.Length != 4 && args.Length != 5)
                    || args[0] != "--install-owned" || args[3] != "compat")
                    return 2;
                installPath = args[2];
                if (args.Length == 5)
                {
                    long value;
                    // NumberStyles.None allows only plain digits, so signs, spaces and separators
                    // are rejected along with zero.
                    if (!long.TryParse(args[4], NumberStyles.None,
                        CultureInfo.InvariantCulture, out value) || value <= 0)
                        return 2;
                    required = value;
                }
                var routes = new Dictionary<string, string>
                {
                    { "first-player-direct", "/app_run /windowed" }
                };
                BridgeSignatures signatures = new BridgeSignatures(
                    BridgeTrust.Policy(false, routes),
                    BridgeTrust.Policy(true, routes));
                Install(args[1], args[2], signatures,
                    GeneratedSetup.EntrySha256,
                    GeneratedSetup.Sequence,
                    GeneratedSetup.PayloadSha256,
                    GeneratedSetup.ArchiveSha256);
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                Console.Error.WriteLine("RAN500_ERROR|ACCESS");
                return 5;
            }
            catch (InvalidDataException)
            {
                Console.Error.WriteLine("RAN500_ERROR|VERIFY");
                return 13;
            }
            catch (Exception error)
            {
                if (NativeCode(error, 112, 39))
                {
                    Console.Error.WriteLine("RAN500_ERROR|SPACE");
                    Console.Error.WriteLine(RetrySpace(installPath, required));
                    return 32;
                }
                if (NativeCode(error, 32, 33))
                {
                    Console.Error.WriteLine("RAN500_ERROR|IN_USE");
                    return 32;
                }
                if (error is IOException)
                {
                    Console.Error.WriteLine("RAN623_ERROR|IO");
                    return 32;
                }
                return 1;
            }
        }
    }
}
