/*
 * Checks that an install tree really belongs to this product and then inspects it, removes it, or
 * restores retained player preferences, depending on the command line. Main validates the
 * arguments and the executable's own location, opens a LockedTree over the root, and requires two
 * ownership markers before calling Run. Run then checks the store, lease, update gate, journal and
 * release pointers in a fixed order. After that it walks release slots, staging folders, personal
 * folders and metadata, deleting only files whose size, digest or format matches a known catalog.
 * Every metadata file read through Evidence is hashed, and each later delete re-checks that hash,
 * so a file that changes during the run aborts it.
 */
using GartaRio.Launcher;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Json = GartaRio.Launcher.Json;
using System.Xml;

namespace GartaRio.Removal {
internal sealed class OwnedCleanup {
    private const string Product = "GartaRio.PC.Bridge.v1|89BCAB2B-E150-4407-B4D8-E4FCFF6580B4";
    private const string Identity = "GartaRioDev006266CDEE6|266CDEE6-630B-4418-83FD-C08AE95B720F";
    private const string Owner = "GartaRio.Commercial.Launcher.Store.v1";
    private const string SavedHeader = "GartaRio.616.SavedSlot.1\n";
    private const string Store = "client/compat";
    private const string SavedFile = "r486.saved-slot";
    private const string ShotMark = "GartaRio.PC.Test.616.Screenshots|89BCAB2B-E150-4407-B4D8-E4FCFF6580B4";
    private const string SettingMark = "GartaRio.PC.Test.616.PlayerSettings|89BCAB2B-E150-4407-B4D8-E4FCFF6580B4";
    /// <summary>
    /// Upper size bound for a mutable player file, 2 MiB, used both as the byte limit and as the
    /// XML character limit in ValidMutable.
    /// </summary>
    private const int MaxState = 2097152;
    /// <summary>
    /// Upper size bound for a release envelope, 24 MiB, applied before hashing or verifying one.
    /// </summary>
    private const int MaxEnvelope = 25165824;
    private const string AppVersions = "App/versions";
    private const string UpdateDir = "client/compat/update";
    /// <summary>
    /// Paths of the player-owned files inside a slot that keep mode preserves and restore-personal
    /// carries forward; they are relative to the slot folder.
    /// </summary>
    private static readonly string[] personalNames = { "option.ini", "data/gui/widgetprop.xml" };
    private readonly LockedTree tree;
    private readonly bool remove;
    private readonly bool keep;
    /// <summary>
    /// Starts with the built-in catalogs; LoadPairs appends one catalog per signed launcher/game
    /// pair, so ForSlot only sees pairs after LoadPairs has run.
    /// </summary>
    private readonly List<Catalog> catalogs = Catalog.Load();
    /// <summary>
    /// Maps each expected verification-cache file name to the text it was derived from; HandleSlots
    /// fills it and CleanMetadata consumes it. Names compare case-insensitively.
    /// </summary>
    private readonly Dictionary<string, string> cacheEvidence = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names of the version slots HandleSlots accepted, which CleanMetadata compares against the
    /// first-launch record.
    /// </summary>
    private readonly List<string> slotNames = new List<string>();
    private BridgeSignatures signatures;
    /// <summary>
    /// Relative path to the hash of the bytes first read through Evidence; later reads and every
    /// DeleteKnown must agree with that recorded hash.
    /// </summary>
    private readonly Dictionary<string, string> evidence = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Update metadata files that CheckJournal verified and RemoveJournal deletes at the end of a
    /// remove run.
    /// </summary>
    private readonly List<string> journal = new List<string>();

    private OwnedCleanup(LockedTree lockedTree, string mode, bool retain) {
        tree = lockedTree;
        remove = mode == "remove";
        keep = retain;
    }

    /// <summary>
    /// Returns 0 on success, 20 for bad arguments or unrecognized data, 10 for access or sharing
    /// failures, and 30 for anything else.
    /// </summary>
    private static int Main(string[] args) {
        try {
            // The arguments must come in this exact order: --root PATH --mode
            // (inspect|remove|restore-personal) --personal (keep|delete).
            if (args.Length != 6 || args[0] != "--root" || args[2] != "--mode" || args[4] != "--personal" ||
                !new[] { "inspect", "remove", "restore-personal" }.Contains(args[3]) ||
                !new[] { "keep", "delete" }.Contains(args[5])) {
                return 20;
            }
            // The root must already be in canonical form. For example, "D:\Games\X\" normalizes
            // and trims to "D:\Games\X", which equals the trimmed argument. "D:\" trims to "D:",
            // whose length of 2 is rejected, and a relative path fails IsPathRooted.
            var root = Path.GetFullPath(args[1]).TrimEnd('\\');
            if (!Path.IsPathRooted(args[1]) ||
                !string.Equals(root, args[1].TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ||
                !Regex.IsMatch(root, @"\A[A-Za-z]:\\") || root.Length <= 3 ||
                new DriveInfo(Path.GetPathRoot(root)).DriveType != DriveType.Fixed) {
                return 20;
            }
            var program = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            // The tool only runs from App\Support under the root it was given, so it cannot be
            // aimed at an unrelated tree.
            if (!string.Equals(Path.Combine(root, @"App\Support\OwnedCleanup.exe"), program,
                StringComparison.OrdinalIgnoreCase)) {
                return 20;
            }
            using (var lockedTree = new LockedTree(root, args[3] == "restore-personal")) {
                lockedTree.Pin(Path.GetDirectoryName(program));
                var cleanup = new OwnedCleanup(lockedTree, args[3], args[5] == "keep");
                // Both markers are read through Evidence, so their hashes are recorded before Run
                // starts. Either one missing or differing ends the run with code 20.
                cleanup.RequireMark("install.identity", Identity);
                cleanup.RequireMark("r481.product", Product);
                cleanup.Run(args[3]);
            }
            return 0;
        } catch (Win32Exception exception) {
            Console.Error.WriteLine("Cleanup Win32 " + exception.NativeErrorCode);
            // The Win32Exception(32) that Run throws for a running game or launcher process falls
            // in this list, so it returns 10 like the access failures.
            return new[] { 5, 32, 33, 1224 }.Contains(exception.NativeErrorCode) ? 10 : 30;
        } catch (UnauthorizedAccessException) {
            return 10;
        } catch (InvalidDataException) {
            return 20;
        } catch (SerializationException) {
            return 20;
        } catch (IOException exception) {
            // The low 16 bits of the HResult hold the Win32 code. For example, 0x80070020 & 65535
            // is 32, which returns 10.
            int code = exception.HResult & 65535;
            Console.Error.WriteLine("Cleanup IO " + code);
            return new[] { 5, 32, 33, 80, 183, 1224 }.Contains(code) ? 10 : 30;
        } catch (Exception exception) {
            Console.Error.WriteLine("Cleanup " + exception.GetType().Name);
            return 30;
        }
    }

    private string FullPath(string rel) { return tree.Under(rel); }

    private bool Exists(string rel) { return LockedTree.Attr(FullPath(rel)).HasValue; }

    /// <summary>
    /// Evidence is bounded by the expected length and Bytes throws on a longer file, so the marker
    /// must be exactly the expected ASCII bytes, with no trailing newline.
    /// </summary>
    private void RequireMark(string rel, string expected) {
        if (!Exists(rel)) {
            throw new InvalidDataException("Missing ownership marker.");
        }
        var want = Encoding.ASCII.GetBytes(expected);
        if (!Evidence(rel, expected.Length).SequenceEqual(want)) {
            throw new InvalidDataException("Ownership marker mismatch.");
        }
    }

    /// <summary>
    /// Throws InvalidDataException when the stream is longer than limit. Otherwise it rewinds and
    /// returns the whole content, whatever the current position was.
    /// </summary>
    private static byte[] Bytes(FileStream f, int limit) {
        if (f.Length > limit) {
            throw new InvalidDataException("Size limit.");
        }
        f.Position = 0;
        using (var b = new MemoryStream()) {
            f.CopyTo(b);
            return b.ToArray();
        }
    }

    private static bool AsciiEquals(FileStream f, string value) {
        // The length is compared first, so Bytes never hits its size limit here and a longer file
        // simply returns false.
        return f.Length == value.Length && Bytes(f, value.Length).SequenceEqual(Encoding.ASCII.GetBytes(value));
    }

    private static string Digest(Stream f) {
        f.Position = 0;
        using (var sha = SHA256.Create()) { return Hex(sha.ComputeHash(f)); }
    }

    /// <summary>
    /// BitConverter gives "AB-CD-…"; removing the dashes and lowercasing gives "abcd…", the form
    /// compared against catalog digests and .r486-sha256 files.
    /// </summary>
    private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// SingleOrDefault throws when more than one catalog matches the slot, so an ambiguous slot
    /// aborts the run instead of picking one.
    /// </summary>
    private Catalog ForSlot(string slot) { return catalogs.SingleOrDefault(x => x.Matches(slot)); }

    /// <summary>
    /// Returns null when the pointer is absent. Otherwise the pointer must name a known catalog
    /// with the same payload hash, and that catalog's Id must begin with the pointer's sequence and
    /// a dash, e.g. Sequence 12 requires an Id like "12-…".
    /// </summary>
    private string ReadState(string key) {
        if (!Exists("client/compat/" + key)) {
            return null;
        }
        var wire = Evidence("client/compat/" + key, 4096);
        using (var input = new MemoryStream(wire)) {
            State state = (State)new DataContractJsonSerializer(typeof(State)).ReadObject(input);
            var match = ForSlot(state.ReleaseId);
            if (match == null || match.Payload != state.PayloadSha256 ||
                !match.Id.StartsWith(state.Sequence + "-", StringComparison.Ordinal)) {
                throw new InvalidDataException("Unsupported installed release.");
            }
            // Pair catalogs also require the pointer bytes to be a canonical, validated bridge
            // pointer.
            if (match.Launcher != null) {
                CheckPointer(BridgeState(wire));
            }
            return state.ReleaseId;
        }
    }

    /// <summary>
    /// The marker is read through Evidence, which records its hash so a later
    /// DeleteKnown(SavedFile) can check it. The slot after the header must be one the catalogs
    /// know.
    /// </summary>
    private string SavedSlot() {
        if (!Exists(SavedFile)) {
            return null;
        }
        var text = Encoding.ASCII.GetString(Evidence(SavedFile, 150));
        if (!text.StartsWith(SavedHeader, StringComparison.Ordinal) || ForSlot(text.Substring(SavedHeader.Length)) == null) {
            throw new InvalidDataException("Unrecognized retention marker.");
        }
        return text.Substring(SavedHeader.Length);
    }

    /// <summary>
    /// Records which slot holds kept files. It does nothing when there is no slot or the marker
    /// already names it, and refuses to overwrite a marker for another slot. CreateNew also fails
    /// if the file appeared meanwhile, and Flush(true) forces the bytes to disk before the slot
    /// walks begin.
    /// </summary>
    private void MarkSaved(string slot, string prior) {
        if (slot == null || prior == slot) {
            return;
        }
        if (prior != null) {
            throw new InvalidDataException("Existing retained generation requires restoration first.");
        }
        using (var output = new FileStream(FullPath(SavedFile), FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            var value = Encoding.ASCII.GetBytes(SavedHeader + slot);
            output.Write(value, 0, value.Length);
            output.Flush(true);
        }
    }

    private void Run(string mode) {
        // Restoring without a retention marker has nothing to do.
        if (mode == "restore-personal" && !Exists(SavedFile)) {
            return;
        }
        if (mode != "restore-personal" && (Exists("App/亂世代啟動器.exe.config") || Exists("App/assets") ||
            Exists("App/Support/legacy"))) {
            throw new InvalidDataException("Unresolved legacy migration.");
        }
        var root = CleanupProcessPath.DirectoryName(tree.Root);
        // Any process with one of these names that CleanupProcessPath.InRoot places under root
        // stops the run. The finally block disposes every Process object even when the check
        // throws.
        foreach (var name in new[] { "Game", "亂世代啟動器", "GartaRio.Launcher", "SetupSupport" }) {
            var processes = Process.GetProcessesByName(name);
            try {
                foreach (var process in processes) {
                    if (CleanupProcessPath.InRoot(process.Id, root)) {
                        throw new Win32Exception(32);
                    }
                }
            } finally {
                foreach (var process in processes) {
                    process.Dispose();
                }
            }
        }
        // Without a store there must be no retention marker or launcher versions either; only
        // display mode and proven personal folders are handled.
        if (!Exists(Store)) {
            if (Exists(SavedFile) || Exists(AppVersions)) {
                throw new InvalidDataException("Missing store.");
            }
            DisplayMode();
            PersonalFolders();
            return;
        }
        tree.Pin(FullPath(Store));
        // A store without an owner marker is accepted only when it is empty, so unmarked content
        // is never touched.
        if (!Exists("client/compat/.owner")) {
            if (Exists(SavedFile) || Exists(AppVersions) || Directory.EnumerateFileSystemEntries(FullPath(Store)).Any()) {
                throw new InvalidDataException("Unmarked store.");
            }
            DisplayMode();
            PersonalFolders();
            if (remove) {
                tree.RemoveEmpty(FullPath(Store));
                tree.RemoveEmpty(FullPath("client"));
            }
            return;
        }
        RequireMark("client/compat/.owner", Owner);
        var leaseRel = "client/compat/.operation.lock";
        // Inspect mode tolerates a missing lease file; every other mode opens it, creating or
        // taking it as the LockedTree flags decide. A lease with any content is foreign and aborts
        // the run.
        var leaseHandle = mode == "inspect" && !Exists(leaseRel) ? null : tree.FileHandle(FullPath(leaseRel), true, true, false, false);
        try {
            if (leaseHandle != null && leaseHandle.Length != 0) {
                throw new InvalidDataException("Unrecognized operation lease.");
            }
            var gateHandle = AcquireGate();
            try {
                // Pair catalogs must be added before SavedSlot and ReadState, because ForSlot
                // searches the catalogs.
                LoadPairs();
                // These reads must run in this order. SavedSlot and ReadState need the pairs,
                // CheckJournal checks the active id against the boot journal, and CheckPrevious
                // compares its sequence with the confirmed slot's.
                var saved = SavedSlot();
                var active = ReadState("active.json");
                var confirmed = CheckJournal(active);
                CheckPrevious(confirmed);
                if (mode == "restore-personal") {
                    Restore(saved, confirmed);
                    return;
                } else {
                    CheckVersions();
                    // Under keep, a marker for an older slot than the confirmed one must be
                    // restored first, because one marker can name only one slot.
                    if (keep && saved != null && confirmed != null && saved != confirmed) {
                        throw new InvalidDataException("Restore existing saved preferences first.");
                    }
                    DisplayMode();
                    PersonalFolders();
                    // The marker is written before the slot walks, and only when a personal file
                    // exists in the confirmed slot. If a later step fails, it already names the slot
                    // holding the kept files.
                    if (remove && keep && confirmed != null && personalNames.Any(s => Exists("client/compat/versions/" + confirmed + "/" + s))) {
                        MarkSaved(confirmed, saved);
                    }
                    // Version slots are walked before staging, because HandleSlots records
                    // slotNames and cacheEvidence only for version slots and CleanMetadata needs
                    // both.
                    HandleSlots("versions", false);
                    HandleSlots("staging", true);
                    BridgeFiles();
                    if (remove && !keep && saved != null) {
                        DeleteKnown(SavedFile);
                    }
                    // Inspect returns here and restore-personal returned above, so everything from
                    // here to the end of the method runs only in remove mode.
                    if (!remove) {
                        return;
                    }
                    foreach (var rel in new[] { "previous.json", "active.json" }) {
                        if (Exists("client/compat/" + rel)) {
                            DeleteKnown("client/compat/" + rel);
                        }
                    }
                    RemoveJournal();
                    foreach (var selected in catalogs.Where(c => c.Launcher != null)) {
                        DropUnusedPair(selected.Id);
                    }
                    // The gate is unlinked last, after the pointers, journal and unused pairs are
                    // gone; the finally block still disposes the handle.
                    if (gateHandle != null) {
                        LockedTree.Unlink(gateHandle);
                    }
                }
            } finally {
                if (gateHandle != null) {
                    gateHandle.Dispose();
                }
            }
            tree.RemoveEmpty(FullPath(UpdateDir));
            tree.RemoveEmpty(FullPath(AppVersions));
            CleanMetadata();
            foreach (var sub in new[] { "verification-cache", "versions", "staging" }) {
                tree.RemoveEmpty(FullPath("client/compat/" + sub));
            }
            // In remove mode the lease handle is never null, because only inspect skips opening
            // it. The owner marker goes only when nothing but the lease and the marker remains.
            var remaining = Directory.EnumerateFileSystemEntries(FullPath(Store)).Select(Path.GetFileName)
                .Where(n => n != ".operation.lock" && n != ".owner").Any();
            LockedTree.Unlink(leaseHandle);
            if (!remaining) {
                DeleteKnown("client/compat/.owner");
            }
        } finally {
            if (leaseHandle != null) {
                leaseHandle.Dispose();
            }
        }
        if (remove) {
            tree.RemoveEmpty(FullPath(Store));
            tree.RemoveEmpty(FullPath("client"));
        }
    }

    /// <summary>
    /// Rejects any directory under versions that looks like a slot but matches no catalog, or whose
    /// envelope hash differs from its catalog's. An example slot name is "12-0123456789abcdef",
    /// optionally followed by "-r-" and 32 hex digits. Other entries are ignored.
    /// </summary>
    private void CheckVersions() {
        var rel = "client/compat/versions";
        if (!Exists(rel)) {
            return;
        }
        tree.Pin(FullPath(rel));
        foreach (var raw in Directory.GetFileSystemEntries(FullPath(rel))) {
            var attr = LockedTree.Attr(raw);
            if (!attr.HasValue || (attr.Value & FileAttributes.Directory) == 0) {
                continue;
            }
            var slot = Path.GetFileName(raw);
            if (!Regex.IsMatch(slot, @"\A[0-9]+-[0-9a-f]{16}(?:-r-[0-9a-f]{32})?\z")) {
                continue;
            }
            var selected = ForSlot(slot);
            if (selected == null) {
                throw new InvalidDataException("Unsupported slot.");
            }
            tree.Pin(raw);
            var envelopeRel = rel + "/" + slot + "/.release-envelope.json";
            if (Exists(envelopeRel)) {
                using (var f = tree.FileHandle(FullPath(envelopeRel), false, false, false, false)) {
                    if (f.Length > MaxEnvelope || Digest(f) != selected.Envelope) {
                        throw new InvalidDataException("Unexpected slot envelope.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// In versions, each directory is tied to a catalog by name. In staging, only 32-hex names are
    /// handled, and they have no catalog until an envelope identifies one.
    /// </summary>
    private void HandleSlots(string sub, bool staging) {
        var rel = "client/compat/" + sub;
        if (!Exists(rel)) {
            return;
        }
        tree.Pin(FullPath(rel));
        foreach (var raw in Directory.GetFileSystemEntries(FullPath(rel))) {
            var name = Path.GetFileName(raw);
            var slotRel = rel + "/" + name;
            var attr = LockedTree.Attr(raw);
            if (!attr.HasValue || (attr.Value & FileAttributes.Directory) == 0) {
                continue;
            }
            Catalog c = staging ? null : ForSlot(name);
            // An unknown directory named like a release slot aborts the run; any other unknown
            // name is left alone.
            if (!staging && c == null) {
                if (Regex.IsMatch(name, @"\A[0-9]+-[0-9a-f]{16}(?:-r-[0-9a-f]{32})?\z")) {
                    throw new InvalidDataException("Unmanaged release slot.");
                }
                continue;
            }
            if (staging && !Regex.IsMatch(name, @"\A[0-9a-f]{32}\z")) {
                continue;
            }
            tree.Pin(raw);
            var envelope = slotRel + "/.release-envelope.json";
            if (Exists(envelope)) {
                using (var f = tree.FileHandle(FullPath(envelope), false, false, false, false)) {
                    if (f.Length > MaxEnvelope) {
                        throw new InvalidDataException("Unexpected envelope.");
                    }
                    var digest = Digest(f);
                    // The envelope's digest selects the catalog. In versions it must be the very
                    // catalog object chosen by name, and in staging it decides which catalog to
                    // walk.
                    var match = catalogs.SingleOrDefault(x => x.Envelope == digest);
                    if (match == null || (!staging && !ReferenceEquals(match, c))) {
                        throw new InvalidDataException("Slot provenance mismatch.");
                    }
                    c = match;
                }
            }
            // A staging folder without an envelope is walked against every catalog with staticOnly
            // set, so only listed non-personal files that match can go.
            if (c == null) {
                foreach (var selected in catalogs) {
                    WalkSlot(selected, slotRel, "", true);
                }
                if (remove) {
                    tree.RemoveEmpty(raw);
                }
                continue;
            }
            if (!staging) {
                slotNames.Add(name);
                // The cache entry name is the SHA-256 of this text: a tag, the upper-cased slot
                // path and the payload hash. CleanMetadata later uses the same text as DPAPI
                // entropy and splits it on newlines into fields 1 and 2.
                var fileGroup = "GartaRio.VerifiedAssets.v2\n" + raw.ToUpperInvariant() + "\n" + c.Payload;
                using (var sha = SHA256.Create()) {
                    cacheEvidence["verified-assets-" + Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(fileGroup))) + ".bin"] = fileGroup;
                }
            }
            WalkSlot(c, slotRel, "");
            // Pair envelopes stay here; DropUnusedPair removes them together with the launcher
            // envelope once both folders hold nothing else.
            if (remove && Exists(envelope) && (staging || c.Launcher == null)) {
                DeleteDigest(envelope, c.Envelope);
            }
            if (remove) {
                tree.RemoveEmpty(raw);
            }
        }
    }

    /// <summary>
    /// Recurses only into directories that are parents of catalog entries, and handles only files
    /// the catalog lists. Unlisted files and directories stay in place. Personal files are skipped
    /// when keeping or when staticOnly is set.
    /// </summary>
    private void WalkSlot(Catalog c, string baseRel, string prefix, bool staticOnly = false) {
        var dir = string.IsNullOrEmpty(prefix) ? baseRel : baseRel + "/" + prefix;
        tree.Pin(FullPath(dir));
        foreach (var raw in Directory.GetFileSystemEntries(FullPath(dir))) {
            var name = Path.GetFileName(raw);
            var rel = prefix.Length == 0 ? name : prefix + "/" + name;
            // These relative paths are skipped at the exact depth they name, so "cache" is skipped
            // only at the slot top level.
            if (rel.Equals("cache", StringComparison.OrdinalIgnoreCase) ||
                rel.Equals("log", StringComparison.OrdinalIgnoreCase) ||
                rel.Equals("sflog", StringComparison.OrdinalIgnoreCase) ||
                rel.Equals("avital/log", StringComparison.OrdinalIgnoreCase)) {
                continue;
            }
            var attr = LockedTree.Attr(raw);
            if (!attr.HasValue) {
                continue;
            }
            if ((attr.Value & FileAttributes.Directory) != 0) {
                if (c.Parents.Contains(rel)) {
                    WalkSlot(c, baseRel, rel, staticOnly);
                    if (remove) {
                        tree.RemoveEmpty(raw);
                    }
                }
                continue;
            }
            Item item;
            if (!c.Files.TryGetValue(rel, out item) || (item.Personal && (keep || staticOnly))) {
                continue;
            }
            using (var f = tree.FileHandle(raw, remove, false, !item.Personal, false)) {
                // A listed static file needs the catalog size. Its digest is computed only when
                // removing, so inspect avoids hashing large files. Personal files instead need a
                // well-formed ValidMutable content.
                var valid = item.Personal ? ValidMutable(rel, f) : f.Length == item.Size && (!remove || Digest(f) == item.Digest);
                if (valid && remove) {
                    LockedTree.Unlink(f);
                }
            }
        }
    }

    private void DeleteKnown(string rel) {
        // The path must have been read earlier through Evidence; otherwise the dictionary indexer
        // throws KeyNotFoundException.
        DeleteDigest(rel, evidence[rel]);
    }

    private static bool ValidMutable(string name, FileStream f) {
        f.Position = 0;
        // Empty files and files over MaxState are never treated as player state.
        if (f.Length < 1 || f.Length > MaxState) {
            return false;
        }
        if (string.Equals(name, "option.ini", StringComparison.OrdinalIgnoreCase)) {
            // option.ini must be at least 20 bytes, four bytes plus a multiple of 16, starting
            // with 04 00 00 00. For example, 36 bytes passes because (36 - 4) % 16 is 0, while 30
            // bytes fails.
            return f.Length >= 20 && (f.Length - 4) % 16 == 0 && f.ReadByte() == 0x04 &&
                f.ReadByte() == 0 && f.ReadByte() == 0 && f.ReadByte() == 0;
        }
        try {
            // DTDs are forbidden and no resolver is set, so parsing loads no external content. The
            // character cap keeps the document within MaxState.
            var settings = new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxState
            };
            using (var reader = XmlReader.Create(f, settings)) {
                reader.MoveToContent();
                if (reader.LocalName != "WIDGETPROP" || reader.NamespaceURI.Length != 0) {
                    return false;
                }
                // Reading to the end makes any later malformed XML raise XmlException, which
                // returns false.
                while (reader.Read()) {
                }
            }
            return true;
        } catch (XmlException) {
            return false;
        }
    }

    private void DisplayMode() {
        if (keep || !Exists("display-mode.txt")) {
            return;
        }
        using (var f = tree.FileHandle(FullPath("display-mode.txt"), remove, false, false, false)) {
            // The file goes only when its exact content is one of these three ASCII words and the
            // mode is remove.
            if (new[] { "native", "windowed", "fullscreen" }.Any(value => AsciiEquals(f, value)) && remove) {
                LockedTree.Unlink(f);
            }
        }
    }

    private void PersonalFolders() {
        // The screenshot pattern rejects names whose final three digits are 999. Settings files
        // are 64 hex characters followed by either suffix.
        ProvenFiles("Screenshots", ShotMark, @"\Aran[0-9]{8}\[[0-9]{4}\](?!999)[0-9]{3}\.jpg\z", true);
        ProvenFiles("PlayerSettings", SettingMark, @"\A[0-9a-f]{64}(?:\.gameopt|_UIInfo\.xml)\z", false);
    }

    /// <summary>
    /// A folder counts as ours only when .r486-owner holds exactly expectedMark; otherwise it is
    /// left untouched. Each matching file also needs a sibling .r486-sha256 of 64 characters equal
    /// to the file's lowercase SHA-256 hex. Only then are both files removed.
    /// </summary>
    private void ProvenFiles(string root, string expectedMark, string pattern, bool jpeg) {
        var marker = root + "/.r486-owner";
        if (!Exists(root)) {
            return;
        }
        tree.Pin(FullPath(root));
        if (!Exists(marker)) {
            return;
        }
        using (var input = tree.FileHandle(FullPath(marker), false, false, false, false)) {
            if (!AsciiEquals(input, expectedMark)) {
                return;
            }
        }
        // Keep mode returns after the marker check, so proven folders are verified but nothing in
        // them is removed.
        if (keep) {
            return;
        }
        foreach (var raw in Directory.GetFiles(FullPath(root))) {
            var name = Path.GetFileName(raw);
            if (!Regex.IsMatch(name, pattern, RegexOptions.CultureInvariant)) {
                continue;
            }
            var rel = root + "/" + name;
            var hashRel = rel + ".r486-sha256";
            if (!Exists(hashRel)) {
                continue;
            }
            using (var f = tree.FileHandle(raw, remove, false, false, false))
            using (var digestHandle = tree.FileHandle(FullPath(hashRel), remove, false, false, false)) {
                if (digestHandle.Length != 64) {
                    continue;
                }
                if (jpeg) {
                    // JPEG files must start with FF D8 FF and end with FF D9, and must be at least
                    // 5 bytes long.
                    if (f.Length < 5 || f.ReadByte() != 0xFF || f.ReadByte() != 0xD8 || f.ReadByte() != 0xFF) {
                        continue;
                    }
                    f.Position = f.Length - 2;
                    if (f.ReadByte() != 0xFF || f.ReadByte() != 0xD9) {
                        continue;
                    }
                }
                if (!AsciiEquals(digestHandle, Digest(f))) {
                    continue;
                }
                if (remove) {
                    LockedTree.Unlink(f);
                    LockedTree.Unlink(digestHandle);
                }
            }
        }
        // The marker was read with AsciiEquals and not Evidence, so RequireMark records its hash
        // first; without that, DeleteKnown would find no entry.
        if (remove && !Directory.EnumerateFileSystemEntries(FullPath(root)).Any(p => Path.GetFileName(p) != ".r486-owner")) {
            RequireMark(marker, expectedMark);
            DeleteKnown(marker);
            tree.RemoveEmpty(FullPath(root));
        }
    }

    /// <summary>
    /// Copies kept preferences from the marked slot into the confirmed slot. A target file is
    /// overwritten only when it still equals the catalog default or already equals the saved copy;
    /// any other content throws, so independent edits are never overwritten.
    /// </summary>
    private void Restore(string oldSlot, string confirmed) {
        if (confirmed == null) {
            throw new InvalidDataException("No current slot.");
        }
        // The retained files already sit in the confirmed slot, so only the marker goes.
        if (confirmed == oldSlot) {
            DeleteKnown(SavedFile);
            return;
        }
        // confirmed came from a pointer CheckPointer accepted, so ForSlot returns its pair catalog
        // here and not null.
        var selected = ForSlot(confirmed);
        var oldRoot = "client/compat/versions/" + oldSlot;
        var confirmedRoot = "client/compat/versions/" + confirmed;
        if (!Exists(confirmedRoot + "/.release-envelope.json")) {
            throw new InvalidDataException("No current envelope.");
        }
        using (var f = tree.FileHandle(FullPath(confirmedRoot + "/.release-envelope.json"), false, false, false, false)) {
            if (f.Length > MaxEnvelope || Digest(f) != selected.Envelope) {
                throw new InvalidDataException("Current envelope mismatch.");
            }
        }
        foreach (var name in personalNames) {
            var oldRel = oldRoot + "/" + name;
            var newRel = confirmedRoot + "/" + name;
            if (!Exists(oldRel)) {
                continue;
            }
            using (var saved = tree.FileHandle(FullPath(oldRel), true, false, false, false)) {
                if (!ValidMutable(name, saved)) {
                    continue;
                }
                if (!Exists(newRel)) {
                    throw new InvalidDataException("Expected installed default is missing.");
                }
                var expected = Digest(saved);
                bool already;
                using (var current = tree.FileHandle(FullPath(newRel), false, false, false, false)) {
                    var actual = Digest(current);
                    already = actual == expected;
                    if (!already && actual != selected.Files[name].Digest) {
                        throw new InvalidDataException("Current preferences retain independent edits.");
                    }
                }
                if (!already) {
                    var parent = Path.GetDirectoryName(FullPath(newRel));
                    // The copy goes to a uniquely named temporary file in the same folder and is
                    // then swapped in with File.Replace. The finally block removes the temporary
                    // file if the swap did not consume it.
                    var temp = Path.Combine(parent, ".r486-copy-" + Guid.NewGuid().ToString("N"));
                    try {
                        using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                            saved.Position = 0;
                            saved.CopyTo(output);
                            output.Flush(true);
                        }
                        File.Replace(temp, FullPath(newRel), null);
                    } finally {
                        if (File.Exists(temp)) {
                            using (var leftover = tree.FileHandle(temp, true, false, false, false)) {
                                LockedTree.Unlink(leftover);
                            }
                        }
                    }
                }
                // Re-hashing the installed file confirms the swap took effect before the saved
                // copy is unlinked.
                using (var installed = tree.FileHandle(FullPath(newRel), false, false, false, false)) {
                    if (Digest(installed) != expected) {
                        throw new IOException("Restore incomplete.");
                    }
                }
                LockedTree.Unlink(saved);
            }
        }
        // Deepest first, so each parent can be empty by the time it is tried.
        foreach (var dir in new[] { oldRoot + "/data/gui", oldRoot + "/data", oldRoot }) {
            tree.RemoveEmpty(FullPath(dir));
        }
        DeleteKnown(SavedFile);
        DropUnusedPair(oldSlot);
    }

    /// <summary>
    /// Removes metadata that provably belongs to slots handled in this run. The first-launch record
    /// is deleted when its DPAPI-decrypted text matches a processed slot. A cache file is deleted
    /// when it decrypts with its own text as entropy and holds the expected header and strings.
    /// Records that fail to decrypt or are too short are left.
    /// </summary>
    private void CleanMetadata() {
        var firstLaunchRel = "client/compat/.first-launch-verified";
        if (Exists(firstLaunchRel)) {
            using (var input = tree.FileHandle(FullPath(firstLaunchRel), true, false, false, false)) {
                if (input.Length < 8192) {
                try {
                    var text = Encoding.UTF8.GetString(ProtectedData.Unprotect(Bytes(input,
                        8192), null, DataProtectionScope.CurrentUser));
                    foreach (var name in slotNames) {
                        var selected = ForSlot(name);
                        // The expected record has five lines: a tag, the upper-cased store path,
                        // the slot name, the sequence before the first dash of the catalog Id, and
                        // the upper-cased payload hash.
                        if (text == string.Join("\n", "GartaRio.FirstLaunch.1", FullPath(Store).ToUpperInvariant(),
                            name, selected.Id.Split('-')[0], selected.Payload.ToUpperInvariant())) {
                            LockedTree.Unlink(input);
                            break;
                        }
                    }
                } catch (CryptographicException) {
                }
                }
            }
        }
        foreach (var item in cacheEvidence) {
            var rel = "client/compat/verification-cache/" + item.Key;
            if (!Exists(rel)) {
                continue;
            }
            using (var input = tree.FileHandle(FullPath(rel), true, false, false, false)) {
                if (input.Length < 16 || input.Length > 16777216) {
                    continue;
                }
                var fields = item.Value.Split('\n');
                try {
                    var plain = ProtectedData.Unprotect(Bytes(input, 16777216), Encoding.UTF8.GetBytes(item.Value),
                        DataProtectionScope.CurrentUser);
                    using (var stream = new MemoryStream(plain, false))
                    using (var reader = new BinaryReader(stream)) {
                        // The plaintext must begin with this fixed Int32 and then 2, followed by
                        // the length-prefixed slot path and payload hash from the cache entry
                        // text.
                        if (reader.ReadInt32() != 843273042 || reader.ReadInt32() != 2 ||
                            !ReadText(reader, fields[1]) || !ReadText(reader, fields[2])) {
                            continue;
                        }
                    }
                    LockedTree.Unlink(input);
                } catch (CryptographicException) {
                } catch (EndOfStreamException) {
                }
            }
        }
    }

    /// <summary>
    /// Reads an Int32 byte count followed by that many UTF-8 bytes; both must equal value's
    /// encoding.
    /// </summary>
    private static bool ReadText(BinaryReader input, string value) {
        var raw = Encoding.UTF8.GetBytes(value);
        return input.ReadInt32() == raw.Length && input.ReadBytes(raw.Length).SequenceEqual(raw);
    }

    /// <summary>
    /// Reads up to bound bytes and records their hash under rel. A second read of the same path
    /// must give the same hash or the run aborts with "Metadata changed.", which Main maps through
    /// its IOException handler.
    /// </summary>
    private byte[] Evidence(string rel, int bound) {
        using (var handle = tree.FileHandle(FullPath(rel), false, false, false, false)) {
            var data = Bytes(handle, bound);
            var hash = Hash.Bytes(data);
            string previous;
            if (evidence.TryGetValue(rel, out previous) && previous != hash) {
                throw new IOException("Metadata changed.");
            }
            evidence[rel] = hash;
            return data;
        }
    }

    /// <summary>
    /// The file is opened for deletion and then re-hashed, so it is removed only if its content
    /// still matches the hash recorded for it.
    /// </summary>
    private void DeleteDigest(string rel, string hash) {
        using (var input = tree.FileHandle(FullPath(rel), true, false, false, false)) {
            if (Digest(input) != hash) {
                throw new IOException("Metadata changed.");
            }
            LockedTree.Unlink(input);
        }
    }

    /// <summary>
    /// A missing gate is acceptable only when there is no active pointer and no boot journal. The
    /// returned handle must be disposed by the caller, and it is disposed here when the content
    /// check fails.
    /// </summary>
    private FileStream AcquireGate() {
        var gateRel = "client/compat/update/gate";
        if (!Exists(gateRel)) {
            if (Exists("client/compat/active.json") || Exists("client/compat/update/boot.json")) {
                throw new InvalidDataException("Missing update gate.");
            }
            return null;
        }
        var gate = tree.FileHandle(FullPath(gateRel), remove, false, false, true);
        try {
            if (!AsciiEquals(gate, "GartaRio.PC.Update.v1")) {
                throw new InvalidDataException("Unknown gate.");
            }
            return gate;
        } catch {
            gate.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Besides each file's entry, every folder prefix is added to Parents. For example,
    /// "data/gui/widgetprop.xml" adds "data" and "data/gui", which tells WalkSlot where to recurse.
    /// </summary>
    private static Catalog Inventory(IEnumerable<ReleaseFile> files) {
        var result = new Catalog();
        foreach (var file in files) {
            result.Files.Add(file.Path, new Item { Size = file.Size, Digest = file.Sha256, Personal = file.MutablePlayerState });
            var index = file.Path.IndexOf('/');
            while (index >= 0) {
                result.Parents.Add(file.Path.Substring(0, index));
                index = file.Path.IndexOf('/', index + 1);
            }
        }
        return result;
    }

    private void LoadPairs() {
        var policy = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "first-player-direct", "/app_run /windowed" }
        };
        signatures = new BridgeSignatures(BridgeTrust.Policy(false, policy), BridgeTrust.Policy(true, policy));
        if (!Exists(AppVersions)) {
            return;
        }
        tree.Pin(FullPath(AppVersions));
        foreach (var raw in Directory.EnumerateDirectories(FullPath(AppVersions))) {
            var id = Path.GetFileName(raw);
            // Pair ids have no leading zero and at most 19 digits before the dash and 16 hex
            // digits after, e.g. "15-0123456789abcdef".
            if (!Regex.IsMatch(id, @"\A[1-9][0-9]{0,18}-[0-9a-f]{16}\z")) {
                continue;
            }
            // A pair id must not collide with a built-in catalog, or ForSlot would see two
            // matches.
            if (ForSlot(id) != null) {
                throw new InvalidDataException("Conflicting legacy slot.");
            }
            var launcherRel = "App/versions/" + id + "/.launcher-envelope.json";
            var gameRel = "client/compat/versions/" + id + "/.release-envelope.json";
            if (!Exists(launcherRel) || !Exists(gameRel)) {
                throw new InvalidDataException("Incomplete pair. Repair before removal.");
            }
            // The launcher envelope is verified against GeneratedSetup.EntrySha256, and the game
            // envelope is verified with the resulting launcher. Both reads go through Evidence, so
            // their hashes become the catalogs' Envelope values.
            var launcher = signatures.Launcher(Evidence(launcherRel, 65536), GeneratedSetup.EntrySha256);
            var game = signatures.Game(Evidence(gameRel, MaxEnvelope), launcher, DateTime.MinValue);
            if (game.Id != id) {
                throw new InvalidDataException("Pair ID differs.");
            }
            var pair = Inventory(game.Manifest.Files);
            pair.Id = id;
            pair.Payload = game.PayloadSha256;
            pair.Envelope = evidence[gameRel];
            pair.Launcher = Inventory(launcher.Files);
            pair.Launcher.Envelope = evidence[launcherRel];
            catalogs.Add(pair);
        }
    }

    /// <summary>
    /// A pointer is accepted only for a pair catalog whose payload hash equals the pointer's.
    /// </summary>
    private void CheckPointer(ActiveState state) {
        BridgeSlot.ValidatePointer(state);
        var pair = ForSlot(state.ReleaseId);
        if (pair == null || pair.Launcher == null || pair.Payload != state.PayloadSha256) {
            throw new InvalidDataException("Unsigned pointer.");
        }
    }

    private static ActiveState BridgeState(byte[] wire) {
        ActiveState state = Json.Read<ActiveState>(wire);
        BridgeSlot.ValidatePointer(state);
        // Serializing the parsed pointer must reproduce the input byte for byte, so extra fields,
        // reordering or different whitespace are rejected.
        if (!Json.Write(state).SequenceEqual(wire)) {
            throw new InvalidDataException("Unknown pointer format.");
        }
        return state;
    }

    private void CheckPrevious(string confirmed) {
        var rel = "client/compat/previous.json";
        if (!Exists(rel)) {
            return;
        }
        var wire = Evidence(rel, 4096);
        State state = Json.Read<State>(wire);
        // A previous pointer to a known catalog is checked in full. Otherwise it must be a bridge
        // pointer older than the confirmed slot whose folders are already gone. For example,
        // confirmed "15-…" accepts sequence 14 but not 15.
        if (ForSlot(state.ReleaseId) != null) {
            ReadState("previous.json");
        } else {
            BridgeState(wire);
            if (confirmed == null || state.Sequence >= long.Parse(confirmed.Split('-')[0]) ||
                Exists("App/versions/" + state.ReleaseId) || Exists("client/compat/versions/" + state.ReleaseId)) {
                throw new InvalidDataException("Unrecognized previous version.");
            }
        }
    }

    /// <summary>
    /// Returns the confirmed release id, or null when neither the boot journal nor an active
    /// pointer exists. An active pointer must equal the confirmed or the trial release.
    /// </summary>
    private string CheckJournal(string active) {
        var rel = "client/compat/update/boot.json";
        if (!Exists(rel)) {
            if (active != null) {
                throw new InvalidDataException("Missing confirmation.");
            }
            return null;
        }
        var wire = Evidence(rel, 8192);
        BridgeBoot boot = Json.Read<BridgeBoot>(wire);
        if (!Json.Write(boot).SequenceEqual(wire)) {
            throw new InvalidDataException("Unknown boot format.");
        }
        boot.Validate();
        CheckPointer(boot.Confirmed);
        if (boot.Trial != null) {
            CheckPointer(boot.Trial);
        }
        if (active != null && active != boot.Confirmed.ReleaseId &&
            (boot.Trial == null || active != boot.Trial.ReleaseId)) {
            throw new InvalidDataException("Unexpected active version.");
        }
        journal.Add(rel);
        var summaryRel = "client/compat/update/cleanup.txt";
        // The cleanup summary joins the journal only when it has exactly the three CRLF-terminated
        // counters; otherwise it is left in place.
        if (Exists(summaryRel) && Regex.IsMatch(
            Encoding.ASCII.GetString(Evidence(summaryRel, 128)),
            @"\ARemoved=[0-9]{1,10}\r\nDeferred=[0-9]{1,10}\r\nRetained=[0-9]{1,10}\r\n\z")) {
            journal.Add(summaryRel);
        }
        foreach (var qa in new[] { false, true }) {
            var indexRel = UpdateDir + (qa ? "/index-qa.json" : "/index-pc.json");
            if (Exists(indexRel)) {
                // Each index must verify through the bridge signatures before it is queued for
                // deletion.
                signatures.PreviousIndex(Evidence(indexRel, 65536), qa);
                journal.Add(indexRel);
            }
        }
        return boot.Confirmed.ReleaseId;
    }

    private void RemoveJournal() {
        foreach (var rel in journal) {
            DeleteKnown(rel);
        }
    }

    /// <summary>
    /// Deletes a pair's two envelopes and folders only when each folder holds nothing but its own
    /// envelope, so a pair still in use stays.
    /// </summary>
    private void DropUnusedPair(string id) {
        var pair = ForSlot(id);
        if (pair.Launcher == null) {
            return;
        }
        var launcherDir = "App/versions/" + id;
        var gameDir = "client/compat/versions/" + id;
        if (Directory.EnumerateFileSystemEntries(FullPath(launcherDir)).Any(f => Path.GetFileName(f) != ".launcher-envelope.json") ||
            Directory.EnumerateFileSystemEntries(FullPath(gameDir)).Any(f => Path.GetFileName(f) != ".release-envelope.json")) {
            return;
        }
        DeleteKnown(launcherDir + "/.launcher-envelope.json");
        DeleteKnown(gameDir + "/.release-envelope.json");
        tree.RemoveEmpty(FullPath(launcherDir));
        tree.RemoveEmpty(FullPath(gameDir));
    }

    private void BridgeFiles() {
        foreach (var pair in catalogs.Where(x => x.Launcher != null)) {
            // Launcher files are walked with staticOnly set, and each pair has two possible
            // staging folders: one named from the payload hash and one from the hash of "repair|"
            // followed by the payload hash.
            WalkSlot(pair.Launcher, "App/versions/" + pair.Id, "", true);
            CleanStage(pair, pair.Payload);
            CleanStage(pair, Hash.Bytes(Encoding.ASCII.GetBytes("repair|" + pair.Payload)));
        }
    }

    private void CleanStage(Catalog c, string stageHash) {
        // The staging folder is named by the first 8 characters of the stage hash, and its owner
        // file must hold the update tag followed by the full hash; otherwise the folder is left
        // alone.
        var root = "client/compat/staging/" + stageHash.Substring(0, 8);
        var owner = root + "/owner";
        if (!Exists(owner)) {
            return;
        }
        var expected = "GartaRio.PC.Update.v1|" + stageHash;
        var actual = Evidence(owner, 128);
        if (!actual.SequenceEqual(Encoding.ASCII.GetBytes(expected))) {
            return;
        }
        foreach (var side in new[] { "game", "launcher" }) {
            var staged = root + "/" + side;
            if (!Exists(staged)) {
                continue;
            }
            var selected = side == "game" ? c : c.Launcher;
            WalkSlot(selected, staged, "", true);
            var envelope = staged + (side == "game" ? "/.release-envelope.json" : "/.launcher-envelope.json");
            if (Exists(envelope)) {
                Evidence(envelope, MaxEnvelope);
                // A staged envelope is deleted only when the hash recorded by Evidence equals the
                // catalog's envelope value.
                if (remove && evidence[envelope] == selected.Envelope) {
                    DeleteKnown(envelope);
                }
            }
            if (remove) {
                tree.RemoveEmpty(FullPath(staged));
            }
        }
        var objects = root + "/objects";
        if (Exists(objects)) {
            tree.Pin(FullPath(objects));
            // Objects are named by digest; the expected size comes from the first catalog entry
            // with that digest. A file is unlinked only when both its length and its digest match
            // its name.
            var expectedSizes = c.Files.Values.Concat(c.Launcher.Files.Values).GroupBy(f => f.Digest)
                .ToDictionary(g => g.Key, g => g.First().Size, StringComparer.Ordinal);
            foreach (var raw in Directory.EnumerateFiles(FullPath(objects))) {
                var name = Path.GetFileName(raw);
                long size;
                if (!expectedSizes.TryGetValue(name, out size)) {
                    continue;
                }
                using (var f = tree.FileHandle(raw, remove, false, true, false)) {
                    if (remove && f.Length == size && Digest(f) == name) {
                        LockedTree.Unlink(f);
                    }
                }
            }
            if (remove) {
                tree.RemoveEmpty(FullPath(objects));
            }
        }
        // The owner file goes last, and only once nothing else remains in the staging folder.
        if (remove && !Directory.EnumerateFileSystemEntries(FullPath(root)).Any(p => Path.GetFileName(p) != "owner")) {
            DeleteKnown(root + "/owner");
            tree.RemoveEmpty(FullPath(root));
        }
    }
}
}
