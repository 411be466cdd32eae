/*
 * Decides whether the installed game can start and starts it from a verified install slot.
 * Initialize stores the install root, the signature verifier and the paused-updates flag once.
 * Readiness checks and launches both go through Inspect, which holds a journal lease, selects the
 * active state, opens the slot, checks the manifest's single route and verifies files while
 * keeping their streams open. A readiness pass only checks the sizes of the entry point and
 * param.ini. A launch hashes every login dependency, rejects stray executable modules, prepares
 * the cache and log folders, refuses when two game processes are already counted, then starts the
 * process. When updates are paused, display choices stay in memory and the game runs under a token
 * from OrdinaryEntry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GartaRio.Launcher;

namespace ObnoVo {
    public static class InstalledGame {
        /// <summary>
        /// Null until Initialize succeeds; CountRunning then reports 0 and Inspect throws, which is
        /// mapped to a failure report.
        /// </summary>
        private static BridgeRoot installation;
        private static BridgeSignatures signatures;
        /// <summary>
        /// When true, reports are not recorded, display changes stay in memory, the folder is not
        /// opened and the game is started with an ordinary token.
        /// </summary>
        private static bool updatesPaused;
        /// <summary>
        /// In-memory display mode that overrides the stored one; only SaveDisplayMode and
        /// ConfirmDisplayRestored set it, and only while updates are paused.
        /// </summary>
        private static string sessionDisplay;

        /// <summary>
        /// Set from the manifest only after the route check passes, so it stays null until one
        /// inspection gets that far.
        /// </summary>
        internal static string DisplayVersion { get; private set; }

        internal static void Initialize(BridgeRoot root, BridgeSignatures verifier,
            bool updatesPaused = false) {
            // Initialization is one-shot: a second call throws because installation is already
            // set. Validate runs before any field is assigned, so a failing root leaves the class
            // uninitialized and a retry possible.
            if (installation != null || root == null || root.Slot == null || verifier == null)
                throw new InvalidOperationException();
            root.Validate();
            signatures = verifier;
            InstalledGame.updatesPaused = updatesPaused;
            installation = root;
        }

        internal static void OpenInstallationFolder() {
            installation.Validate();
            // With updates paused the folder is not opened through the shell; the user only gets a
            // message.
            if (updatesPaused) {
                MessageBox.Show("本次已暫停更新。請從原來的 Windows 桌面開啟安裝資料夾。",
                    "zenvelia");
                return;
            }
            Process.Start(new ProcessStartInfo(installation.Root) {
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Arbitrary helper processes are deliberately not counted.
        /// </summary>
        private static int CountSessionGames() {
            int session;
            int count = 0;
            // Only games in the launcher's own session are counted.
            using (Process currentProcess = Process.GetCurrentProcess()) {
                session = currentProcess.SessionId;
            }

            Process[] processes = Process.GetProcessesByName("Game");
            try {
                foreach (Process process in processes) {
                    int processSession;
                    // A process that exits between enumeration and this read is skipped; any other
                    // failure propagates, so CountRunning reports 0 while Inspect treats it as a
                    // launch failure.
                    try {
                        processSession = process.SessionId;
                    } catch (InvalidOperationException) {
                        if (process.HasExited)
                            continue;
                        throw;
                    }
                    // A "Game" process counts only if BridgeGameGuard also ties it to this
                    // installation's identity.
                    if (processSession == session
                        && BridgeGameGuard.IsRunning(process.Id, installation.Identity))
                        count++;
                }
                return count;
            } finally {
                foreach (Process process in processes)
                    process.Dispose();
            }
        }

        /// <summary>
        /// Running-limit checks must never disable a valid launch button.
        /// Launch performs its own fail-closed count immediately before starting.
        /// </summary>
        internal static int CountRunning() {
            // Returns 0 before Initialize and on any error, so a display count never blocks the
            // launch button.
            if (installation == null)
                return 0;
            try {
                return CountSessionGames();
            } catch (Exception) {
                return 0;
            }
        }

        public static bool IsReady() {
            return InspectReadiness().Ready;
        }

        internal static ReadinessReport InspectReadiness() {
            return Record(InspectStartup(CancellationToken.None));
        }

        private static ReadinessReport Record(ReadinessReport report) {
            // Paused sessions return the report unchanged instead of recording it.
            return updatesPaused ? report : report.Record();
        }

        /// <summary>
        /// Returns a usable token for the current identity or throws
        /// OrdinaryGameUnavailableException. A null, invalid or closed handle is disposed and
        /// reported through the same path.
        /// </summary>
        private static SafeFileHandle GetOrdinaryGameToken() {
            try {
                using (WindowsIdentity current = WindowsIdentity.GetCurrent()) {
                    SafeFileHandle ordinary = OrdinaryEntry.CreateNormalToken(current);
                    if (ordinary != null && !ordinary.IsInvalid && !ordinary.IsClosed)
                        return ordinary;
                    if (ordinary != null)
                        ordinary.Dispose();
                    // Thrown inside the try so the catch below wraps it like the other token
                    // failures.
                    throw new Win32Exception(5);
                }
            } catch (Win32Exception e) {
                throw new OrdinaryGameUnavailableException(e);
            } catch (System.Security.SecurityException e) {
                throw new OrdinaryGameUnavailableException(e);
            } catch (UnauthorizedAccessException e) {
                throw new OrdinaryGameUnavailableException(e);
            }
        }

        /// <summary>
        /// Runs a non-launch inspection. Cancellation propagates. A token failure, possible here
        /// when updates are paused, becomes UP-GAME. Other errors use LaunchCheck.From and fall
        /// back to PC01 when it returns null.
        /// </summary>
        internal static ReadinessReport InspectStartup(CancellationToken cancel) {
            OwnedGameProcess ignored;
            try {
                return Inspect(false, cancel, out ignored);
            } catch (OperationCanceledException) {
                throw;
            } catch (OrdinaryGameUnavailableException e) {
                return ReadinessReport.Fail("UP-GAME", e.Message,
                    ReleasePin.Sequence, null, false);
            } catch (Exception e) {
                return LaunchCheck.From(e)
                    ?? ReadinessReport.Fail("PC01", "無法確認安裝位置，請從安裝後的捷徑開啟。",
                        default(long?), null, false);
            }
        }

        /// <summary>
        /// Checks are ordered: token failure first (never recorded), then errors LaunchCheck
        /// already recognizes, then a fixed set of native codes mapped as StartProcess failures,
        /// then an already failing current report, then PC19/PC20/PC21.
        /// </summary>
        internal static ReadinessReport InspectFailure(Exception error, bool repair,
            ReadinessReport current) {
            OrdinaryGameUnavailableException unavailable
                = error as OrdinaryGameUnavailableException;
            if (unavailable != null)
                return ReadinessReport.Fail("UP-GAME", unavailable.Message,
                    current.ActiveSequence, null, false);
            ReadinessReport report = LaunchCheck.From(error);
            if (report != null)
                return Record(report);
            int native = LaunchCheck.NativeCode(error);
            if (native == 225
                || native == 226
                || native == 5
                || native == 112
                || native == 39 || native == 32
                || native == 33)
                return Record(LaunchCheck.From(LaunchCheck.Failure(
                    LaunchStep.StartProcess, current.ActiveSequence, error, null)));
            // A report that was already failing is kept, so the new error does not replace its
            // code.
            if (!current.Ready)
                return Record(current);
            // For example, an InvalidDataException on a normal launch gives PC19, asking for
            // repair; the same error with repair set falls through to PC20, carrying current.Code.
            if (!repair
                && (error is InvalidDataException || native == 2
                    || native == 3))
                return Record(ReadinessReport.Fail("PC19",
                    "啟動時未通過檔案檢查，請按修復。",
                    current.ActiveSequence, null, false));
            return Record(ReadinessReport.Fail(repair ? "PC20" : "PC21",
                repair ? "修復未完成，請複製診斷給客服。" : "無法啟動遊戲，請複製診斷給客服。",
                current.ActiveSequence, current.Code, false));
        }

        /// <summary>
        /// Native launch is tied to the verified slot by no-share handles.
        /// Player and control callers cannot verify one generation and later
        /// create another from mutable active state.
        /// </summary>
        internal static Task<OwnedGameProcess> LaunchAsync(CancellationToken cancel) {
            // Runs the launching inspection on the thread pool. The process comes back through the
            // out parameter because a launching Inspect returns a null report.
            return Task<OwnedGameProcess>.Run(delegate {
                OwnedGameProcess process;
                Inspect(true, cancel, out process);
                return process;
            }, cancel);
        }

        /// <summary>
        /// step records the current stage so that any failure is reported through
        /// LaunchCheck.Failure with that stage, the active sequence and the file being checked.
        /// </summary>
        private static ReadinessReport Inspect(bool launch, CancellationToken cancel,
            out OwnedGameProcess game) {
            game = null;
            LaunchStep step = LaunchStep.Policy;
            long? active = null;
            string fileName = null;
            try {
                BridgeRoot root = installation;
                if (root == null)
                    throw new InvalidOperationException();
                step = LaunchStep.Lease;
                // The journal lease is held for the whole inspection, including the process start
                // and the boot save.
                using (BridgeJournal journal = BridgeEntry.Acquire(root)) {
                    cancel.ThrowIfCancellationRequested();
                    step = LaunchStep.Active;
                    BridgeBoot boot = journal.Boot();
                    ActiveState activePointer;
                    ActiveState state = BridgeEntry.Select(root, boot, out activePointer);
                    active = state.Sequence;
                    step = LaunchStep.Sequence;
                    // The slot must match the selected release. Launches, and any inspection while
                    // updates are paused, also require the active state to equal the confirmed
                    // boot state.
                    if (root.Slot != state.ReleaseId
                        || ((updatesPaused || launch)
                            && !BridgeBoot.Same(state, boot.Confirmed)))
                        throw new InvalidDataException();
                    step = LaunchStep.Receipt;
                    using (BridgeSlot slot = BridgeSlot.Open(root, state, signatures)) {
                    using (VerifiedFileScope gameFiles = new VerifiedFileScope(
                        slot.GameDirectory)) {
                    // The ordinary token is only obtained when updates are paused; otherwise it
                    // stays null and later steps skip impersonation.
                    using (SafeFileHandle ordinary = updatesPaused
                        ? GetOrdinaryGameToken() : null) {
                    ReleaseManifest manifest = slot.Release.Manifest;
                    step = LaunchStep.Route;
                    // The distributed game contract has exactly one route: the
                    // compatibility executable opens directly with /windowed.
                    if (manifest.GraphicsProfile != "compat"
                        || manifest.EntryPoint != "Game.exe"
                        || manifest.Routes.Count != 1
                        || manifest.Routes[0].Id != "first-player-direct"
                        || manifest.Routes[0].Arguments != "/app_run /windowed")
                        throw new InvalidDataException();
                    DisplayVersion = manifest.Version;
                    // Single throws when the entry point or param.ini is missing or listed twice,
                    // which is reported under the Receipt step.
                    step = LaunchStep.Receipt;
                    ReleaseFile[] required = {
                        manifest.Files.Single(delegate(ReleaseFile f) {
                            return f.Path == manifest.EntryPoint;
                        }),
                        manifest.Files.Single(delegate(ReleaseFile f) {
                            return f.Path == "param.ini";
                        })
                    };
                    // A launch verifies every login dependency, while readiness checks only the
                    // two required files.
                    IEnumerable<ReleaseFile> verify = launch
                        ? manifest.Files.Where(IsLoginDependency) : required;
                    // Streams in held stay open until the finally block, after the process has
                    // started. verifiedPaths collects full paths case-insensitively for the
                    // extra-module scan.
                    List<FileStream> held = new List<FileStream>();
                    HashSet<string> verifiedPaths
                        = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    try {
                        foreach (ReleaseFile file in verify) {
                            cancel.ThrowIfCancellationRequested();
                            fileName = file.Path;
                            step = LaunchStep.UnsafeComponent;
                            // A file flagged as mutable player state may not be among the files
                            // that get verified.
                            if (file.MutablePlayerState)
                                throw new InvalidDataException();
                            bool entry = file.Path == manifest.EntryPoint;
                            bool param = file.Path == "param.ini";
                            step = entry ? LaunchStep.OpenGame : param
                                ? LaunchStep.OpenParam : LaunchStep.OpenComponent;
                            verifiedPaths.Add(SafePaths.Under(slot.GameDirectory, file.Path));
                            FileStream stream = gameFiles.OpenRead(file.Path);
                            held.Add(stream);
                            // Only the size is compared on a readiness pass; hashing is limited to
                            // launches.
                            if (stream.Length != file.Size) {
                                step = entry ? LaunchStep.GameLength
                                    : param ? LaunchStep.ParamLength
                                        : LaunchStep.ComponentLength;
                                throw new InvalidDataException();
                            }
                            if (launch) {
                                // Login readiness must recognize a changed GUI,
                                // message resource or executable manifest.
                                using (SHA256 sha256 = SHA256.Create()) {
                                    // The hash is computed from the stream that stays held, from
                                    // its freshly opened position.
                                    if (!Hash.Equal(Hash.Hex(sha256.ComputeHash(stream)),
                                        file.Sha256)) {
                                        step = entry ? LaunchStep.GameHash
                                            : param ? LaunchStep.ParamHash
                                                : LaunchStep.ComponentHash;
                                        throw new InvalidDataException();
                                    }
                                }
                            }
                        }
                        // Readiness ends here with a Pass for the manifest's sequence; nothing
                        // below runs without a launch.
                        if (!launch) {
                            return ReadinessReport.Pass(manifest.Sequence);
                        }
                        // Directories holding manifest executables must not contain
                        // any other executable module.
                        fileName = null;
                        step = LaunchStep.OpenComponent;
                        // Example: if Game.exe and a.dll were verified in the game folder and an
                        // unlisted b.asi sits beside them, the scan fails with ExtraComponent.
                        foreach (string directory
                            in verifiedPaths
                                .Where(IsExecutable)
                                .Select(Path.GetDirectoryName)
                                .Distinct(StringComparer.OrdinalIgnoreCase)) {
                            foreach (string path in Directory.EnumerateFiles(directory)) {
                                if (!IsExecutable(path) || verifiedPaths.Contains(path))
                                    continue;
                                step = LaunchStep.ExtraComponent;
                                throw new InvalidDataException();
                            }
                        }
                        step = LaunchStep.RuntimeDirectories;
                        // Both runtime folders are created if absent and held open until the
                        // process has started.
                        using (VerifiedFileScope cache
                            = HoldRuntimeDirectory(slot.GameDirectory, "cache", ordinary))
                        using (VerifiedFileScope log
                            = HoldRuntimeDirectory(slot.GameDirectory, "log", ordinary)) {
                        step = LaunchStep.Display;
                        // The requested mode comes from the session override when set, otherwise
                        // from the stored mode, and is then resolved against the desktop.
                        string mode = PlayerDisplay.ReadDesktop()
                            .Resolve(ReadDisplayMode());
                        step = LaunchStep.Sequence;
                        // The namespace is checked again just before starting, after the file
                        // checks.
                        slot.ValidateNamespace();
                        step = LaunchStep.StartProcess;
                        // This count is fail-closed: an error goes to the catch and becomes a
                        // StartProcess failure, and two counted games refuse a third.
                        if (CountSessionGames() >= 2)
                            throw new TwoGameWindowsException();
                        cancel.ThrowIfCancellationRequested();
                        game = OwnedGameProcess.Start(SafePaths.Under(slot.GameDirectory,
                            manifest.EntryPoint), manifest.Routes[0].Arguments,
                            slot.GameDirectory, mode, ordinary);
                        if (game == null)
                            throw new InvalidOperationException();
                        // GameStarted is written to the journal once, and only when updates are
                        // not paused.
                        if (!updatesPaused && !boot.GameStarted) {
                            boot.GameStarted = true;
                            journal.SaveBoot(boot);
                        }
                        return null;
                        }
                    } finally {
                        foreach (FileStream stream in held)
                            stream.Dispose();
                    }
                    }
                    }
                    }
                }
            } catch (Exception exception) {
                // Once a process exists, later errors such as a failed boot save are ignored so
                // the caller still receives the started game.
                if (game != null)
                    return null;
                // These three pass through unchanged; anything else is wrapped with the stage,
                // sequence and file name.
                if (exception is OperationCanceledException
                    || exception is TwoGameWindowsException
                    || exception is OrdinaryGameUnavailableException)
                    throw;
                throw LaunchCheck.Failure(step, active, exception, fileName);
            }
        }

        private static VerifiedFileScope HoldRuntimeDirectory(string directory, string leaf,
            SafeFileHandle ordinary) {
            // Only the cache and log folders may be prepared.
            if (leaf != "cache" && leaf != "log")
                throw new InvalidDataException();
            string path = Path.Combine(directory, leaf);
            // With a token, the reparse check and folder creation run while impersonating it; the
            // returned scope outlives the impersonation.
            using (ordinary == null ? null : WindowsIdentity.Impersonate(ordinary.DangerousGetHandle())) {
                SafePaths.NoReparse(path);
                Directory.CreateDirectory(path);
                return new VerifiedFileScope(path);
            }
        }

        private static bool IsExecutable(string path) {
            // Comparison is case-insensitive, so "GAME.EXE" and "x.Dll" count, while ".manifest"
            // does not.
            string extension = Path.GetExtension(path);
            return string.Equals(extension, ".dll", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".asi", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".ocx", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsLoginDependency(ReleaseFile file) {
            // Executables and manifests always count as login dependencies.
            if (IsExecutable(file.Path)
                || string.Equals(Path.GetExtension(file.Path), ".manifest",
                    StringComparison.OrdinalIgnoreCase))
                return true;
            // Lower-casing lets "Data/GFX/Login.gfx" match; the path must still use forward
            // slashes as written here.
            switch (file.Path.ToLowerInvariant()) {
            case "game.exe.config":
            case "param.ini":
            case "country.luc":
            case "data/gfx/login.gfx":
            case "data/gfx/serverselect.gfx":
            case "data/gfx/characterselect.gfx":
                return true;
            default: return false;
            }
        }

        /// <summary>
        /// Normal launch only evaluates readiness. Repairs belong to the updater.
        /// </summary>
        internal static long RepairSpace() {
            // Both repair entry points throw NotSupportedException on every call.
            throw new NotSupportedException("請從捷徑重新開啟更新服務。");
        }

        public static Task RepairAsync(IProgress<string> progress) {
            throw new NotSupportedException("請從捷徑重新開啟更新服務。");
        }
        #region Display

        internal static string SpaceLabel(long bytes) {
            // Example: 1610612736 bytes gives "1.50 GiB" plus "1,610,612,736" under an en-US
            // culture.
            return string.Format(CultureInfo.CurrentCulture, "{0:N2} GiB（{1:N0} 位元組）",
                bytes / 1024.0 / 1024.0 / 1024.0, bytes);
        }

        public static string ReadDisplayMode() {
            return sessionDisplay ?? PlayerDisplay.ReadMode();
        }

        public static void SaveDisplayMode(string mode) {
            // While paused, the mode must be non-null and already normalized, and it is kept only
            // in memory; otherwise PlayerDisplay stores it.
            if (updatesPaused) {
                if (mode == null || PlayerDisplay.Normalize(mode) != mode)
                    throw new ArgumentOutOfRangeException("mode");
                sessionDisplay = mode;
                return;
            }
            PlayerDisplay.SaveMode(mode);
        }

        public static void ResetDisplayMode() {
            // Goes through SaveDisplayMode, so a paused session keeps the recovery mode in memory
            // only.
            SaveDisplayMode("recover 800 600");
        }

        internal static void ConfirmDisplayRestored() {
            // Without paused updates, PlayerDisplay finishes the stored recovery. While paused,
            // only a pending recovery mode is switched to the session's safe mode.
            if (!updatesPaused) {
                PlayerDisplay.FinishRecovery();
                return;
            }
            // Without an installed session there is no durable slot to confirm;
            // an explicit initial recovery decision is session-only too.
            if (ReadDisplayMode() == "recover 800 600")
                sessionDisplay = "safe 0 0";
        }
        #endregion
    }
}
