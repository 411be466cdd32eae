/*
 * Builds the launcher window: a fixed 960×408 canvas scaled through a Viewbox, holding credential
 * fields, one primary button that logs in or repairs, diagnostic and repair controls, and optional
 * update and route panels. A readiness report and the number of running games feed UpdatePrimary,
 * which decides what the primary button does. SetGameState stores each new report and hands
 * failures to ShowDiagnostic. AttachPlayerRoutesAsync adds route monitoring later, replacing any
 * earlier monitor. The Closing handler defers closing while an update, launch, repair or owned
 * game session is active, and Closed stops timers and cancels pending work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using GartaRio.Launcher;

namespace ObnoVo
{
    /// <summary>正式內測啟動器的內容與行為。</summary>
    public sealed partial class PreviewWindow : Window
    {
        /// <summary>
        /// Every control below is placed in this 960×408 design space, and the Viewbox scales the
        /// whole canvas, so the hard-coded coordinates stay valid at any window size.
        /// </summary>
        const double DesignWidth = 960;
        const double DesignHeight = 408;
        const string RememberLabel = "記住密碼（登入成功後保存）";
        const string SaveFailedLabel = "記住密碼（本次保存失敗）";
        const string CloseRunningGame = "遊戲仍在執行。請正常關閉遊戲，再重新登入。";
        /// <summary>
        /// AttachPlayerRoutesAsync replaces this monitor on each call; the event handlers read this
        /// field when they fire, so they always act on the newest monitor.
        /// </summary>
        AssignedRouteMonitor routeMonitor;
        IAssignedGameHost routeHost;
        readonly Canvas board;
        readonly CredentialEdit account, password;
        readonly RememberedLoginStore saved;
        /// <summary>
        /// settingPreferences marks changes made by code so the remember box's Unchecked handler
        /// does not erase saved credentials; closed is set once in the Closed handler and checked
        /// before any later work.
        /// </summary>
        bool settingPreferences, closed, closeAfterAttempt, atSelection, waitingForGameExit, waitingAfterTimeout;
        CancellationTokenSource currentAttempt;
        bool loadedOnce, recalled, closeWhenGamesExit, pendingRecall;
        readonly List<OwnedGameProcess> sessions = new List<OwnedGameProcess>();
        readonly TextBlock version, versionLabel;
        DispatcherTimer watchForSpace;
        readonly CheckBox remember = new CheckBox();
        readonly TextBlock feedback;
        readonly Button loginButton, repairButton, copyDiagnostic, optionsButton;
        readonly ProgressBar repairProgress;
        bool exportingDiagnostics, repairing;
        PrimaryAction primary;
        ReadinessReport readiness;
        /// <summary>
        /// Compared ordinally against ReadinessReport.FileIssueKey by RecurredAfterRepair to spot a
        /// file that is reported again after a repair.
        /// </summary>
        readonly HashSet<string> repairedFiles = new HashSet<string>(StringComparer.Ordinal);
        bool launching;
        string supportText, blockedMessage;
        readonly ILauncherUpdate updates;
        UpdateStatus lastPauseReason;
        bool updateBusy, updateBlocked, pendingUpdate, retryRepair, closeAfterUpdate;
        CancellationTokenSource updateCheck, updateWork;
        UpdateMeter meter;
        DispatcherTimer pendingTimer;
        Canvas updateCard;
        Button updateSummary, updateCancel, updateRetry, updateFull;
        TextBlock updateTitle, updateInfo, updatePhase;
        ProgressBar updateBar;
        ScrollViewer updateScroll;
        long downloadBytes;
        bool recoveryShown;
        TextBlock directWarning;
        bool directMeasuring;
        Action<string> lineChoiceHandlers;
        Action recoveryCancelHandlers;
        RoutePanelRow[] routeRows = new RoutePanelRow[0];
        string routeManual, routeSelected;
        Border routeGate, routeOverlay;
        internal bool signedRoutesRequired;
        AssignedRouteMonitor pendingGrant;
        string pendingCode;
        StackPanel downPrompt, serviceStatus;
        Ellipse serviceDot;
        TextBlock serviceLabel;
        Button confirmDown, cancelDown, routeTrigger, routeAuto, routeManualButton, routeCancel;
        StackPanel routeList;
        TextBlock routeSummary, routeNotice, routeLoginArrow;
        readonly List<Button> routeOptions = new List<Button>();
        /// <summary>
        /// Must run on the window's dispatcher thread, since VerifyAccess throws otherwise. It
        /// throws ArgumentException for a null grant or host or a blank directory, and
        /// InvalidOperationException once the window has closed.
        /// </summary>
        internal Task AttachPlayerRoutesAsync(ICurrentPlayerLines grant, IAssignedGameHost host, string settingsDirectory)
        {
            Dispatcher.VerifyAccess();
            if (grant == null || host == null || string.IsNullOrWhiteSpace(settingsDirectory)) throw new ArgumentException("缺少已核准的線路資料。");
            if (closed) throw new InvalidOperationException();
            AssignedRouteMonitor old = routeMonitor, monitor = new AssignedRouteMonitor(grant, settingsDirectory);
            routeMonitor = monitor; routeHost = host;
            // Event handlers are subscribed only on the first call, when there is no old monitor.
            // Later calls just stop the old monitor, so the same handlers are never attached
            // twice.
            if (old != null) old.Stop();
            else
            {
                PlayerLineChoice += ChoosePlayerRoute;
                CancelRouteRecovery += delegate { routeMonitor.CancelRecovery(); feedback.Text = "已取消自動換線。"; };
                // When a close is only being deferred until a launch or game ends, route recovery
                // is suspended so no automatic line switch starts while the window is on its way
                // out.
                Closing += delegate { if (closeAfterAttempt || closeWhenGamesExit) routeMonitor.SetRecoverySuspended(true); };
                Closed += delegate { routeMonitor.Stop(); };
            }
            return WatchPlayerRouteAsync(grant, monitor);
        }
        /// <summary>
        /// Acts on whichever monitor is current and ignores the choice once that monitor's lifetime
        /// is cancelled. Save failures are shown in the feedback text; cancellation is swallowed
        /// silently.
        /// </summary>
        void ChoosePlayerRoute(string code)
        {
            AssignedRouteMonitor monitor = routeMonitor;
            if (monitor.Lifetime.IsCancellationRequested) return;
            try { monitor.Choose(code); }
            catch (OperationCanceledException) { }
            catch (IOException) { feedback.Text = "無法儲存線路選擇，請再試一次。"; }
            catch (UnauthorizedAccessException) { feedback.Text = "無法儲存線路選擇，請檢查資料夾權限。"; }
        }
        /// <summary>
        /// The two recognised labels are returned unchanged; any other label becomes a generic name
        /// by position, e.g. position 1 gives "線路二". A position outside 0–2 throws
        /// IndexOutOfRangeException.
        /// </summary>
        static string PlayerLineLabel(string label, int position)
        {
            return label == "台灣一號線" || label == "台灣二號線" ? label : new[] { "線路一", "線路二", "線路三" }[position];
        }
        /// <summary>
        /// True only when the report names a file issue whose key is already in repairedFiles.
        /// UpdatePrimary then disables the button, and ShowDiagnostic swaps in the quarantine
        /// message.
        /// </summary>
        bool RecurredAfterRepair(ReadinessReport report)
        {
            return report != null && report.FileIssueKey != null && repairedFiles.Contains(report.FileIssueKey);
        }

        /// <summary>
        /// A null update source means no update panel is built, and because null is not an
        /// IDeferredLauncherUpdate, a credential store is still created.
        /// </summary>
        public PreviewWindow() : this(null) { }
        internal PreviewWindow(ILauncherUpdate updates)
        {
            // With a deferred update the store stays null, which disables the remember box further
            // down.
            this.updates = updates; if (!(updates is IDeferredLauncherUpdate)) saved = new RememberedLoginStore();
            Title = "zenvelia｜內測啟動器"; Name = "GartaRioLauncherWindow"; WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanMinimize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Microsoft JhengHei UI, Microsoft JhengHei, Segoe UI"); Foreground = Pale; Background = Panel;
            UseLayoutRounding = true;
            Rect r = SystemParameters.WorkArea;
            // Fits 96% of the work-area width and 94% of its height, capped at 1.06. Example: a
            // 1024×600 work area gives min(983.04/960 = 1.024, 564/408 ≈ 1.38) = 1.024, so the
            // window is about 983×418.
            double scale = Math.Min(1.06, Math.Min((r.Width * 0.96) / DesignWidth, (r.Height * 0.94) / DesignHeight));
            Width = DesignWidth * scale; Height = DesignHeight * scale;
            board = new Canvas { Width = DesignWidth, Height = DesignHeight, Background = Panel };
            account = new CredentialEdit(false, 64);
            password = new CredentialEdit(true, 64);
            BitmapSource art = LoadArt("hero.png"), brand = LoadArt("brand.png");
            if (brand != null) Icon = brand;
            Content = new Viewbox { Stretch = Stretch.Uniform, Child = board };
            Rect(0, 0, DesignWidth, 32, Bar);
            // The drag strip stops at x = 827, just before the options button at 831, so DragMove
            // does not swallow clicks on the title-bar buttons.
            Border drag = new Border { Background = Brushes.Transparent, Width = 827, Height = 32 };
            drag.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed) DragMove(); };
            Add(drag, 0, 0);
            Logo(brand, 14, 7, 18);
            TextBlock title = Text("zenvelia  /  內測啟動器", 38, 6, 260, 13, Pale, true); title.IsHitTestVisible = false;
            optionsButton = ButtonAt("\uE713", 831, 0, 44, 32, Bar, Pale, 15, 0, false);
            optionsButton.FontFamily = new FontFamily("Segoe MDL2 Assets");
            optionsButton.ToolTip = "設定"; NameControl(optionsButton, "設定");
            optionsButton.Click += delegate { ShowOptions(); };
            Button minimize = ButtonAt("—", 876, 0, 40, 32, Bar, Muted, 16, 0, false); NameControl(minimize, "最小化");
            minimize.Click += delegate { WindowState = WindowState.Minimized; };
            Button close = ButtonAt("×", 916, 0, 44, 32, Bar, Pale, 20, 0, false); NameControl(close, "關閉");
            close.Click += delegate { Close(); };
            Border heroFrame = new Border { Width = 620, Height = 324, Background = Bar, ClipToBounds = true };
            if (art != null) heroFrame.Child = new Image { Source = art, Stretch = Stretch.Uniform };
            else heroFrame.Child = new TextBlock { Text = "zenvelia", FontSize = 44, Foreground = Pale, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            Add(heroFrame, 0, 32);
            Rect(0, 356, 620, 1, Line); Rect(620, 32, 1, 376, Line);
            Logo(brand, 650, 55, 35);
            Text("zenvelia", 698, 44, 222, 28, Pale, true);
            Text("GARTARIO", 697, 80, 193, 12, Pale, false);
            Rect(650, 102, 281, 1, Line);
            Text("遊戲帳號", 650, 103, 135, 14, Pale, true);
            BuildField(account, "遊戲帳號", "\uE77B", 124);
            Text("密碼", 650, 164, 140, 14, Pale, true);
            BuildField(password, "密碼", "\uE72E", 185);
            BuildCheck(remember, RememberLabel, 650, 230);
            remember.Width = 281; NameControl(remember, "記住密碼");
            loginButton = ButtonAt("登入", 650, 264, 281, 44, Red, Brushes.White, 19, 7, false);
            loginButton.FontWeight = FontWeights.Bold;
            NameControl(loginButton, "登入遊戲");
            loginButton.Click += async delegate { await PrimaryActionAsync(); };
            // IsDefault is set only for Login, and this handler blocks Enter in every other state,
            // so pressing Enter cannot start a repair.
            loginButton.PreviewKeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.Return && primary != PrimaryAction.Login) e.Handled = true; };
            TextBlock arrow = Text("→", 900, 273, 22, 18, Brushes.White, false); arrow.IsHitTestVisible = false;
            feedback = Text("", 650, 311, 282, 12, Pale, false);
            feedback.TextWrapping = TextWrapping.Wrap; feedback.Height = 55;
            copyDiagnostic = ButtonAt("複製診斷", 793, 371, 73, 28, Field, Pale, 12, 4, true);
            NameControl(copyDiagnostic, "複製診斷");
            copyDiagnostic.Visibility = Visibility.Collapsed;
            // SetText throws ExternalException when the clipboard cannot be opened; the button
            // then asks the user to retry instead of failing.
            copyDiagnostic.Click += delegate
            {
                if (string.IsNullOrEmpty(supportText)) return;
                try { Clipboard.SetText(supportText); copyDiagnostic.Content = "已複製"; }
                catch (ExternalException) { copyDiagnostic.Content = "請重試"; }
            };
            repairButton = ButtonAt("修復", 873, 371, 57, 28, Field, Pale, 13, 4, true);
            repairButton.Visibility = Visibility.Collapsed; NameControl(repairButton, "修復");
            repairButton.Click += RepairButtonClick;
            repairProgress = new ProgressBar { Width = 281, Height = 6, Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed, Foreground = Green, Background = Field };
            NameControl(repairProgress, "修復進度");
            Add(repairProgress, 650, 362);
            versionLabel = Text("遊戲版本", 24, 375, 70, 12, Muted, false);
            version = Text("", 88, 373, 80, 14, Pale, true);
            // A brief run of environment checks must not masquerade as an
            // installed game before any directory has been identified.
            versionLabel.Visibility = version.Visibility = Visibility.Collapsed;
            WebsiteLink("官網", "https://www.game-portal.example/", 523, 72);
            AccountLink("註冊帳號", "https://www.game-portal.example/cb/register/", 650, 67);
            AccountLink("Discord", "https://discord.gg/example", 724, 62);
            // Without a store, credentials can't be remembered, so the box is disabled and
            // relabelled.
            if (saved == null)
            {
                remember.IsEnabled = false;
                remember.Content = "本次請自行輸入帳號和密碼";
                NameControl(remember, "本次請自行輸入帳號和密碼");
            }
            else remember.ToolTip = "登入成功後，僅在目前 Windows 使用者下加密保存帳密。取消勾選會刪除保存的帳密。";
            // Unchecking by the user deletes saved credentials. RecallFromShortcut clears the box
            // with settingPreferences set, so its reset keeps the stored login.
            remember.Unchecked += delegate { if (!settingPreferences) Forget(false); };
            account.Submit += async delegate { await PrimaryActionAsync(); };
            password.Submit += async delegate { await PrimaryActionAsync(); };
            InstallRoutePanel(arrow);
            if (updates != null) InstallUpdatePanel();
            // Apply credentials only after the initial layout and focus are settled;
            // this prevents the page from scrolling while the fields are loading.
            Loaded += delegate { CheckForUpdate(updates); };
            // readiness is still null here, so the primary action starts as Disabled until
            // SetGameState supplies a report.
            UpdatePrimary(0);
            // The eye is an explicit, momentary aid; never leave a password revealed
            // merely because the launcher loses focus.
            Deactivated += delegate { password.SetRevealed(false); };
            optionsButton.IsEnabled = false;
            // The checks run in priority order: a busy update, then a launch in progress, then
            // running sessions, then a repair. Each one cancels the close and returns before the
            // next is checked.
            Closing += delegate(object sender, System.ComponentModel.CancelEventArgs args)
            {
                if (updateBusy) { args.Cancel = true; RequestUpdateClose(); return; }
                if (launching)
                {
                    args.Cancel = true; closeAfterAttempt = true;
                    // While waiting for the game to exit, the window only hides. Otherwise the
                    // attempt is cancelled, except at the selection stage, where the user is told
                    // the launcher will close after the game ends.
                    if (waitingForGameExit) Hide();
                    else { if (!atSelection && currentAttempt != null) currentAttempt.Cancel(); if (atSelection) feedback.Text = "遊戲正常結束後將關閉啟動器。"; }
                    return;
                }
                // With games still running, the window hides. StartSessionAsync closes it after the last
                // game exits.
                if (sessions.Count != 0) { args.Cancel = true; closeWhenGamesExit = true; Hide(); return; }
                if (repairing) { args.Cancel = true; feedback.Text = "修復中，完成後可以關閉。"; }
            };
            Closed += delegate
            {
                // Setting closed first makes later recall, slot-watch and route-attach calls
                // return early. Display(null) clears both credential fields.
                closed = true; StopUpdatePanel();
                if (watchForSpace != null) watchForSpace.Stop();
                if (currentAttempt != null) currentAttempt.Cancel();
                account.Display(null); password.Display(null);
            };
        }

        // A second start of the launcher calls this on the existing window through SingleLauncher,
        // so a launcher hidden while games run comes back without running a new check.
        internal void RecallFromShortcut()
        {
            // Clears both deferred-close flags, so a window hidden while games run is not closed
            // when they exit, and resumes route recovery.
            if (closed) return;
            recalled = true; closeWhenGamesExit = false; closeAfterAttempt = false;
            if (routeMonitor != null) routeMonitor.SetRecoverySuspended(false);
            if (!IsVisible) Show();
            WindowState = WindowState.Normal; Activate();
            // A recall during a launch is only recorded in pendingRecall; the button state is left
            // to the launch code.
            if (launching) { pendingRecall = true; return; }
            if (repairing) return;
            int runningGames = InstalledGame.CountRunning();
            if (runningGames > 0)
            {
                // With a game already running, the credential fields are blanked and remember is
                // unticked under settingPreferences, so the saved login is not deleted.
                settingPreferences = true;
                try { account.Display(null); password.Display(null); remember.IsChecked = false; }
                finally { settingPreferences = false; }
            }
            // A blocking diagnostic message takes priority over the two-window limit notice; with
            // neither, the feedback is cleared.
            UpdatePrimary(runningGames); feedback.Text = blockedMessage ?? (runningGames >= 2 ? "已開啟 2 個遊戲視窗。請先關閉其中一個。" : "");
            if (runningGames >= 2) WatchForSlot();
            if (primary == PrimaryAction.Login && loginButton.IsEnabled) account.Focus();
        }

        void WatchForSlot()
        {
            // Only one polling timer exists at a time; repeated calls while it runs do nothing.
            if (watchForSpace != null) return;
            watchForSpace = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            watchForSpace.Tick += delegate
            {
                // Polls every second until fewer than two games run, then drops the timer and
                // refreshes the button only if the window is still open and idle.
                if (InstalledGame.CountRunning() >= 2) return;
                watchForSpace.Stop(); watchForSpace = null;
                if (!closed && !launching && !repairing) { UpdatePrimary(InstalledGame.CountRunning()); feedback.Text = blockedMessage ?? ""; }
            };
            watchForSpace.Start();
        }

        void UpdatePrimary(int games)
        {
            // Starts from the report's action, then downgrades to Disabled for a recurring file
            // issue, any busy state, Login with two or more games, or Repair while any game runs.
            // Example: Repair with one game open gives Disabled, because repair needs every game
            // closed.
            primary = readiness == null ? PrimaryAction.Disabled : readiness.Action;
            if (RecurredAfterRepair(readiness)) primary = PrimaryAction.Disabled;
            if (updateBusy || updateBlocked || launching || repairing || (primary == PrimaryAction.Login && games >= 2) || (primary == PrimaryAction.Repair && games > 0)) primary = PrimaryAction.Disabled;
            bool login = primary == PrimaryAction.Login, repair = primary == PrimaryAction.Repair;
            loginButton.IsEnabled = login || repair; loginButton.IsDefault = login;
            loginButton.Content = repair ? "修復遊戲" : "登入";
            // The red background marks an enabled action; the Field colour marks a disabled one.
            loginButton.Background = login || repair ? Red : Field;
            ApplyRouteGate();
            NameControl(loginButton, repair ? "修復遊戲" : "登入遊戲");
            // Shown only when the report is ready but the two-window limit alone blocks login, and
            // it starts the slot watch.
            if (!login && !repair && games >= 2 && readiness != null && readiness.Ready && !launching && !repairing) { feedback.Text = "已開啟 2 個遊戲視窗。請先關閉其中一個。"; WatchForSlot(); }
        }
        void SetGameState(ReadinessReport report)
        {
            readiness = report;
            UpdatePrimary(InstalledGame.CountRunning());
            // A version string stored in the control's Tag takes precedence over
            // InstalledGame.DisplayVersion.
            if (report.Ready) version.Text = version.Tag as string ?? InstalledGame.DisplayVersion;
            versionLabel.Visibility = version.Visibility = report.Ready && !String.IsNullOrEmpty(version.Text) ? Visibility.Visible : Visibility.Collapsed;
            // A ready report clears the blocking message and support text and hides both
            // diagnostic buttons, so stale diagnostics cannot outlive a recovery.
            if (report.Ready) { blockedMessage = supportText = null; copyDiagnostic.Visibility = repairButton.Visibility = Visibility.Collapsed; return; }
            ShowDiagnostic(report);
        }
        void ShowDiagnostic(ReadinessReport report)
        {
            // For a recurring file issue, the report's message is replaced by one that points to
            // protection software and includes the report code.
            blockedMessage = RecurredAfterRepair(report) ? "檔案可能被防護軟體隔離。請查看保護記錄，確認是官方檔案後，再從設定按修復遊戲。（" + report.Code + "）" : report.Message;
            feedback.Text = blockedMessage;
            supportText = report.SupportText; copyDiagnostic.Content = "複製診斷";
            copyDiagnostic.Visibility = String.IsNullOrEmpty(supportText) ? Visibility.Collapsed : Visibility.Visible;
            // The small repair button stays hidden for a recurring issue, since repairing again
            // would only restore a file that gets removed again.
            repairButton.Visibility = report.ShowSmallRepair && !RecurredAfterRepair(report) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
