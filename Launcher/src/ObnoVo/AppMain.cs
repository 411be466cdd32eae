/*
 * Starts the launcher and decides whether this process should show the launcher window or only
 * hand off to another copy. AppMain.Main opens its own installation, reads the boot journal to
 * pick the active release, and either starts the installed launcher, exits after a handoff, or
 * runs the WPF window for the active slot. Remembered logins pass through CredentialFrame, which
 * turns two SecureStrings into a short length-prefixed byte frame, and RememberedLoginStore, which
 * seals that frame with per-user DPAPI and replaces the file in one step. LaunchCheck turns
 * failures into numbered ReadinessReport codes, using the Win32 error code found anywhere in the
 * exception chain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;
using GartaRio.Launcher;

namespace ObnoVo {
    /// <summary>
    /// One row of the route panel, checked when built so later code never sees an unknown state or
    /// a mismatched measurement.
    /// </summary>
    internal sealed class RoutePanelRow {
        internal readonly string Code;
        internal readonly string Label;
        internal readonly RoutePanelState State;
        internal readonly int? Milliseconds;
        /// <summary>
        /// Only Good and Fair count as reachable, and the constructor requires a measurement
        /// exactly for those states.
        /// </summary>
        internal bool Reachable { get { return State == RoutePanelState.Good || State == RoutePanelState.Fair; } }

        internal RoutePanelRow(string code, string label, RoutePanelState state, int? milliseconds) {
            // The code must be 1 to 48 ASCII letters, digits, hyphens or underscores. The label
            // check below uses char.IsLetterOrDigit, so it also accepts non-ASCII letters.
            if (string.IsNullOrEmpty(code) || code.Length > 48 || !code.All(delegate(char c) {
                return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_';
            })) throw new ArgumentException("無效的線路代號。");
            if (string.IsNullOrWhiteSpace(label) || label.Length > 48 || !label.All(delegate(char c) {
                return char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_';
            })) throw new ArgumentException("無效的公開線路名稱。");
            // Enum.IsDefined rejects values cast from integers that have no named member.
            if (!Enum.IsDefined(typeof(RoutePanelState), state)) throw new ArgumentOutOfRangeException("state");
            Code = code;
            Label = label;
            State = state;
            Milliseconds = milliseconds;
            // This runs after the fields are set because Reachable reads State. For example, Good
            // with 35 passes, Good with null throws, and any other state with 0 throws. A negative
            // value throws in every case.
            if (Reachable != milliseconds.HasValue || (milliseconds.HasValue && milliseconds.Value < 0))
                throw new ArgumentException("線路狀態與量測值不符。");
        }
    }

    /// <summary>
    /// Carries the kind of problem with a login field so the caller can react to that kind.
    /// </summary>
    internal sealed class LoginFieldsException : Exception {
        internal readonly LoginFieldProblem Problem;
        internal LoginFieldsException(LoginFieldProblem problem) : base() { Problem = problem; }
    }

    internal static class CredentialFrame {
        /// <summary>
        /// The second argument makes the encoder throw on lone surrogates and the decoder throw on
        /// invalid bytes, instead of quietly putting in replacement characters.
        /// </summary>
        internal static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
        /// <summary>
        /// Applies both to the character count and to the UTF-8 byte count, so each field length
        /// fits in the single length byte of the frame.
        /// </summary>
        internal const int Maximum = 20;

        /// <summary>
        /// Builds four fixed marker bytes, an account length byte, a password length byte, then the
        /// two UTF-8 fields. For example, a 5-byte account and an 8-byte password give 19 bytes.
        /// The caller owns the returned frame, and only the temporary field arrays are wiped here.
        /// </summary>
        internal static byte[] Encode(System.Security.SecureString account, System.Security.SecureString password) {
            byte[] accountBytes = null, passwordBytes = null;
            try {
                accountBytes = ReadField<byte[]>(account, LoginFieldProblem.AccountTooLong, delegate(char[] chars) { return Utf8.GetBytes(chars); });
                passwordBytes = ReadField<byte[]>(password, LoginFieldProblem.PasswordTooLong, delegate(char[] chars) { return Utf8.GetBytes(chars); });
                byte[] frame = new byte[6 + accountBytes.Length + passwordBytes.Length];
                frame[0] = 0x52; frame[1] = 0x34; frame[2] = 0x39; frame[3] = 0x32;
                // The casts cannot overflow because ReadField has already limited each field to 20
                // bytes.
                frame[4] = (byte)accountBytes.Length; frame[5] = (byte)passwordBytes.Length;
                Buffer.BlockCopy(accountBytes, 0, frame, 6, accountBytes.Length);
                Buffer.BlockCopy(passwordBytes, 0, frame, 6 + accountBytes.Length, passwordBytes.Length);
                return frame;
            }
            finally { Wipe(accountBytes); Wipe(passwordBytes); }
        }

        /// <summary>
        /// Runs the same checks as Encode without keeping any bytes. The read delegate returns 0,
        /// so no encoded copy is made.
        /// </summary>
        internal static void Validate(System.Security.SecureString account, System.Security.SecureString password) {
            if (account == null || password == null || account.Length == 0 || password.Length == 0) throw new LoginFieldsException(LoginFieldProblem.Missing);
            ReadField<int>(account, LoginFieldProblem.AccountTooLong, delegate(char[] chars) { return 0; });
            ReadField<int>(password, LoginFieldProblem.PasswordTooLong, delegate(char[] chars) { return 0; });
        }

        /// <summary>
        /// Copies the SecureString into unmanaged memory and then into a managed char array. The
        /// delegate sees the plaintext only inside the try, and the finally clears the array and
        /// zero-frees the unmanaged copy on success and on failure.
        /// </summary>
        private static T ReadField<T>(System.Security.SecureString value, LoginFieldProblem tooLong, Func<char[], T> read) {
            if (value == null || value.Length == 0) throw new LoginFieldsException(LoginFieldProblem.Missing);
            // This first cheap check on UTF-16 length happens before any plaintext is copied out.
            if (value.Length > Maximum) throw new LoginFieldsException(tooLong);
            char[] chars = new char[value.Length];
            IntPtr pointer = IntPtr.Zero;
            try {
                pointer = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(value);
                System.Runtime.InteropServices.Marshal.Copy(pointer, chars, 0, chars.Length);
                // A NUL character is rejected so the content cannot change meaning in a
                // NUL-terminated context.
                if (Array.IndexOf(chars, '\0') >= 0) throw new LoginFieldsException(LoginFieldProblem.Invalid);
                // Multi-byte text can pass the character limit and still fail here. For example,
                // 10 three-byte CJK characters make 30 bytes, which is over 20.
                if (Utf8.GetByteCount(chars) > Maximum) throw new LoginFieldsException(tooLong);
                return read(chars);
            }
            catch (System.Text.EncoderFallbackException) { throw new LoginFieldsException(LoginFieldProblem.Invalid); }
            finally {
                Array.Clear(chars, 0, chars.Length);
                if (pointer != IntPtr.Zero) System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }

        /// <summary>
        /// Undoes one field of a frame. The length is the UTF-8 byte count, limited to 1 to 20.
        /// Invalid UTF-8 makes the strict decoder throw before any SecureString is made.
        /// </summary>
        internal static System.Security.SecureString DecodeField(byte[] frame, int offset, int length) {
            if (length < 1 || length > Maximum) throw new InvalidDataException();
            char[] chars = Utf8.GetChars(frame, offset, length);
            var value = new System.Security.SecureString();
            try {
                foreach (char c in chars) {
                    if (c == '\0') throw new InvalidDataException();
                    value.AppendChar(c);
                }
                // A read-only string cannot be appended to by the callback that receives it.
                value.MakeReadOnly();
                return value;
            }
            catch { value.Dispose(); throw; }
            finally { Array.Clear(chars, 0, chars.Length); }
        }

        /// <summary>
        /// Accepts null so finally blocks can wipe arrays that may never have been given a value.
        /// </summary>
        internal static void Wipe(byte[] data) { if (data != null) Array.Clear(data, 0, data.Length); }
    }

    /// <summary>
    /// Keeps a single remembered login as a DPAPI blob in a per-user file. Each write replaces the
    /// whole file.
    /// </summary>
    internal sealed class RememberedLoginStore {
        private readonly string path;

        internal RememberedLoginStore() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GartaRio", "Launcher", "616-first-player-direct", "remember-local-v1.bin")) { }
        internal RememberedLoginStore(string file) { path = file; }

        /// <summary>
        /// Puts a format byte (1) and the auto-login flag in front of the frame, then seals it with
        /// the CurrentUser scope, so only the same Windows user can open it. The plaintext copy is
        /// wiped, and the caller keeps ownership of both frame and result.
        /// </summary>
        internal byte[] Protect(byte[] frame, bool automatic) {
            byte[] inner = new byte[frame.Length + 2];
            try {
                inner[0] = 0x01; inner[1] = automatic ? (byte)1 : (byte)0;
                Buffer.BlockCopy(frame, 0, inner, 2, frame.Length);
                return System.Security.Cryptography.ProtectedData.Protect(inner, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            }
            finally { CredentialFrame.Wipe(inner); }
        }

        /// <summary>
        /// Writes to a temporary file with a random name in the same folder, flushes it to disk,
        /// and then swaps it into place. Readers see either the old file or the complete new one.
        /// The finally removes the temporary file only if the swap did not consume it.
        /// </summary>
        internal void Commit(byte[] cipher) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string replacement = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid().ToString("N") + ".tmp");
            try {
                using (var stream = new FileStream(replacement, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    stream.Write(cipher, 0, cipher.Length);
                    stream.Flush(true);
                }
                if (File.Exists(path)) File.Replace(replacement, path, null);
                else File.Move(replacement, path);
            }
            finally { if (File.Exists(replacement)) File.Delete(replacement); }
        }

        /// <summary>
        /// Returns false when there is no stored login and true after apply has run. Any other
        /// read, decrypt or format error propagates. The decrypted SecureStrings are disposed as
        /// soon as apply returns, so apply must not keep them.
        /// </summary>
        internal bool Read(Action<System.Security.SecureString, System.Security.SecureString, bool> apply) {
            byte[] cipher = null, inner = null;
            try {
                try {
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)) {
                        // An empty file or one over 16 KiB is rejected before reading. The
                        // exact-length check below catches a file that shrinks during the read.
                        if (stream.Length < 1 || stream.Length > 16384) throw new InvalidDataException();
                        using (var reader = new BinaryReader(stream)) {
                            cipher = reader.ReadBytes((int)stream.Length);
                            if (cipher.Length != stream.Length) throw new EndOfStreamException();
                        }
                    }
                }
                catch (FileNotFoundException) { return false; }
                catch (DirectoryNotFoundException) { return false; }
                inner = System.Security.Cryptography.ProtectedData.Unprotect(cipher, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // The layout is 2 header bytes, then the frame: 4 marker bytes and 2 length bytes,
                // so the fields start at index 8. The minimum of 10 allows a 1-byte account and a
                // 1-byte password. The total must match exactly. For example, lengths 5 and 8
                // require 21 bytes.
                if (inner.Length < 10 || inner[0] != 1 || inner[1] > 1 || inner[2] != 0x52 || inner[3] != 0x34 || inner[4] != 0x39 || inner[5] != 0x32 || inner.Length != 8 + inner[6] + inner[7]) throw new InvalidDataException();
                using (System.Security.SecureString name = CredentialFrame.DecodeField(inner, 8, inner[6]))
                using (System.Security.SecureString pass = CredentialFrame.DecodeField(inner, 8 + inner[6], inner[7])) apply(name, pass, inner[1] == 1);
                return true;
            }
            finally { CredentialFrame.Wipe(inner); CredentialFrame.Wipe(cipher); }
        }

        /// <summary>
        /// Rewrites the stored login with the new flag only when it differs. With no stored login,
        /// Read returns false and nothing is written. Commit runs after Read has closed its stream,
        /// so the file replace is not blocked by Read's own handle.
        /// </summary>
        internal void SetAutomatic(bool enabled) {
            Read(delegate(System.Security.SecureString name, System.Security.SecureString pass, bool previous) {
                if (previous == enabled) return;
                byte[] frame = null, cipher = null;
                try { frame = CredentialFrame.Encode(name, pass); cipher = Protect(frame, enabled); Commit(cipher); }
                finally { CredentialFrame.Wipe(frame); CredentialFrame.Wipe(cipher); }
            });
        }

        /// <summary>
        /// File.Delete does not throw for a missing file, but it does throw for a missing folder,
        /// so that case is ignored too.
        /// </summary>
        internal void Clear() { try { File.Delete(path); } catch (DirectoryNotFoundException) { } }
    }

    /// <summary>
    /// Process-wide copy of the active release sequence, set by Main before any window is built.
    /// </summary>
    internal static class ReleasePin { internal static long Sequence { get; set; } }

    internal static class BridgeBuild {
        internal const string DownloadPage = "https://game-host.example/download/";

        /// <summary>
        /// Maps one route name to its command line and builds two policies from the same map,
        /// differing only in the flag passed to BridgeTrust.Policy.
        /// </summary>
        internal static BridgeSignatures Verifier() {
            var commands = new Dictionary<string, string>();
            commands["first-player-direct"] = "/app_run /windowed";
            return new BridgeSignatures(BridgeTrust.Policy(false, commands), BridgeTrust.Policy(true, commands));
        }

        /// <summary>
        /// Shows the install-location warning and returns exit code 1, which Main uses as its
        /// failure result.
        /// </summary>
        internal static int Failure(string location) {
            MessageBox.Show("無法確認安裝位置或版本（U-START）。\n" + location + "\n請關閉其他啟動器後重試。若仍無法啟動，請從官網下載完整安裝檔。",
                "亂世代", MessageBoxButton.OK, MessageBoxImage.Warning);
            return 1;
        }
    }

    internal static class AppMain {
        internal static BridgeRoot Installation { get; private set; }

        /// <summary>
        /// WPF windows and the message boxes need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args) {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            try {
                // Installation and the local variables hold this BridgeRoot only while this using
                // block runs, and the code after the block does not use them.
                using (BridgeRoot owner = BridgeRoot.OpenSelf(false)) {
                    Installation = owner;
                    root = owner.Root;
                    UpdateStatus handoff;
                    // When the handoff succeeds, another process takes over and this one exits.
                    // When it does not, handoff may still carry a status that changes the flow
                    // below.
                    if (OrdinaryEntry.TryHandoff(owner, null, out handoff)) return 0;

                    BridgeSignatures signatures = BridgeBuild.Verifier();
                    BridgeBoot boot; ActiveState active, activePointer;
                    bool staged, clean;
                    // The journal is kept only long enough to read the boot record and pick the
                    // active release. staged means the active release is the one on trial. clean
                    // means the game has started and nothing is on trial.
                    using (BridgeJournal journal = BridgeEntry.Acquire(owner)) {
                        boot = journal.Boot();
                        active = BridgeEntry.Select(owner, boot, out activePointer);
                        staged = BridgeBoot.Same(active, boot.Trial);
                        clean = boot.GameStarted && boot.Trial == null;
                    }
                    // Without the installed-slot argument, the process only forwards, unless a
                    // handoff is pending and this process already is the active slot.
                    if (args.Length != 1 || args[0] != "--installed-slot") {
                        if (handoff == null || owner.Slot != active.ReleaseId) {
                            // A pending handoff that points at another slot cannot be forwarded,
                            // so it is reported as a failure.
                            if (handoff != null) return BridgeBuild.Failure(root);
                            // The active slot is opened and its namespace checked before its
                            // launcher executable is started from its App folder.
                            using (BridgeSlot slot = BridgeSlot.Open(owner, active, signatures)) {
                                slot.ValidateNamespace();
                                string app = Path.Combine(owner.Root, "App");
                                var entry = new ProcessStartInfo(Path.Combine(app, "亂世代啟動器.exe"));
                                entry.UseShellExecute = false;
                                entry.WorkingDirectory = app;
                                using (Process.Start(entry)) { }
                            }
                            return 0;
                        }
                    }
                    // From here on, this process must be the active release itself.
                    if (owner.Slot != active.ReleaseId) throw new InvalidDataException();

                    using (WindowInstance instance = new WindowInstance()) {
                        // Another running instance is asked to come forward, and this one exits.
                        if (!instance.OwnOrRecall()) return 0;
                        ReleasePin.Sequence = active.Sequence;
                        var app = new System.Windows.Application();
                        // Until the main window is assigned, only an explicit Shutdown ends the
                        // application, so the trial check dialog can open and close first.
                        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                        InstalledGame.Initialize(owner, signatures, handoff != null);
                        BridgeUpdater updater = null;
                        PreviewWindow window;
                        using (BridgeSlot game = BridgeSlot.Open(owner, active, signatures)) {
                            // With no handoff, a full updater drives the window. With a handoff,
                            // the window gets a deferred update tied to this instance.
                            if (handoff == null) {
                                updater = new BridgeUpdater(owner, signatures, game);
                                window = new PreviewWindow(updater);
                            }
                            else {
                                game.ValidateNamespace();
                                window = new PreviewWindow(new DeferredLauncherUpdate(owner, instance, handoff));
                            }
                            // A staged release must pass the trial check before the window is
                            // shown. If it fails, the unshown window is closed and the app ends
                            // with 0.
                            if (staged && updater != null) {
                                var check = new TrialCheckWindow(owner, signatures, game);
                                check.ShowDialog();
                                if (!check.Passed) {
                                    window.Close();
                                    app.Shutdown(0);
                                    return 0;
                                }
                            }
                            if (updater != null) updater.RecoveryNotice = BridgeEntry.Notice(owner, game);
                            window.ConfigureDirectStatus("p.game-host.example", 24771, game.Release.Manifest.Version);
                        }
                        // Later launches that reach OwnOrRecall are routed to the window through
                        // the dispatcher.
                        instance.Listen(app.Dispatcher, window.RecallFromShortcut);
                        app.MainWindow = window;
                        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                        int result = app.Run(window);
                        // Old releases are swept only after a clean start with no restart pending.
                        // A sweep error must not change the exit code.
                        if (updater != null && clean && !updater.RestartRequested) {
                            try { new BridgeRetire(owner).Sweep(signatures); }
                            catch (Exception) { }
                        }
                        // BridgeEntry.Restart signals that a restart was requested.
                        return updater != null && updater.RestartRequested ? BridgeEntry.Restart : result;
                    }
                }
            }
            catch (Exception error) {
                // The codes here are the same ones Describe maps to the quarantine, permission,
                // file-in-use and disk-space messages. They return 0 with a retry message instead
                // of the install failure result.
                int code = LaunchCheck.NativeCode(error);
                if (code == 5 || code == 32 || code == 33 || code == 39 || code == 112 || code == 225 || code == 226) {
                    MessageBox.Show("暫時無法使用安裝檔案。請關閉使用該資料夾的程式，檢查權限、可用空間與防護紀錄，再從捷徑重試。", "亂世代", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return 0;
                }
                return BridgeBuild.Failure(root);
            }
        }
    }
    internal static class LaunchCheck {
        /// <summary>
        /// Derives from IOException so callers that catch I/O errors also catch failed launch
        /// checks, with the report attached.
        /// </summary>
        private sealed class LaunchCheckException : IOException {
            internal readonly ReadinessReport Report;
            internal LaunchCheckException(ReadinessReport report, Exception cause) : base("遊戲啟動檢查未通過。", cause) { Report = report; }
        }

        /// <summary>
        /// Walks the inner-exception chain and returns the first code found.
        /// UnauthorizedAccessException counts as 5. An HRESULT whose high word is 0x8007 (Win32
        /// facility) gives its low 16 bits, for example 0x80070020 gives 32. Returns 0 when none is
        /// found.
        /// </summary>
        internal static int NativeCode(Exception error) {
            for (Exception p = error; p != null; p = p.InnerException) {
                var native = p as System.ComponentModel.Win32Exception;
                if (native != null) return native.NativeErrorCode;
                if (p is UnauthorizedAccessException) return 5;
                if ((p.HResult & unchecked((int)0xffff0000)) == unchecked((int)0x80070000)) return p.HResult & 0xffff;
            }
            return 0;
        }

        /// <summary>
        /// Returns the report from the first LaunchCheckException in the chain, or null when the
        /// error did not come from Failure.
        /// </summary>
        internal static ReadinessReport From(Exception error) {
            for (Exception p = error; p != null; p = p.InnerException) {
                LaunchCheckException launch = p as LaunchCheckException;
                if (launch != null) return launch.Report;
            }
            return null;
        }

        /// <summary>
        /// Returns the exception and does not throw it. For the missing, length and hash codes it
        /// records the kind of problem and the file. For component codes it uses member, which may
        /// be null.
        /// </summary>
        internal static IOException Failure(LaunchStep step, long? active, Exception error, string member = null) {
            ReadinessReport report = Describe(step, active, error);
            switch (report.Code) {
            case "PC22": report.ForFileIssue("missing", "Game.exe"); break;
            case "PC23": report.ForFileIssue("missing", "param.ini"); break;
            case "PC24": report.ForFileIssue("missing", member); break;
            case "PC25": report.ForFileIssue("length", "Game.exe"); break;
            case "PC26": report.ForFileIssue("length", "param.ini"); break;
            case "PC27": report.ForFileIssue("length", member); break;
            case "PC28": report.ForFileIssue("hash", "Game.exe"); break;
            case "PC29": report.ForFileIssue("hash", "param.ini"); break;
            case "PC30": report.ForFileIssue("hash", member); break;
            }
            return new LaunchCheckException(report, error);
        }

        /// <summary>
        /// The order matters. System error codes win over the step, then not-found codes (2, 3)
        /// turn the Open steps into Missing steps, then specific manifest messages override the
        /// step, and last the step picks the code.
        /// </summary>
        private static ReadinessReport Describe(LaunchStep step, long? active, Exception error) {
            int native = NativeCode(error);
            if (native == 225 || native == 226)
                return ReadinessReport.Fail("PC40", "檔案可能被防護軟體隔離。請查看保護記錄，確認是官方檔案後，再從設定按修復遊戲。", active, null, false);
            if (native == 5)
                return ReadinessReport.Fail("PC02", "無法讀寫安裝資料夾，請檢查權限。", active, null, false);
            if (native == 32 || native == 33)
                return ReadinessReport.Fail("PC17", "檔案使用中，請關閉遊戲後重試。", active, null, false);
            if (native == 112 || native == 39)
                return ReadinessReport.Fail("PC16", "磁碟空間不足，請釋出空間後重試。", active, null, false);
            if ((native == 2 || native == 3) && step == LaunchStep.OpenGame) step = LaunchStep.MissingGame;
            if ((native == 2 || native == 3) && step == LaunchStep.OpenParam) step = LaunchStep.MissingParam;
            if ((native == 2 || native == 3) && step == LaunchStep.OpenComponent) step = LaunchStep.MissingComponent;
            // These compare exact message text, so changing the wording where these exceptions are
            // thrown silently sends them to the generic PC08 or PC10.
            if ((step == LaunchStep.Receipt || step == LaunchStep.Shipped) && error is InvalidDataException && error.Message == "更新清單已過期。")
                return ReadinessReport.Fail("PC14", "清單已超過有效日期，請核對電腦時間或取得新版。", active, null, false);
            if ((step == LaunchStep.Receipt || step == LaunchStep.Shipped) && error is InvalidDataException && error.Message == "更新簽章驗證失敗，已停止更新。")
                return ReadinessReport.Fail("PC15", "遊戲清單簽章未通過，請重新取得完整安裝程式。", active, null, false);
            // A route whitelist failure goes on to the Route case and gives PC11.
            if ((step == LaunchStep.Receipt || step == LaunchStep.Shipped) && error is InvalidDataException && error.Message == "遊戲線路不在啟動白名單。")
                step = LaunchStep.Route;
            switch (step) {
            case LaunchStep.Policy: return ReadinessReport.Fail("PC03", "啟動器的驗證設定無效，請使用完整安裝程式。", active, null, false);
            case LaunchStep.Lease: return ReadinessReport.Fail("PC04", "無法開啟遊戲安裝標記或鎖定安裝資料夾，請重新開啟啟動器。", active, null, false);
            case LaunchStep.Active: return ReadinessReport.Fail("PC05", "已啟用的遊戲版本紀錄遺失或無效，請使用完整安裝程式。", active, null, false);
            case LaunchStep.Sequence: return ReadinessReport.Fail("PC06", "啟動器與已裝版本不同，請使用本版完整安裝程式。", active, null, false);
            case LaunchStep.Highest: return ReadinessReport.Fail("PC07", "啟用版本與最高版本紀錄不符，請使用完整安裝程式。", active, null, false);
            case LaunchStep.Shipped: return ReadinessReport.Fail("PC08", "隨包清單遺失或驗證失敗，請使用完整安裝程式。", active, null, false);
            case LaunchStep.Mismatch: return ReadinessReport.Fail("PC09", "安裝檔與目前遊戲的清單不同，請使用本版完整安裝程式。", active, null, false);
            case LaunchStep.Receipt: return ReadinessReport.Fail("PC10", "已裝遊戲的版本收據無法核對，請使用完整安裝程式。", active, null, false);
            case LaunchStep.Route: return ReadinessReport.Fail("PC11", "遊戲版本或登入線路不符，請使用本版完整安裝程式。", active, null, false);
            case LaunchStep.MissingGame: return ReadinessReport.Fail("PC22", "找不到 Game.exe，請按修復。", active, null, false);
            case LaunchStep.MissingParam: return ReadinessReport.Fail("PC23", "找不到 param.ini，請按修復。", active, null, false);
            case LaunchStep.MissingComponent: return ReadinessReport.Fail("PC24", "缺少已簽章的遊戲元件，請按修復。", active, null, false);
            case LaunchStep.GameLength: return ReadinessReport.Fail("PC25", "Game.exe 大小與安裝清單不同，請按修復。", active, null, false);
            case LaunchStep.ParamLength: return ReadinessReport.Fail("PC26", "param.ini 大小與安裝清單不同，請按修復。", active, null, false);
            case LaunchStep.ComponentLength: return ReadinessReport.Fail("PC27", "遊戲元件大小與安裝清單不同，請按修復。", active, null, false);
            case LaunchStep.GameHash: return ReadinessReport.Fail("PC28", "Game.exe 內容與簽章不符，請按修復。", active, null, false);
            case LaunchStep.ParamHash: return ReadinessReport.Fail("PC29", "param.ini 內容與簽章不符，請按修復。", active, null, false);
            case LaunchStep.ComponentHash: return ReadinessReport.Fail("PC30", "遊戲元件內容與簽章不符，請按修復。", active, null, false);
            case LaunchStep.UnsafeComponent: return ReadinessReport.Fail("PC31", "遊戲元件的路徑或檔案屬性未通過安全檢查，請使用完整安裝程式。", active, null, false);
            case LaunchStep.ExtraComponent: return ReadinessReport.Fail("PC32", "遊戲資料夾內有安裝清單以外的程式或程式庫，請使用乾淨的安裝資料夾。", active, null, false);
            case LaunchStep.RuntimeDirectories: return ReadinessReport.Fail("PC33", "無法安全開啟遊戲的快取或日誌資料夾，請檢查安裝位置。", active, null, false);
            case LaunchStep.Display: return ReadinessReport.Fail("PC34", "無法讀取顯示設定，請從設定還原後重試。", active, null, false);
            case LaunchStep.OpenGame: return ReadinessReport.Fail("PC35", "無法安全讀取 Game.exe，請檢查安裝位置。", active, null, false);
            case LaunchStep.OpenParam: return ReadinessReport.Fail("PC36", "無法安全讀取 param.ini，請檢查安裝位置。", active, null, false);
            case LaunchStep.OpenComponent: return ReadinessReport.Fail("PC37", "無法安全讀取遊戲元件，請檢查安裝位置。", active, null, false);
            // Any step without its own case, including LaunchStep values not listed, gives the
            // generic PC21.
            default: return ReadinessReport.Fail("PC21", "無法啟動遊戲，請複製診斷給客服。", active, null, false);
            }
        }
    }
}
