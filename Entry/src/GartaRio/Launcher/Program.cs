/*
 * Starts a game launcher, either from its own install or from a verified copy in the user's local
 * application data folder. Main requires no arguments and an image at
 * <root>\App\Support\GarneTix.exe, may hand off to OrdinaryEntry, then opens the install and holds
 * a lock on this image's folder while OpenFrom runs. OpenFrom starts the install's own entry
 * launcher when it can be used where it is. Otherwise it runs Clone, which builds and checks the
 * copy in a staging folder and then publishes it, or it reuses an existing copy. The copy is then
 * checked against the source, bound to it through a ".bind" file, and its launcher is started.
 * Before any entry launcher starts, its SHA-256 must match EntrySha256, and any exception ends in
 * a warning box and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObnoVo;

namespace GartaRio.Launcher
{
    /// <summary>
    /// Built-in first-run contents for player-state files, looked up by manifest-relative path.
    /// </summary>
    internal static class Defaults
    {
        /// <summary>
        /// Matching is exact and ordinal, using the manifest's forward-slash form. CopyFiles still
        /// checks the returned bytes against the manifest's size and hash, so a mismatch stops the
        /// copy.
        /// </summary>
        internal static byte[] Get(string path)
        {
            if (path == "data/gui/widgetprop.xml")
                return Convert.FromBase64String("PD94bWwgdmVyc2lvbj0iMS4wIiBlbmNvZGluZz0iVVRGLTgiPz4NCjxXSURHRVRQUk9QIGZvcm1hdD0iMiIgLz4NCg==");
            if (path == "option.ini")
                return Convert.FromBase64String("BAAAAEfT4YSn35ledrbNbXhe2kr8jyxlU4OxUDW4TfO/3qbLbQILJiDFqHD28UmYcTe2uuSvFanXtaJVmJl5Jf3CapXuy1Eji5UWFkvlVtdoTkqh7vCRkCq3bmlTgXf02FTAqBqpQdXdnaZYrmlPz59Vu3kpaBuVVorbXayHuMg8TKNxaizhsn56qoOyeaj1lcywhq8JPlr2KhAw8RABDadamqm/2/lQtg6iW6ROFSdRIU27yC8IQgd5H/umZZ2SyznvdqCV0v/HDBAtzwVNu/k99KzOa42iEDbeehs3VQl1Iu/d351JYfQcepu3wwCUZyrSzHptgCjmXFuJXHvOPlYzaG3YZuzJK/fFRf9KQXmWnklH11XKjVbG4+G5fMVhVpMdTCBKrrmJqAZN3MMEDqCxJV9zOecSATRVxmSDVBFmD/UwIOv1ByMRtRvLDa0FsDK7G/y/vV6gFTYjy7d75Ch78Qmk6YEVMt7fkrI5bQ0aKeMCYt2XE0pB4H5x6fXW0CBb8vbCk8Pm3K6rVQZUJrt2HGtmRKMeSyEkULWI9A5VsujvJ6esHtvPkIZPY93Iojd5CbCyQE5PrG9ORwx2JXvUdei546o7n1YiH0pT5yDpjRRyewRAoTMh15j+P2ljqbIAB5g6M8RKql73dG/3IFhmofzmfaUEhERE6vYczvfUfTiEXKk3ZbNsZ3yQn+CalOgaYTHfh2ZAVMiNc/Kbp/yjMyKDe8EGjNhATgVogOfsixtBZLfXYE8dsdqRqv2XqfaCk7ptL1F6i713W9RE/1R6Nu5k5d9yVyLyWuOo1ktqQ804Q5NAx++J0heGNN+rLSgPd8560KH0YEBrK+uA6lE+5fxjDTDkZsvYXTJZZvpinhk9c93WX63M7B8CM5PrIELA/LKFGOgRiBYHJ/bkz1NuFkTBn+fUPXPL1CXngCLPNtFaQuYWRXM+OENcTIFVQnW1hOqxoYZployuRfaG9Bb3+dH7FSR2/ptiaRvQQCPovHOJ1R/6zjbc7eIWwmaILNF3mnL+ZXJ0cJzRkhjtnPTyw7Y=");

            // Any other path throws. A manifest that marks a different file as mutable player
            // state therefore aborts the clone.
            throw new InvalidDataException();
        }
    }

    internal static class Start
    {
        /// <summary>
        /// SHA-256 hex of the entry launcher, compared as an exact string with the hash of the
        /// executable before it runs and with each slot's EntryHash.
        /// </summary>
        private const string EntrySha256 =
            "80d435f8dee47bbc6e147e60e3f12d30ec9d6f02c48e47416d4ec9d5177c1cfc";

        /// <summary>
        /// Lowest ActiveState.Sequence accepted; a slot below it is rejected in OpenFrom, Required
        /// and CloneSlot.
        /// </summary>
        private const long Minimum = 2026120904L;

        /// <summary>
        /// One verifier shared by every BridgeSlot.Open call and every previous-index parse in this
        /// class.
        /// </summary>
        private static readonly BridgeSignatures Trust = ObnoVo.BridgeBuild.Verifier();

        // Shows a short notice so the one-time (possibly minutes-long)
        // AppData copy is never a silent hang. Best-effort: any UI failure
        // is swallowed and the clone proceeds.
        private sealed class CopyNotice : IDisposable
        {
            /// <summary>
            /// Volatile because Dispose writes it on the caller's thread while the notice thread
            /// reads it in the timer and before showing the window.
            /// </summary>
            private volatile bool done;

            /// <summary>
            /// The window gets its own STA thread because WPF windows need one. The thread is a
            /// background thread, so an open notice never keeps the process alive. If the thread
            /// cannot be created, the copy goes on with no notice.
            /// </summary>
            internal CopyNotice()
            {
                try
                {
                    var thread = new Thread(Show);
                    thread.IsBackground = true;
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Builds the window and pumps a dispatcher on this thread until the window closes. Any
            /// exception ends the thread quietly.
            /// </summary>
            private void Show()
            {
                try
                {
                    var window = new Window
                    {
                        Title = "亂世代",
                        Width = 440,
                        Height = 160,
                        ShowActivated = false,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        Content = new TextBlock
                        {
                            Margin = new Thickness(20),
                            FontSize = 15,
                            TextWrapping = TextWrapping.Wrap,
                            Text = "原安裝位置無法寫入，正在個人資料夾準備遊戲。\n" +
                                "首次可能需要幾分鐘，完成後會自動開啟。\n" +
                                "原有的遊戲檔案與設定會保留在原處。"
                        }
                    };
                    // Dispose only sets a flag, so this timer polls it; the window closes up to
                    // 250 ms after the copy ends.
                    var timer = new DispatcherTimer();
                    timer.Interval = TimeSpan.FromMilliseconds(250);
                    timer.Tick += (sender, e) =>
                    {
                        if (done)
                            window.Close();
                    };
                    // Closing the window shuts down this thread's dispatcher, which makes
                    // Dispatcher.Run return and lets the thread end.
                    window.Closed += (sender, e) =>
                    {
                        timer.Stop();
                        window.Dispatcher.InvokeShutdown();
                    };
                    // If the copy finished while the window was being built, it is never shown.
                    if (done)
                        return;
                    timer.Start();
                    window.Show();
                    Dispatcher.Run();
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Returns at once, without waiting for the window to close.
            /// </summary>
            public void Dispose()
            {
                done = true;
            }
        }

        /// <summary>
        /// Every check in this class fails through here with the same InvalidDataException, which
        /// Main reports with its generic message.
        /// </summary>
        private static void Require(bool ok)
        {
            if (!ok)
                throw new InvalidDataException("安裝位置或版本不符。");
        }

        /// <summary>
        /// Gives &lt;LocalApplicationData&gt;\GartaRio\Play. A blank or relative folder path is
        /// rejected, so copies are never placed relative to the working directory.
        /// </summary>
        private static string BasePath()
        {
            string local = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            Require(!string.IsNullOrWhiteSpace(local) && Path.IsPathRooted(local));
            return Path.Combine(local, "GartaRio", "Play");
        }

        /// <summary>
        /// The image must sit at &lt;root&gt;\App\Support\GarneTix.exe, compared without case.
        /// D:\Game\App\Support\GarneTix.exe returns D:\Game.
        /// </summary>
        private static string InstallRoot(string image)
        {
            string support = Path.GetDirectoryName(image);
            string app = Path.GetDirectoryName(support);
            Require(
                string.Equals(
                    Path.GetFileName(image), "GarneTix.exe",
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(
                    Path.GetFileName(support), "Support",
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(
                    Path.GetFileName(app), "App",
                    StringComparison.OrdinalIgnoreCase));
            // The image path goes through SafePaths.NoReparse before its install root is returned.
            SafePaths.NoReparse(image);
            return Path.GetDirectoryName(app);
        }

        /// <summary>
        /// True for an existing file or folder that is not a reparse point. A reparse point throws
        /// instead of returning false. Only not-found errors mean absent; others, such as access
        /// denied, propagate.
        /// </summary>
        private static bool Exists(string path)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(path);
                Require((attributes & FileAttributes.ReparsePoint) == 0);
                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
        }

        private static byte[] LastIndex(BridgeRoot r)
        {
            string path = Path.Combine(r.Store, @"update\index-pc.json");
            if (!Exists(path))
                return null;

            using (FileStream s = r.ReadLeaf(path, false))
            {
                // The bytes are read once and then both parsed and returned, so the value checked
                // is the one used.
                byte[] bytes = BridgeRoot.ReadBounded(s, BridgeSignatures.SmallLimit);
                Trust.PreviousIndex(bytes, false);
                return bytes;
            }
        }

        private static string EntryPath(BridgeRoot r)
        {
            return Path.Combine(r.Root, "App", "亂世代啟動器.exe");
        }

        /// <summary>
        /// Hashes the entry through the same stream ReadLeaf opened, and that stream stays open
        /// until the process has started. Validate runs just before the start. The launcher's own
        /// folder becomes the working directory.
        /// </summary>
        private static void RunEntry(BridgeRoot r)
        {
            string path = EntryPath(r);
            using (FileStream entry = r.ReadLeaf(path, false))
            using (SHA256 hash = SHA256.Create())
            {
                Require(Hash.Hex(hash.ComputeHash(entry)) == EntrySha256);
                r.Validate();
                using (Process p = Process.Start(new ProcessStartInfo(path)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(path)
                }))
                {
                    Require(p != null);
                }
            }
        }

        /// <summary>
        /// Creates the parent folders under dst.Root, then writes the whole array as a new file.
        /// </summary>
        private static void Put(BridgeRoot dst, string relative, byte[] bytes)
        {
            string path = Path.Combine(dst.Root, relative);
            dst.NewFolder(Path.GetDirectoryName(path));
            using (FileStream s = dst.NewFile(path))
                s.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Copies each manifest file from the verified source folder into
        /// dst.Root\prefix\&lt;relative path&gt;, hashing while it writes. Mutable player-state
        /// files are written from Defaults instead of being copied.
        /// </summary>
        private static void CopyFiles(
            BridgeRoot dst, string prefix, string from, IEnumerable<ReleaseFile> files)
        {
            using (var src = new VerifiedFileScope(from))
            using (SHA256 sha = SHA256.Create())
            {
                // One 128 KiB buffer, reused for every file.
                byte[] buffer = new byte[128 * 1024];
                foreach (ReleaseFile file in files)
                {
                    string path = Path.Combine(
                        dst.Root, prefix,
                        SafePaths.Relative(file.Path).Replace('/', '\\'));
                    dst.NewFolder(Path.GetDirectoryName(path));

                    // First-run player-state defaults come from the built-in
                    // table, never from a source file that may already carry
                    // player overrides.
                    if (file.MutablePlayerState)
                    {
                        byte[] fixedDefault = Defaults.Get(file.Path);
                        Require(
                            fixedDefault.Length == file.Size &&
                            Hash.Bytes(fixedDefault) == file.Sha256);
                        Put(
                            dst,
                            Path.Combine(prefix, file.Path.Replace('/', '\\')),
                            fixedDefault);
                        continue;
                    }

                    using (FileStream input = src.OpenRead(file.Path))
                    {
                        using (FileStream output = dst.NewFile(path))
                        {
                            // The size is checked before copying, and the written length and
                            // digest afterwards, so a source that changes during the copy fails.
                            Require(input.Length == file.Size);
                            // The single SHA256 instance is reused, so it is reset for each file.
                            sha.Initialize();
                            int n;
                            while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                sha.TransformBlock(buffer, 0, n, null, 0);
                                output.Write(buffer, 0, n);
                            }
                            // An empty final block finishes the digest so that sha.Hash can be
                            // read.
                            sha.TransformFinalBlock(new byte[0], 0, 0);
                            Require(
                                output.Length == file.Size &&
                                Hash.Hex(sha.Hash) == file.Sha256);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies one slot: launcher files go to App\versions\&lt;Id&gt; and game files to
        /// client\compat\versions\&lt;Id&gt;. Each folder then gets its signed envelope, and the
        /// slot namespace is validated last.
        /// </summary>
        private static void CloneSlot(BridgeRoot src, BridgeRoot dst, ActiveState state)
        {
            using (BridgeSlot slot = BridgeSlot.Open(src, state, Trust))
            {
                // The same entry-hash and minimum-sequence rule as OpenFrom, applied again to each
                // slot that is cloned.
                Require(slot.EntryHash == EntrySha256 && state.Sequence >= Minimum);
                string launcherFolder = Path.Combine(@"App\versions", slot.Id);
                string gameFolder = Path.Combine(@"client\compat\versions", slot.Id);
                CopyFiles(dst, launcherFolder, slot.LauncherDirectory, slot.Launcher.Files);
                CopyFiles(dst, gameFolder, slot.GameDirectory, slot.Release.Manifest.Files);
                Put(
                    dst,
                    Path.Combine(launcherFolder, ".launcher-envelope.json"),
                    slot.LauncherWire);
                Put(
                    dst,
                    Path.Combine(gameFolder, ".release-envelope.json"),
                    slot.Release.EnvelopeBytes);
                slot.ValidateNamespace();
            }
        }

        /// <summary>
        /// Bytes one slot needs on disk: file sizes rounded up to 4 KiB blocks, plus both envelope
        /// lengths.
        /// </summary>
        private static long Required(BridgeRoot src, ActiveState state)
        {
            using (BridgeSlot slot = BridgeSlot.Open(src, state, Trust))
            {
                Require(slot.EntryHash == EntrySha256 && state.Sequence >= Minimum);
                // Rounds up to the next multiple of 4096: 1 becomes 4096, 4096 stays 4096, 4097
                // becomes 8192.
                return slot.Release.Manifest.Files.Concat(slot.Launcher.Files)
                    .Sum(f => (f.Size + 4095L) / 4096L * 4096L) +
                    slot.Release.EnvelopeBytes.Length + slot.LauncherWire.Length;
            }
        }

        private static string Clone(
            BridgeRoot src, BridgeRoot home, string destination, BridgeBoot boot,
            ActiveState active, byte[] index)
        {
            // Adds 64 MiB of headroom to the confirmed slot. The trial slot is added with checked
            // arithmetic, so an overflow throws instead of wrapping to a small number.
            long needed = Required(src, boot.Confirmed) + 64L * 1048576L;
            if (boot.Trial != null)
                needed = checked(needed + Required(src, boot.Trial));
            long available;
            try
            {
                available = new DriveInfo(Path.GetPathRoot(home.Root)).AvailableFreeSpace;
            }
            catch (IOException)
            {
                // If free space cannot be read, -1 skips the check and the copy is tried anyway.
                available = -1;
            }
            catch (UnauthorizedAccessException)
            {
                available = -1;
            }
            if (available >= 0 && available < needed)
                throw new IOException("空間不足", unchecked((int)0x80070070));

            // The copy is built in a fresh stage. Its identity is captured before anything is
            // written, and it is checked again on the reopened handle before publishing.
            string stage = home.NewStage();
            BridgeRoot dst = BridgeRoot.Anchor(stage);
            string expected = dst.Identity;
            dst.RememberRoot();
            try
            {
                using (dst)
                {
                    // Creates the empty folder layout that the copied install expects.
                    foreach (string folder in new[]
                    {
                        @"App\Support", @"App\bundle",
                        @"client\compat\staging", @"client\compat\update"
                    })
                        dst.NewFolder(Path.Combine(stage, folder));
                    // The entry executable is read up to 1 MiB and hash-checked in memory before
                    // it is written.
                    using (FileStream entry = src.ReadLeaf(EntryPath(src), false))
                    {
                        byte[] bytes = BridgeRoot.ReadBounded(entry, 1048576);
                        Require(Hash.Bytes(bytes) == EntrySha256);
                        Put(dst, Path.Combine("App", "亂世代啟動器.exe"), bytes);
                    }
                    // Fixed ASCII marker files written into every copy.
                    Put(
                        dst,
                        "install.identity",
                        Encoding.ASCII.GetBytes(
                            "GartaRioDev006266CDEE6|266CDEE6-630B-4418-83FD-C08AE95B720F"));
                    Put(
                        dst,
                        "r481.product",
                        Encoding.ASCII.GetBytes(
                            "GartaRio.PC.Bridge.v1|89BCAB2B-E150-4407-B4D8-E4FCFF6580B4"));
                    Put(
                        dst,
                        Path.Combine(@"client\compat", ".owner"),
                        Encoding.ASCII.GetBytes(
                            "GartaRio.Commercial.Launcher.Store.v1"));
                    Put(
                        dst,
                        Path.Combine(
                            @"client\compat\update", "gate"),
                        Encoding.ASCII.GetBytes("GartaRio.PC.Update.v1"));
                    // The confirmed slot is copied first, then the trial slot when one exists;
                    // both are already counted in the space estimate.
                    CloneSlot(src, dst, boot.Confirmed);
                    if (boot.Trial != null)
                        CloneSlot(src, dst, boot.Trial);
                    if (index != null)
                    {
                        Put(
                            dst,
                            Path.Combine(@"client\compat\update", "index-pc.json"),
                            index);
                    }
                    // boot.json and active.json are serialized from the source's boot and selected
                    // states.
                    Put(
                        dst,
                        Path.Combine(@"client\compat\update", "boot.json"),
                        Json.Write(boot));
                    Put(
                        dst,
                        Path.Combine(@"client\compat", "active.json"),
                        Json.Write(active));
                    // Holds the same text Bind commits later. OpenFrom requires this marker when a
                    // copy has no .bind file.
                    Put(
                        dst,
                        ".first-bind",
                        Encoding.ASCII.GetBytes(Binding(src, dst, boot.Confirmed, index)));
                    // After validation, the stage is reopened through a separate handle and
                    // checked as a fresh target, which also pins the game.
                    dst.Validate();
                    // Fully test an independent handle before publication.
                    using (BridgeRoot target = BridgeRoot.OpenInstalled(stage))
                    using (BridgeJournal journal = BridgeEntry.Acquire(target))
                    {
                        Require(target.Identity == expected);
                        CheckTarget(target, journal, boot, index, true);
                    }
                }
                // The source is validated again just before the stage is published to the
                // destination.
                src.Validate();
                home.Publish(stage, expected, destination);
                return expected;
            }
            catch
            {
                // Any failure rolls back the stage and rethrows, so a partial copy is never
                // published.
                dst.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Five newline-separated fields: a format tag, the source identity, the target identity,
        /// the confirmed release id, and the base64 ticket. With no ticket the last field is empty
        /// but still present, so splitting gives five parts.
        /// </summary>
        private static string Binding(
            BridgeRoot src, BridgeRoot target, ActiveState confirmed, byte[] ticket)
        {
            return string.Join("\n", new[]
            {
                "GartaRio-PC-1",
                src.Identity,
                target.Identity,
                confirmed.ReleaseId,
                ticket == null ? "" : Convert.ToBase64String(ticket)
            });
        }

        /// <summary>
        /// For a fresh copy, the first binding is committed. Otherwise the existing .bind, read up
        /// to 129 KiB, must name this source, this target and a valid slot before it is replaced.
        /// </summary>
        private static void Bind(
            BridgeRoot home, BridgeRoot src, BridgeRoot target, BridgeJournal journal,
            bool fresh)
        {
            ActiveState confirmed = journal.Boot().Confirmed;
            byte[] index = LastIndex(target);
            string path = Path.Combine(home.Root, src.Identity + ".bind");
            string text = Binding(src, target, confirmed, index);
            if (fresh)
            {
                target.CommitFirstBinding(
                    home, path, Encoding.ASCII.GetBytes(text));
                return;
            }

            byte[] old = null;
            if (!fresh)
            {
                using (FileStream input = home.ReadLeaf(path, false))
                    old = BridgeRoot.ReadBounded(input, 129 * 1024);
                string[] parts = Encoding.ASCII.GetString(old).Split('\n');
                Require(
                    parts.Length == 5 && parts[0] == "GartaRio-PC-1" &&
                    parts[1] == src.Identity && parts[2] == target.Identity &&
                    BridgeRoot.IsSlot(parts[3]));
                // The old sequence is the number before the first '-' in the slot id; an id such
                // as 12-x gives 12.
                long oldSequence = long.Parse(
                    parts[3].Split('-')[0], CultureInfo.InvariantCulture);
                // The confirmed generation may only advance, or stay on the
                // exact slot named by the existing binding.
                Require(
                    confirmed.Sequence > oldSequence ||
                    confirmed.ReleaseId == parts[3]);
                // Where the old binding named a ticket, the target's current
                // ticket must not regress from it.
                if (parts[4] != "")
                {
                    // When the old binding held a ticket, the target must still have one, and it
                    // must pass ComparePrevious against the old one.
                    Require(index != null);
                    Trust.PreviousIndex(index, false).ComparePrevious(
                        Trust.PreviousIndex(Convert.FromBase64String(parts[4]), false));
                }
                // An unchanged binding is not rewritten.
                if (text == Encoding.ASCII.GetString(old))
                    return;
            }
            // Only reached when the text has changed.
            home.SaveBinding(path, Encoding.ASCII.GetBytes(text), true);
        }

        /// <summary>
        /// Checks that a copy has no enrollment and has not fallen behind the source. Its confirmed
        /// sequence may be higher, or equal only when both states are the same. A fresh copy must
        /// also have a parsed active state.
        /// </summary>
        private static void CheckTarget(
            BridgeRoot dest, BridgeJournal journal, BridgeBoot sourceBoot, byte[] original,
            bool fresh)
        {
            Require(journal.Enrollment() == null);
            BridgeBoot boot = journal.Boot();
            ActiveState parsed;
            ActiveState active = BridgeEntry.Select(dest, boot, out parsed);
            Require(
                (!fresh || parsed != null) &&
                boot.Confirmed.Sequence >= sourceBoot.Confirmed.Sequence &&
                (boot.Confirmed.Sequence != sourceBoot.Confirmed.Sequence ||
                    BridgeBoot.Same(boot.Confirmed, sourceBoot.Confirmed)));

            // The target's newest generation must be newer than, or the same
            // as, the source's newest generation.
            ActiveState sourceNewest = sourceBoot.Trial ?? sourceBoot.Confirmed;
            ActiveState targetNewest = boot.Trial ?? boot.Confirmed;
            Require(
                targetNewest.Sequence > sourceNewest.Sequence ||
                    BridgeBoot.Same(targetNewest, sourceNewest));

            // The target's signature history must not rewind.
            byte[] currentIndex = LastIndex(dest);
            if (original != null)
            {
                Require(currentIndex != null);
                Trust.PreviousIndex(currentIndex, false).ComparePrevious(
                    Trust.PreviousIndex(original, false));
            }

            // Opens the selected slot of the copy. Its entry hash must match, and only a fresh
            // copy pins the game.
            using (BridgeSlot slot = BridgeSlot.Open(dest, active, Trust))
            {
                Require(slot.EntryHash == EntrySha256);
                if (fresh)
                    slot.PinGame();
            }
        }

        /// <summary>
        /// Decides where to run from. The source itself is used when it has a pending trial, is
        /// writable and has no copy or binding, when it is enrolled, or when it is writable with no
        /// copy. In every other case a copy is created or reused.
        /// </summary>
        private static void OpenFrom(BridgeRoot src)
        {
            using (BridgeJournal sourceJournal = BridgeEntry.Acquire(src))
            {
                BridgeBoot sourceBoot = sourceJournal.Boot();
                ActiveState sourceParsed;
                ActiveState sourceActive = BridgeEntry.Select(
                    src, sourceBoot, out sourceParsed);
                // This case is checked before any slot is opened, so the source's entry starts
                // without the slot checks below.
                if (sourceBoot.Trial != null &&
                    !src.WriteBlocked() &&
                    !Exists(Path.Combine(BasePath(), src.Identity)) &&
                    !Exists(Path.Combine(BasePath(), src.Identity + ".bind")))
                {
                    // The journal is released before the entry starts.
                    sourceJournal.Dispose();
                    RunEntry(src);
                    return;
                }
                using (BridgeSlot sourceSlot = BridgeSlot.Open(
                    src, sourceActive, Trust))
                {
                    Require(
                        sourceSlot.EntryHash == EntrySha256 &&
                        sourceActive.Sequence >= Minimum);

                    // An enrolled source keeps running its own launcher.
                    if (sourceJournal.Enrollment() != null)
                    {
                        sourceJournal.Dispose();
                        RunEntry(src);
                        return;
                    }
                    string root = BasePath();
                    string destination = Path.Combine(root, src.Identity);
                    bool present = Exists(destination);
                    // A binding with no copy beside it is treated as corrupt instead of being
                    // cloned over.
                    if (!present && Exists(destination + ".bind"))
                        throw new InvalidDataException();
                    // A writable original without a copy runs in place.
                    bool fallback = !present && !src.WriteBlocked();
                    if (fallback)
                    {
                        sourceJournal.Dispose();
                        RunEntry(src);
                        return;
                    }

                    // Uses the parsed active state when there is one, otherwise the confirmed
                    // state.
                    ActiveState active = sourceParsed ?? sourceBoot.Confirmed;
                    byte[] index = LastIndex(src);
                    using (BridgeRoot home = BridgeRoot.Anchor(root))
                    {
                        string publishedTarget = null;
                        bool freshTarget = false;
                        if (!present)
                        {
                            // Checked again just before cloning, so a destination that exists by
                            // now is not written over.
                            if (Exists(destination))
                                throw new InvalidDataException();
                            // The notice stays up only while Clone runs.
                            using (new CopyNotice())
                            {
                                publishedTarget = Clone(
                                    src, home, destination, sourceBoot, active, index);
                            }
                            freshTarget = true;
                        }

                        using (BridgeRoot dest = BridgeRoot.OpenInstalled(destination))
                        {
                            // The copy must have its own identity, and when it was just built, the
                            // identity Clone published.
                            Require(
                                dest.Identity != src.Identity &&
                                (publishedTarget == null ||
                                    publishedTarget == dest.Identity));
                            using (BridgeJournal copyJournal = BridgeEntry.Acquire(dest))
                            {
                                // An existing copy whose binding file is gone is rechecked and
                                // rebound as if it were fresh.
                                bool missingBinding = !freshTarget &&
                                    !Exists(destination + ".bind");
                                if (missingBinding)
                                {
                                    // A copy without a binding must still carry
                                    // its first-bind marker.
                                    Require(Exists(Path.Combine(
                                        destination, ".first-bind")));
                                }
                                CheckTarget(
                                    dest, copyJournal, sourceBoot, index,
                                    freshTarget || missingBinding);
                                Bind(
                                    home, src, dest, copyJournal,
                                    fresh: freshTarget || missingBinding);
                            }
                            // The source is validated once more before the copy's launcher starts.
                            src.Validate();
                            RunEntry(dest);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// STA is needed for the WPF message box shown on failure.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // Any argument is rejected.
                Require(args.Length == 0);
                string image = Assembly.GetExecutingAssembly().Location;
                string root = InstallRoot(image);

                // When OrdinaryEntry handles the start, this process just exits with 0.
                if (OrdinaryEntry.RelaunchIfNeeded(image))
                    return 0;

                using (BridgeRoot source = BridgeRoot.OpenInstalled(root))
                {
                    // The lock on this image's folder is held for the whole of OpenFrom.
                    using (source.LockFolder(Path.GetDirectoryName(image), true))
                        OpenFrom(source);
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Only the low 16 bits are compared; 0x80070070 & 0xffff is 112, the disk-full
                // code.
                string reason =
                    (ex.HResult & 0xffff) == 112 // ERROR_DISK_FULL
                    ? "個人資料夾空間不足，請釋出空間再試。"
                    : "請關閉其他遊戲和啟動器後再試。若安裝檔案不完整，請從官網下載完整安裝包。";
                MessageBox.Show(
                    "無法開啟亂世代。\n" + reason, "亂世代",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return 1;
            }
        }
    }
}
