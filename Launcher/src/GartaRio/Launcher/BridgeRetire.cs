/*
 * Retires release data that the confirmed slot no longer needs. It deletes older slot trees and
 * staged download caches, and it moves native game logs into a shared logs folder. A file is
 * deleted only after its contents are proven equal to a signed manifest entry or to bytes read
 * earlier. Sweep verifies the boot state, clears the confirmed release's own stages, then calls
 * Older for each older slot. Older runs ClearCache, ArchiveLogs and Clean, which recurses through
 * CleanFolder. BeforeSpace separately frees objects in stages owned by older releases. Every
 * removal funnels through Remove, and all methods add to the shared Removed, Retained and Deferred
 * counters, which Sweep writes to the journal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace GartaRio.Launcher {
    /// <summary>
    /// The counters accumulate over every call made on one instance. They are not reset between
    /// calls.
    /// </summary>
    internal sealed class BridgeRetire {
        private readonly BridgeRoot root;
        /// <summary>
        /// One 128 KiB buffer is reused by every content comparison in Remove, so calls on the same
        /// instance must not overlap.
        /// </summary>
        private readonly byte[] buffer = new byte[128 * 1024];
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(
            string path,
            uint access,
            uint share,
            IntPtr security,
            uint mode,
            uint flags,
            IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(
            SafeFileHandle handle,
            int kind,
            byte[] info,
            uint length);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(
            SafeFileHandle handle,
            int kind,
            [Out] byte[] info,
            uint length);
        /// <summary>
        /// Counts files deleted, plus logs renamed into the archive.
        /// </summary>
        public int Removed { get; private set; }
        /// <summary>
        /// Counts entries left in place on purpose: reparse points, reserved names, unlisted
        /// entries, content mismatches, extra streams and non-log files.
        /// </summary>
        public int Retained { get; private set; }
        /// <summary>
        /// Counts removals that failed with I/O or access errors, and checks that could not be
        /// proven. A change in this counter stops Older from deleting envelopes.
        /// </summary>
        public int Deferred { get; private set; }
        internal BridgeRetire(BridgeRoot root) { this.root = root; }

        /// <summary>
        /// Returns true only when the handle's file has exactly one hard link and exactly one
        /// stream, the unnamed data stream. Staged objects failing this test are retained rather
        /// than deleted.
        /// </summary>
        private static bool SingleUnnamedStream(SafeFileHandle handle)
        {
            var info = new byte[128];
            // Standard-info class: after two 8-byte size fields, the link count at offset 16 must
            // be 1.
            if (!GetFileInformationByHandleEx(handle, 1, info, (uint)info.Length)
                || BitConverter.ToUInt32(info, 16) != 1) {
                return false;
            }
            // Stream-info class: a next-entry offset of 0 means no further streams follow. A name
            // length of 14 bytes is seven UTF-16 characters.
            if (!GetFileInformationByHandleEx(handle, 7, info, (uint)info.Length)
                || BitConverter.ToUInt32(info, 0) != 0
                || BitConverter.ToUInt32(info, 4) != 14) {
                return false;
            }
            // The stream name begins at offset 24, after the offset, the length and two 8-byte
            // size fields.
            string name = Encoding.Unicode.GetString(info, 24, 14);
            return name == "::$DATA";
        }

        /// <summary>
        /// Compares one leaf or one path segment, ignoring case. CleanFolder never removes these
        /// names, and OldObjects excludes any object whose manifest path contains one as a segment.
        /// </summary>
        private static bool Reserved(string name)
        {
            return name.Equals("private", StringComparison.OrdinalIgnoreCase)
                || name.Equals(".private", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ServerConfig.txt", StringComparison.OrdinalIgnoreCase)
                || name.Equals("auth.json", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletes one file, or renames it to logTarget, only after checks on the open handle pass.
        /// A non-null expected demands a size and hash match. A non-null stageToken also demands a
        /// single stream and link, and it honours cancellation. Plain deletion without expected is
        /// refused.
        /// </summary>
        private void Remove(
            string path,
            ReleaseFile expected,
            string logTarget = null,
            CancellationToken? stageToken = null)
        {
            // A path that no longer exists is silently skipped and counted nowhere.
            if (!BridgeStaging.Exists(path)) { return; }
            // These standard Win32 values request read plus delete access and let others share the
            // file only for reading. They open the file only if it exists, and open a reparse
            // point itself rather than its target.
            const uint Access = 0x80010000;
            const uint Share = 0x00000001;
            const uint Existing = 3;
            const uint Reparse = 0x00200000;
            const uint Sequential = 0x08000000;
            const int DispositionInfo = 4;
            // Verification and deletion use this one handle, so the file that passed the checks is
            // the file deleted even if the path changes meanwhile.
            using (var handle = CreateFileW(
                path,
                Access,
                Share,
                IntPtr.Zero,
                Existing,
                Reparse | Sequential,
                IntPtr.Zero)) {
                // A failed open becomes an IOException, which TryRemove turns into Deferred.
                if (handle.IsInvalid) {
                    throw new IOException(
                        "檔案仍在使用。",
                        new Win32Exception(Marshal.GetLastWin32Error()));
                }
                using (var stream = new FileStream(handle, FileAccess.Read)) {
                    root.FileIdentity(stream);
                    if (stageToken != null && !SingleUnnamedStream(handle)) {
                        Retained++;
                        return;
                    }
                    // Checks the stream against expected's size and hash using the shared buffer.
                    // A mismatch leaves the file in place.
                    if (expected != null && !BridgeStaging.Matches(
                        stream,
                        expected,
                        stageToken ?? CancellationToken.None,
                        buffer)) {
                        Retained++;
                        return;
                    }
                    // Checked after the possibly long comparison and before the irreversible step,
                    // so a cancel leaves the file untouched.
                    if (stageToken != null) { stageToken.Value.ThrowIfCancellationRequested(); }
                    // Log branch: the file must start with a native log header line before it is
                    // renamed. The false argument is passed to Rename.
                    if (logTarget != null) {
                        if (!NativeLogHeader(stream)) {
                            Retained++;
                            return;
                        }
                        BridgeJournal.Rename(handle, logTarget, false);
                    }
                    else {
                        // Deletion needs proof. Without an expected entry or a log target, the
                        // call throws, and TryRemove does not catch this.
                        if (expected == null) { throw new InvalidDataException(); }
                        // Writing 1 into the disposition info marks the file for deletion when the
                        // handle closes, at the end of the using block.
                        if (!SetFileInformationByHandle(
                            handle,
                            DispositionInfo,
                            new byte[] { 1 },
                            1)) {
                            throw new IOException(
                                "無法移除舊版檔案。",
                                new Win32Exception(Marshal.GetLastWin32Error()));
                        }
                    }
                    // Counted for both a rename and a delete.
                    Removed++;
                }
            }
        }

        /// <summary>
        /// Deletes the folder only when it has no entries. The non-recursive delete throws rather
        /// than lose an entry that appears after the check. Reparse checking comes first through
        /// SafePaths.NoReparse.
        /// </summary>
        private static void EmptyDirectory(string path)
        {
            SafePaths.NoReparse(path);
            if (!Directory.EnumerateFileSystemEntries(path).Any()) {
                Directory.Delete(path, false);
            }
        }

        /// <summary>
        /// Lets one locked or inaccessible file count as Deferred without stopping the rest of the
        /// walk. InvalidDataException and cancellation still propagate.
        /// </summary>
        private void TryRemove(
            string path,
            ReleaseFile expected,
            string logTarget = null,
            CancellationToken? stageToken = null)
        {
            try { Remove(path, expected, logTarget, stageToken); } catch (IOException) { Deferred++; }
            catch (UnauthorizedAccessException) { Deferred++; }
        }

        /// <summary>
        /// Walks one folder of a release tree under its folder lock. relative is the manifest-style
        /// prefix, "" at the top and ending in "/" below. Example: entry "data" with manifest path
        /// "data/a.bin": "data" is in directories, so recursion gets "data/", and leaf "a.bin"
        /// yields candidate "data/a.bin".
        /// </summary>
        private void CleanFolder(
            string folder,
            string relative,
            Dictionary<string, ReleaseFile> files,
            HashSet<string> directories,
            string envelope,
            string settingsTree)
        {
            using (var guard = root.LockFolder(folder, true)) {
            // Validation runs only after the lock is held.
            root.Validate();
            foreach (string entry in Directory.GetFileSystemEntries(folder)) {
                string leaf = Path.GetFileName(entry);
                // The envelope is skipped only at the top level. Older deletes it last, and only
                // if nothing was deferred.
                if (relative == "" && leaf == envelope) { continue; }
                string candidate = relative + leaf;
                FileAttributes attributes = File.GetAttributes(entry);
                // Reparse points are neither followed nor removed. Reserved names are kept
                // wherever they appear.
                if ((attributes & FileAttributes.ReparsePoint) != 0 || Reserved(leaf)) {
                    Retained++;
                }
                else if ((attributes & FileAttributes.Directory) != 0
                    && directories.Contains(candidate)) {
                    // Subfolders are descended only when some manifest path lies beneath them. A
                    // subfolder is deleted afterwards only if the walk emptied it.
                    CleanFolder(entry, candidate + "/", files, directories, envelope, settingsTree);
                    EmptyDirectory(entry);
                }
                else if ((attributes & FileAttributes.Directory) != 0
                    || !files.TryGetValue(candidate, out ReleaseFile expected)) {
                    Retained++;
                }
                else {
                    // For player-state files, when the confirmed slot holds the same relative
                    // path, the old copy is deleted only if it equals the current copy's bytes. A
                    // differing old copy is retained. Without a current copy, the manifest hash is
                    // used.
                    if (expected.MutablePlayerState && settingsTree != null) {
                        string current = SafePaths.Under(settingsTree, expected.Path);
                        if (BridgeStaging.Exists(current)) {
                            using (FileStream stream = root.ReadLeaf(current, false)) {
                                var bytes = root.ReadSetting(stream);
                                TryRemove(
                                    entry,
                                    new ReleaseFile {
                                        Size = bytes.LongLength,
                                        Sha256 = Hash.Bytes(bytes),
                                    });
                            }
                            // Skips the manifest-based removal, so each file is tested against
                            // exactly one expectation.
                            continue;
                        }
                    }
                    TryRemove(entry, expected);
                }
            }
            }
        }

        private void Clean(
            string folder,
            IEnumerable<ReleaseFile> files,
            string envelope,
            string settingsTree)
        {
            // Lookup keyed by manifest path, ignoring case. Two paths differing only in case make
            // ToDictionary throw.
            var expected = files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Collects every ancestor folder of each path. For "a/b/c.txt", slash 3 adds "a/b",
            // slash 1 adds "a", then LastIndexOf returns -1 and the loop stops. It also stops
            // early when Add finds a prefix already present, since that prefix's ancestors were
            // already added.
            foreach (string path in expected.Keys) {
                for (int slash = path.LastIndexOf('/');
                    slash > 0 && directories.Add(path.Substring(0, slash));
                    slash = path.LastIndexOf('/', slash - 1)) {
                }
            }
            CleanFolder(folder, "", expected, directories, envelope, settingsTree);
        }

        /// <summary>
        /// Accepts names like "LOG_&lt;n&gt;_&lt;yymmdd&gt;_&lt;hhmm&gt;.csv", where n has 1 to 10
        /// digits without a leading zero and must fit a uint. A 10-digit n above 4294967295 fails.
        /// The date, prefixed with "20", must be a real one, so a month field of 13 fails. \A and
        /// \z anchor the whole name.
        /// </summary>
        private static bool NativeLogName(string leaf)
        {
            Match match = Regex.Match(leaf, @"\ALOG_([1-9][0-9]{0,9})_([0-9]{6}_[0-9]{4})\.csv\z");
            return match.Success
                && uint.TryParse(match.Groups[1].Value, out uint _)
                && DateTime.TryParseExact(
                    "20" + match.Groups[2].Value,
                    "yyyyMMdd_HHmm",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime _);
        }

        /// <summary>
        /// Reads exactly 29 bytes: "[" + 19-character timestamp + "][" + 5-character level + "]" +
        /// tab = 1+19+2+5+1+1. A short read, a bad timestamp or a bad line ending means the file is
        /// not treated as a log.
        /// </summary>
        private static bool NativeLogHeader(FileStream stream)
        {
            var bytes = new byte[29];
            if (stream.Read(bytes, 0, bytes.Length) != bytes.Length) { return false; }
            string header = Encoding.ASCII.GetString(bytes);
            return Regex.IsMatch(
                header,
                @"\A\[.{19}\]\[(DEBUG|WARN |INFO |ERROR|FATAL)\]\t\z")
                && DateTime.TryParseExact(
                    header.Substring(1, 19),
                    "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime _)
                && SkipLogTail(stream);
        }

        /// <summary>
        /// Reads the rest of the first line, up to 8192 bytes, and succeeds only on CRLF. End of
        /// stream (-1), a NUL byte, a bare LF, or no line end within the limit rejects the file.
        /// </summary>
        private static bool SkipLogTail(FileStream stream)
        {
            const int Limit = 8192;
            for (int consumed = 0; consumed < Limit; consumed++) {
                int value = stream.ReadByte();
                if (value < 1 || value == '\n') { return false; }
                if (value == '\r') { return stream.ReadByte() == '\n'; }
            }
            return false;
        }

        /// <summary>
        /// Moves native logs from &lt;tree&gt;/log to root/logs as "&lt;id&gt;-&lt;leaf&gt;". It
        /// uses Remove with a log target and no expected entry. Existing archive names are skipped,
        /// so nothing is overwritten. The log folder is deleted only if it ends up empty.
        /// </summary>
        private void ArchiveLogs(string tree, string id)
        {
            string logTree = Path.Combine(tree, "log");
            if (!BridgeStaging.Exists(logTree)) { return; }
            // This using has no braces, so the lock covers the whole foreach.
            using (var guard = root.LockFolder(logTree, true))
            foreach (string path in Directory.GetFiles(logTree)) {
                string leaf = Path.GetFileName(path);
                if (!NativeLogName(leaf)) { continue; }
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0) { continue; }
                string destination = Path.Combine(root.Root, "logs");
                // The archive folder is created only once a matching log has been found.
                if (!BridgeStaging.Exists(destination)) {
                    Directory.CreateDirectory(destination);
                }
                using (var logGuard = root.LockFolder(destination, true)) {
                string archived = Path.Combine(destination, id + "-" + leaf);
                if (!BridgeStaging.Exists(archived)) {
                    TryRemove(path, null, archived);
                }
                }
            }
            EmptyDirectory(logTree);
        }

        /// <summary>
        /// Builds an expectation from bytes already read and verified, so a file is deleted only if
        /// unchanged since then.
        /// </summary>
        private static ReleaseFile Exact(byte[] bytes)
        {
            return new ReleaseFile { Size = bytes.LongLength, Sha256 = Hash.Bytes(bytes) };
        }

        /// <summary>
        /// Derives the repair stage's payload identifier. It must stay identical to the derivation
        /// in ClearCache, or repair stages are no longer recognised.
        /// </summary>
        private static string RepairHash(string payload)
        {
            return Hash.Bytes(Encoding.ASCII.GetBytes("repair|" + payload));
        }

        /// <summary>
        /// Lists the failures that mean something could not be verified. Callers count these as
        /// Deferred and rethrow anything else, including cancellation.
        /// </summary>
        private static bool UnableToProve(Exception error)
        {
            return error is IOException
                || error is InvalidDataException
                || error is UnauthorizedAccessException
                || error is SerializationException
                || error is FormatException
                || error is CryptographicException
                || error is SecurityException;
        }

        /// <summary>
        /// Frees space in staging by removing objects from stages owned by releases older than the
        /// confirmed one. It runs only if operationHash passes Digest, no trial is pending, and the
        /// root slot and pointer match the confirmed state. Stages of the current operation, of the
        /// confirmed release and of the previous release stay protected, including their repair
        /// stages.
        /// </summary>
        internal void BeforeSpace(
            BridgeJournal journal,
            BridgeSignatures signatures,
            string entryHash,
            string operationHash,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            try {
                var state = journal.Boot();
                if (!BridgeSignatures.Digest(operationHash)
                    || state.Trial != null
                    || root.Slot != state.Confirmed.ReleaseId
                    || !BridgeBoot.Same(BridgeSlot.Pointer(root, false), state.Confirmed)) {
                    return;
                }
                string stage = Path.Combine(root.Store, "staging");
                if (!BridgeStaging.Exists(stage)) { return; }
                using (var guard = root.LockFolder(stage, true)) {
                // Stage folders are named by the first 8 lowercase hex digits of a payload hash.
                // Other names are ignored.
                var children = new HashSet<string>(
                    Directory.EnumerateDirectories(stage)
                        .Select(Path.GetFileName)
                        .Where(n => Regex.IsMatch(n, @"\A[0-9a-f]{8}\z")),
                    StringComparer.Ordinal);
                children.Remove(operationHash.Substring(0, 8));
                children.Remove(state.Confirmed.PayloadSha256.Substring(0, 8));
                children.Remove(RepairHash(state.Confirmed.PayloadSha256).Substring(0, 8));
                // Returns early when only protected stages remain.
                if (children.Count == 0) { return; }
                ActiveState fallback = null;
                // A previous pointer protects its release's stages, and that slot is skipped
                // below.
                if (BridgeStaging.Exists(Path.Combine(root.Store, "previous.json"))) {
                    fallback = BridgeSlot.Pointer(root, true);
                    children.Remove(fallback.PayloadSha256.Substring(0, 8));
                    children.Remove(RepairHash(fallback.PayloadSha256).Substring(0, 8));
                }
                if (children.Count == 0) { return; }
                string appVersions = Path.Combine(root.Root, "App", "versions");
                foreach (string candidate in Directory.EnumerateDirectories(appVersions)) {
                    token.ThrowIfCancellationRequested();
                    string id = Path.GetFileName(candidate);
                    if (!BridgeRoot.IsSlot(id)) { continue; }
                    if (fallback != null && fallback.ReleaseId == id) { continue; }
                    // The part of a slot id before the first '-' is its sequence. Slots at or
                    // after the confirmed sequence are skipped.
                    if (long.Parse(
                        id.Substring(0, id.IndexOf('-')),
                        CultureInfo.InvariantCulture) >= state.Confirmed.Sequence) {
                        continue;
                    }
                    // Each slot is caught separately, so one unverifiable slot does not stop the
                    // others. The outer catch covers failures before the loop.
                    try {
                        OldObjects(signatures, entryHash, stage, children, candidate, id, token);
                    }
                    catch (Exception error) {
                        if (!UnableToProve(error)) { throw; }
                        Deferred++;
                    }
                }
                }
            }
            catch (Exception error) {
                if (!UnableToProve(error)) { throw; }
                Deferred++;
            }
            // Reports a cancel that arrived after the last in-loop check.
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Verifies one old slot's launcher and release envelopes with signatures and acts only if
        /// the signed release id equals the folder name. For its payload stage and repair stage, if
        /// the stage is a candidate and its owner file matches exactly, it deletes object files
        /// named by an eligible hash, after content, stream and link checks.
        /// </summary>
        private void OldObjects(
            BridgeSignatures signatures,
            string entryHash,
            string staging,
            HashSet<string> stages,
            string app,
            string id,
            CancellationToken token)
        {
            // Both slot folders stay locked while the envelopes are read and the stages cleaned.
            string game = Path.Combine(root.Store, "versions", id);
            using (var appGuard = root.LockFolder(app, true))
            using (var gameGuard = root.LockFolder(game, true)) {
            string launcherPath = Path.Combine(app, ".launcher-envelope.json");
            string gamePath = Path.Combine(game, ".release-envelope.json");
            using (FileStream launcherFile = root.ReadLeaf(launcherPath, false))
            using (FileStream gameFile = root.ReadLeaf(gamePath, false)) {
                var launcherBytes = BridgeRoot.ReadBounded(launcherFile, BridgeSignatures.SmallLimit);
                LauncherList launcher = signatures.Launcher(launcherBytes, entryHash);
                var gameBytes = BridgeRoot.ReadBounded(gameFile, BridgeSignatures.GameLimit);
                VerifiedRelease release = signatures.Game(
                    gameBytes,
                    launcher,
                    DateTime.MinValue);
                if (release.Id != id) { return; }
                foreach (string payload in new[] {
                    release.PayloadSha256,
                    RepairHash(release.PayloadSha256),
                }) {
                    string stageName = payload.Substring(0, 8);
                    if (!stages.Contains(stageName)) { continue; }
                    string label = Path.Combine(staging, stageName);
                    using (var labelGuard = root.LockFolder(label, true)) {
                    string labelPath = Path.Combine(label, "owner");
                    using (FileStream labelStream = root.ReadLeaf(labelPath, true)) {
                        byte[] ownerBytes = Encoding.ASCII.GetBytes(
                            "GartaRio.PC.Update.v1|" + payload);
                        // A stage is touched only if its owner file holds exactly
                        // "GartaRio.PC.Update.v1|" + payload.
                        if (!BridgeRoot.ReadBounded(labelStream, 128).SequenceEqual(ownerBytes)) {
                            continue;
                        }
                        string objects = Path.Combine(label, "objects");
                        if (!BridgeStaging.Exists(objects)) { continue; }
                        using (var objectGuard = root.LockFolder(objects, true)) {
                        // Objects are grouped by hash, since one object can back several paths. A
                        // group is excluded if any of its paths is player state or has a reserved
                        // segment; "bin/a.dll" sharing a hash with "private/a.dll" excludes both.
                        var eligible = release.Manifest.Files.Concat(launcher.Files)
                            .GroupBy(f => f.Sha256)
                            .Where(group => group.All(f =>
                                !f.MutablePlayerState
                                && !f.Path.Split('/').Any(Reserved)));
                        var removable = eligible.ToDictionary(
                            g => g.Key,
                            g => g.First(),
                            StringComparer.Ordinal);
                        foreach (string path in Directory.EnumerateFiles(objects)) {
                            token.ThrowIfCancellationRequested();
                            // Files whose names are not eligible hashes are skipped without being
                            // counted.
                            if (!removable.TryGetValue(Path.GetFileName(path), out ReleaseFile expected)) {
                                continue;
                            }
                            TryRemove(path, expected, null, token);
                        }
                        }
                    }
                    }
                }
            }
            }
        }

        /// <summary>
        /// Removes a release's staged cache: the normal stage, or the repair stage when repair is
        /// true. It acts only if the owner file holds exactly the expected text. Objects named by a
        /// known hash are removed after a content check; others count as Retained. The owner file
        /// is deleted last, and only when nothing else remains, so a stage with leftovers stays
        /// recognisable.
        /// </summary>
        internal void ClearCache(VerifiedRelease release, LauncherList launcher, bool repair)
        {
            // This derivation duplicates RepairHash.
            string payload = repair ? Hash.Bytes(
                Encoding.ASCII.GetBytes("repair|" + release.PayloadSha256)) : release.PayloadSha256;
            string ownerText = "GartaRio.PC.Update.v1|" + payload;
            string stage = Path.Combine(root.Store, "staging");
            string label = Path.Combine(stage, payload.Substring(0, 8));
            string owner = Path.Combine(label, "owner");
            // No owner file means no stage to clear.
            if (!BridgeStaging.Exists(owner)) { return; }
            using (var stageGuard = root.LockFolder(stage, true)) {
            using (var labelGuard = root.LockFolder(label, true)) {
            byte[] ownerBytes = Encoding.ASCII.GetBytes(ownerText);
            using (FileStream ownerStream = root.ReadLeaf(owner, false)) {
                if (!BridgeRoot.ReadBounded(ownerStream, 128).SequenceEqual(ownerBytes)) { return; }
                string objects = Path.Combine(label, "objects");
                if (BridgeStaging.Exists(objects)) {
                    using (var objectGuard = root.LockFolder(objects, true)) {
                    // Unlike OldObjects, this excludes neither player-state nor reserved paths;
                    // every hash in either manifest qualifies.
                    var expected = release.Manifest.Files.Concat(launcher.Files)
                        .GroupBy(f => f.Sha256)
                        .ToDictionary(g => g.Key, g => g.First());
                    foreach (string object_ in Directory.GetFiles(objects)) {
                        if (expected.TryGetValue(Path.GetFileName(object_), out ReleaseFile item)) {
                            TryRemove(object_, item);
                        }
                        else { Retained++; }
                    }
                    }
                    EmptyDirectory(objects);
                }
                string game = Path.Combine(label, "game");
                // A repair stage's game tree is cleaned against the release manifest without any
                // settings comparison.
                if (repair && BridgeStaging.Exists(game)) {
                    Clean(game, release.Manifest.Files, ".release-envelope.json", null);
                    EmptyDirectory(game);
                }
            }
            // A count of 1 means only the owner file is left.
            if (Directory.EnumerateFileSystemEntries(label).Count() == 1) {
                Remove(owner, Exact(ownerBytes));
            }
            }
            // Runs after the label lock is released, under the staging lock.
            EmptyDirectory(label);
            }
        }

        /// <summary>
        /// Retires one older slot. It throws InvalidDataException for a non-slot id, the confirmed
        /// id, a mismatched signed id, or a sequence not older than confirmed; Sweep counts that as
        /// Retained. It clears both caches, archives logs, then cleans the release tree and the
        /// launcher tree.
        /// </summary>
        internal void Older(
            BridgeSignatures signatures,
            ActiveState confirmed,
            string entryHash,
            string id)
        {
            if (!BridgeRoot.IsSlot(id) || id == confirmed.ReleaseId) {
                throw new InvalidDataException();
            }
            string releasePath = Path.Combine(root.Store, "versions", id);
            string launcherPath = Path.Combine(root.Root, "App", "versions", id);
            string releaseEnvelope = Path.Combine(releasePath, ".release-envelope.json");
            string launcherEnvelope = Path.Combine(launcherPath, ".launcher-envelope.json");
            // A snapshot, so only deferrals during this slot block envelope removal.
            int beforeDeferred = Deferred;
            byte[] releaseBytes;
            byte[] launcherBytes;
            using (var releaseGuard = root.LockFolder(releasePath, true))
            using (var launcherGuard = root.LockFolder(launcherPath, true)) {
            using (FileStream releaseStream = root.ReadLeaf(releaseEnvelope, false))
            using (FileStream launcherStream = root.ReadLeaf(launcherEnvelope, false)) {
            releaseBytes = BridgeRoot.ReadBounded(releaseStream, BridgeSignatures.GameLimit);
            launcherBytes = BridgeRoot.ReadBounded(launcherStream, BridgeSignatures.SmallLimit);
            LauncherList launcher = signatures.Launcher(launcherBytes, entryHash);
            VerifiedRelease release = signatures.Game(releaseBytes, launcher, DateTime.MinValue);
            if (release.Id != id || release.Manifest.Sequence >= confirmed.Sequence) {
                throw new InvalidDataException();
            }
            ClearCache(release, launcher, false);
            ClearCache(release, launcher, true);
            ArchiveLogs(releasePath, id);
            // Passing the confirmed slot's folder makes old player-state files compare against the
            // current ones.
            Clean(
                releasePath,
                release.Manifest.Files,
                ".release-envelope.json",
                Path.Combine(root.Store, "versions", confirmed.ReleaseId));
            Clean(launcherPath, launcher.Files, ".launcher-envelope.json", null);
            }
            // Any deferral keeps both signed envelopes and skips folder removal, so a later sweep
            // can verify and retry the slot.
            if (Deferred != beforeDeferred) { return; }
            // Envelopes are deleted only if their bytes still equal the ones verified above.
            Remove(releaseEnvelope, Exact(releaseBytes));
            Remove(launcherEnvelope, Exact(launcherBytes));
            }
            EmptyDirectory(releasePath);
            EmptyDirectory(launcherPath);
        }

        /// <summary>
        /// Runs only when the journal says the game started on the confirmed slot, with no trial
        /// and a matching pointer. It opens and pins the confirmed slot to get its verified
        /// release, launcher and entry hash, clears that release's caches, and retires older slots
        /// that still hold a launcher envelope.
        /// </summary>
        internal void Sweep(BridgeSignatures signatures)
        {
            using (var journal = new BridgeJournal(root)) {
                BridgeBoot state = journal.Boot();
                if (!state.GameStarted
                    || state.Trial != null
                    || root.Slot != state.Confirmed.ReleaseId
                    || !BridgeBoot.Same(BridgeSlot.Pointer(root, false), state.Confirmed)) {
                    return;
                }
                BridgePlan.Preconditions(root);
                string entryHash;
                VerifiedRelease release;
                LauncherList launcher;
                // Only the verified values copied out are used after the slot is disposed.
                using (BridgeSlot slot = BridgeSlot.Open(root, state.Confirmed, signatures)) {
                    slot.PinGame();
                    entryHash = slot.EntryHash;
                    release = slot.Release;
                    launcher = slot.Launcher;
                }
                ClearCache(release, launcher, false);
                ClearCache(release, launcher, true);
                string appVersions = Path.Combine(root.Root, "App", "versions");
                foreach (string candidate in Directory.GetDirectories(appVersions)) {
                    string id = Path.GetFileName(candidate);
                    if (!BridgeRoot.IsSlot(id) || id == root.Slot
                        || !BridgeStaging.Exists(
                            Path.Combine(candidate, ".launcher-envelope.json"))) {
                        continue;
                    }
                    long sequence = long.Parse(
                        id.Substring(0, id.IndexOf('-')),
                        CultureInfo.InvariantCulture);
                    // The folder's sequence is a first filter. Older rechecks the sequence against
                    // the signed manifest. For example, with confirmed sequence 15, slot "12-…"
                    // proceeds and "15-…" is skipped.
                    if (sequence >= state.Confirmed.Sequence) { continue; }
                    // I/O and access failures count as Deferred, and failed proofs count as
                    // Retained. Any other exception ends the sweep with nothing recorded.
                    try { Older(signatures, state.Confirmed, entryHash, id); }
                    catch (IOException) { Deferred++; }
                    catch (UnauthorizedAccessException) { Deferred++; }
                    catch (InvalidDataException) { Retained++; }
                }
                // The journal entry is written only when something was counted.
                if (Removed + Deferred + Retained > 0) {
                    journal.RecordCleanup(Removed, Deferred, Retained);
                }
            }
        }
    }
}
