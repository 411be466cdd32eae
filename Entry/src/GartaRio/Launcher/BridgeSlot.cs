/*
 * Opens one installed release slot named by a pointer record and keeps its files open while they
 * are checked and used. Open builds the slot from a validated pointer, then Load hashes the entry
 * launcher, verifies the launcher and game envelopes through BridgeSignatures and matches each
 * listed launcher file by size and SHA-256. Every opened stream and scope goes into held, so the
 * checked files stay open until Dispose. ValidateNamespace runs again before PinGame and
 * StartLauncher.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GartaRio.Launcher
{
    internal sealed class BridgeSlot : IDisposable
    {
        internal const string LauncherEnvelope = ".launcher-envelope.json";
        internal const string GameEnvelope = ".release-envelope.json";

        internal string LauncherDirectory { get { return launcherDirectory; } }
        internal readonly string GameDirectory;
        internal readonly string Id;
        internal string EntryHash { get; private set; }
        internal LauncherList Launcher { get; private set; }
        internal VerifiedRelease Release { get; private set; }
        internal byte[] LauncherWire { get; private set; }

        readonly BridgeRoot root;
        readonly string app, launcherDirectory;
        VerifiedFileScope gameScope;
        /// <summary>
        /// Everything opened by Load and PinGame; ValidateNamespace treats an empty list as a
        /// disposed slot.
        /// </summary>
        readonly List<IDisposable> held = new List<IDisposable>();

        private BridgeSlot(BridgeRoot root, ActiveState pointer)
        {
            ValidatePointer(pointer);
            this.root = root;
            Id = pointer.ReleaseId;
            app = Path.Combine(root.Root, "App");
            launcherDirectory = Path.Combine(app, "versions", Id);
            GameDirectory = Path.Combine(root.Store, "versions", Id);
        }

        static void Require(bool condition)
        {
            if (!condition) throw new InvalidDataException("啟動器、遊戲或版本紀錄不相符。");
        }

        internal static void ValidatePointer(ActiveState pointer)
        {
            // A pointer needs a positive sequence, digests that pass BridgeSignatures.Digest, a
            // highest sequence no lower than the current one and, when both sequences are equal,
            // the same payload hash.
            Require(pointer != null && pointer.Sequence > 0 &&
                BridgeSignatures.Digest(pointer.PayloadSha256) &&
                pointer.HighestSequence >= pointer.Sequence &&
                BridgeSignatures.Digest(pointer.HighestPayloadSha256) &&
                (pointer.HighestSequence != pointer.Sequence ||
                 pointer.HighestPayloadSha256 == pointer.PayloadSha256));
            // The release ID is derived from the record: sequence 42 with a hash starting
            // 0123456789abcdef must be named 42-0123456789abcdef.
            Require(pointer.ReleaseId == pointer.Sequence.ToString(
                CultureInfo.InvariantCulture) + "-" + pointer.PayloadSha256.Substring(0, 16));
        }

        internal static ActiveState Pointer(BridgeRoot root, bool previous)
        {
            // The record is read through ReadLeaf and capped at 4096 bytes before parsing.
            string file = Path.Combine(root.Store, previous ? "previous.json" : "active.json");
            using (FileStream stream = root.ReadLeaf(file, false))
            {
                ActiveState value = Json.Read<ActiveState>(BridgeRoot.ReadBounded(stream, 4096));
                ValidatePointer(value);
                return value;
            }
        }

        T Hold<T>(T resource) where T : IDisposable
        {
            held.Add(resource);
            return resource;
        }

        static string Digest(FileStream stream)
        {
            using (var hash = SHA256.Create()) return Hash.Hex(hash.ComputeHash(stream));
        }

        static void Match(FileStream stream, ReleaseFile expected)
        {
            // The length is compared first, so a file of the wrong size is never hashed.
            Require(stream.Length == expected.Size && Digest(stream) == expected.Sha256);
        }

        internal static BridgeSlot Open(BridgeRoot root, ActiveState pointer,
            BridgeSignatures signatures)
        {
            var slot = new BridgeSlot(root, pointer);
            // A failed Load disposes the slot, closing whatever it already held, before the
            // exception goes on.
            try { slot.Load(pointer, signatures); return slot; }
            catch { slot.Dispose(); throw; }
        }

        void Load(ActiveState pointer, BridgeSignatures signatures)
        {
            root.Validate();
            FileStream entry = Hold(root.ReadLeaf(Path.Combine(app,
                "亂世代啟動器.exe"), false));
            // The entry launcher must be non-empty and at most 128 MiB; its hash is then part of
            // the launcher envelope check.
            Require(entry.Length > 0 && entry.Length <= 128L * 1024 * 1024);
            EntryHash = Digest(entry);
            var launcherScope = Hold(new VerifiedFileScope(launcherDirectory));
            gameScope = Hold(new VerifiedFileScope(GameDirectory));
            FileStream launcherEnvelope = Hold(root.ReadLeaf(Path.Combine(
                launcherDirectory, LauncherEnvelope), false));
            LauncherWire = BridgeRoot.ReadBounded(launcherEnvelope,
                BridgeSignatures.SmallLimit);
            Launcher = signatures.Launcher(LauncherWire, EntryHash);
            // The verified launcher list must carry the pointer's sequence.
            Require(Launcher.Sequence == pointer.Sequence);
            foreach (ReleaseFile file in Launcher.Files)
                Match(Hold(launcherScope.OpenRead(file.Path)), file);

            FileStream gameEnvelope = Hold(root.ReadLeaf(Path.Combine(GameDirectory,
                GameEnvelope), false));
            byte[] gameWire = BridgeRoot.ReadBounded(gameEnvelope,
                BridgeSignatures.GameLimit);
            Release = signatures.Game(gameWire, Launcher, DateTime.MinValue);
            // The verified release must have this slot's ID and the pointer's payload hash.
            Require(Release.Id == Id && Release.PayloadSha256 == pointer.PayloadSha256);
            ValidateNamespace();
        }

        internal void PinGame()
        {
            ValidateNamespace();
            // Single throws unless the manifest lists Game.exe exactly once; the checked
            // executable stays held until Dispose.
            Match(Hold(gameScope.OpenRead("Game.exe")),
                Release.Manifest.Files.Single(f => f.Path == "Game.exe"));
        }

        static void CheckChildren(string directory, string[] files, string[] folders)
        {
            var fileNames = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
            var folderNames = new HashSet<string>(folders, StringComparer.OrdinalIgnoreCase);
            // Each entry must not be a reparse point and must be removed from the set for its
            // type, so an unexpected or wrong-typed name fails; names compare case-insensitively.
            foreach (string child in Directory.EnumerateFileSystemEntries(directory))
            {
                FileAttributes attributes = File.GetAttributes(child);
                Require((attributes & FileAttributes.ReparsePoint) == 0);
                HashSet<string> target = ((attributes & FileAttributes.Directory) == 0 ?
                    fileNames : folderNames);
                Require(target.Remove(Path.GetFileName(child)));
            }
            // Any name still left was expected but is missing.
            Require(fileNames.Count == 0 && folderNames.Count == 0);
        }

        internal void ValidateNamespace()
        {
            if (held.Count == 0) throw new ObjectDisposedException("BridgeSlot");
            root.Validate();
            var appNames = new List<string>{"亂世代啟動器.exe"};
            // The icons are listed only when present, so each may be absent.
            foreach (string icon in new[] { "brand.ico", "uninstall-brand.ico" })
                if (File.Exists(Path.Combine(app, icon))) appNames.Add(icon);
            CheckChildren(app, appNames.ToArray(), new[] { "versions", "Support", "bundle" });
            CheckChildren(launcherDirectory, new[] { "亂世代啟動器.exe",
                "亂世代啟動器.exe.config", LauncherEnvelope }, new[] { "assets" });
            CheckChildren(Path.Combine(launcherDirectory, "assets"),
                new[] { "brand.png", "hero.png", "player.ico" }, new string[0]);
        }

        internal Process StartLauncher()
        {
            Require(root.Slot == null);
            ValidateNamespace();
            return Process.Start(new ProcessStartInfo(
                Path.Combine(launcherDirectory, "亂世代啟動器.exe"))
            {
                Arguments = "--installed-slot",
                WorkingDirectory = launcherDirectory,
                UseShellExecute = false
            });
        }

        public void Dispose()
        {
            // Reverse order of opening, so files opened through a scope close before that scope.
            for (int i = held.Count - 1; i >= 0; i--) held[i].Dispose();
            held.Clear();
        }
    }
}
