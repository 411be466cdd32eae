/*
 * Runs the launcher window's login, close handling, route panel and update progress. OpenGame
 * checks the typed fields, encodes them into a credential frame, and starts the game, either
 * directly or through the route host for a granted line. It writes the frame to the game's input
 * and waits for the login result. On success it may save the login, hides the window and hands the
 * game to a session. Otherwise it can wait for the game to exit. WindowClosing reads the shared
 * flags that OpenGame sets (launching, atSelection, waitingForGameExit) to decide whether to
 * defer, hide or cancel. PlayerRoutePanel and UpdateMeter push background changes onto the window
 * only while their monitor or meter is still the current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using GartaRio.Launcher;

namespace ObnoVo
{
    public sealed partial class PreviewWindow : Window
    {
        private static readonly Brush Panel = ColorBrush("#17243A");
        private static readonly Brush Bar = ColorBrush("#111D32");
        private static readonly Brush Field = ColorBrush("#23344B");
        private static readonly Brush Line = ColorBrush("#3B5068");
        private static readonly Brush Pale = ColorBrush("#EDF2F5");
        private static readonly Brush Muted = ColorBrush("#ADBFCE");
        private static readonly Brush Green = ColorBrush("#79D5B1");
        private static readonly Brush Red = ColorBrush("#C52C32");
        private static readonly Brush RouteGood = ColorBrush("#59D4A2");
        private static readonly Brush RouteFair = ColorBrush("#F3C565");
        private static readonly Brush RouteDown = ColorBrush("#F27F87");
        private static readonly Brush RouteActive = ColorBrush("#273D55");
        private static readonly Brush RouteEdge = ColorBrush("#51657D");
        private static readonly Brush RouteFill = ColorBrush("#1B2D42");

        /// <summary>
        /// Merges progress reports, which may arrive on any thread, into at most one pending
        /// dispatcher callback at a time. The callback paints only the newest value, so three
        /// reports that arrive before it runs give one paint with the third.
        /// </summary>
        private sealed class UpdateMeter : IProgress<UpdateProgress>
        {
            private readonly object sync = new object();
            private readonly PreviewWindow owner;
            private UpdateProgress latest;
            private bool queued;
            /// <summary>
            /// Marked volatile because the Switching property reads it outside the lock.
            /// </summary>
            private volatile bool switching;

            internal bool Switching { get { return switching; } }

            internal UpdateMeter(PreviewWindow window)
            {
                owner = window;
            }

            public void Report(UpdateProgress value)
            {
                // Downloading, verifying and applying each publish their own
                // numbers; a late report from the finished download must not
                // move the bar back after switching.
                if (value == null || value.Stage < UpdateStage.Download ||
                    value.Stage > UpdateStage.Switch) { return; }
                // One lock guards latest, queued and switching together, so the callback never
                // reads a value without its matching queued state.
                lock (sync)
                {
                    // Once the Switch stage has been seen, only further Switch reports get
                    // through.
                    if (switching && value.Stage != UpdateStage.Switch) { return; }
                    if (value.Stage == UpdateStage.Switch) { switching = true; }
                    // The report is copied, so later changes to the caller's object do not alter
                    // what gets painted.
                    latest = new UpdateProgress
                    {
                        Stage = value.Stage,
                        Completed = value.Completed,
                        Total = value.Total
                    };
                    // A callback is already pending, and it will pick up the value just stored.
                    if (queued) { return; }
                    queued = true;
                }
                owner.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    UpdateProgress report;
                    lock (sync)
                    {
                        // Clearing queued before taking the value means a report that arrives
                        // after this point schedules a fresh callback instead of being lost.
                        queued = false;
                        report = latest;
                    }
                    // Drops the paint if this meter has been replaced or the window has closed in
                    // the meantime.
                    if (owner.meter == this && !owner.closed) { owner.PaintUpdate(report); }
                }));
            }
        }

        private void Options(object sender, RoutedEventArgs e) { ShowOptions(); }
        private void Minimize(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void CloseLauncher(object sender, RoutedEventArgs e) { Close(); }

        private async Task PrimaryActionAsync()
        {
            // Any other primary action does nothing here.
            if (primary == PrimaryAction.Login) { await OpenGame(true, null, null); }
            else if (primary == PrimaryAction.Repair) { await RepairGame(); }
        }

        private void KeyHandler(object sender, KeyEventArgs e)
        {
            // Marks Return as handled whenever the primary action is not Login, so no later
            // handler acts on it.
            if (e.Key == Key.Return && primary != PrimaryAction.Login) { e.Handled = true; }
        }

        private void CopyReport(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(supportText)) { return; }
            // Clipboard.SetText throws an ExternalException when the clipboard cannot be opened,
            // and the button label then asks for a retry.
            try { Clipboard.SetText(supportText); copyDiagnostic.Content = "已複製"; }
            catch (ExternalException) { copyDiagnostic.Content = "請重試"; }
        }

        private async void RepairButtonClick(object sender, RoutedEventArgs e)
        {
            // While a failed login waits for its game to close, the button only hides itself and
            // repeats the close request instead of repairing.
            if (waitingForGameExit)
            {
                repairButton.Visibility = Visibility.Collapsed;
                feedback.Text = waitingAfterTimeout ?
                    GameLogin.Describe(LoginResult.TimedOut) + "\n遊戲仍在執行。請正常關閉遊戲，再重新登入。" :
                    CloseRunningGame;
                return;
            }
            await RepairGame();
        }
        /// <summary>
        /// settingPreferences is true while OpenGame clears the fields itself, so that clearing
        /// does not trigger Forget.
        /// </summary>
        private void Forget(object s, RoutedEventArgs e) { if (!settingPreferences) { Forget(false); } }
        private async void AutoLogin(object s, EventArgs e) { await OpenGame(true, null, null); }
        private async void RetryLogin(object s, EventArgs e) { await OpenGame(true, null, null); }
        private void PasswordHidden(object s, EventArgs e) { password.SetRevealed(false); }

        /// <summary>
        /// One login: the fields are checked, the verified game starts (through the route host
        /// when a line is granted), the frame reaches the game on its input and its R492 report is
        /// read. Closing cancels the attempt only until the game window is on screen (atSelection).
        /// </summary>
        private async Task OpenGame(bool focusField, AssignedRouteMonitor grant, string code)
        {
            // A click while an attempt is running, after closing, or when the primary action is
            // not Login starts nothing.
            if (closed || launching || primary != PrimaryAction.Login) { return; }
            // Passed to GameLogin.Observe so that timing counts from the click and not from the
            // launch.
            Stopwatch sinceClick = Stopwatch.StartNew();
            // With signed lines attached, a login uses the selected line, or asks before trying a
            // line that is down.
            if (grant == null && routeMonitor != null)
            {
                code = routeMonitor.Selected;
                // No line is selected. If a line is down, the player is asked about it, and no
                // launch happens in either case.
                if (code == null)
                {
                    string down = DownRouteForLogin(routeMonitor);
                    if (down != null) { RequestDownRoute(routeMonitor, down); }
                    return;
                }
                grant = routeMonitor;
            }
            using (System.Security.SecureString name = account.Capture())
            using (System.Security.SecureString pass = password.Capture())
            {
                // Validate throws LoginFieldsException for a bad field. Nothing has started yet,
                // so the method returns without touching any attempt state.
                try { CredentialFrame.Validate(name, pass); }
                catch (LoginFieldsException problem)
                {
                    feedback.Text = FieldProblemText(problem.Problem);
                    if (focusField)
                    {
                        // Focus goes to the password when it is too long, or when it is missing
                        // while the account is filled in. For example, account "abc" with an empty
                        // password focuses the password field. Every other problem focuses the
                        // account field.
                        if (problem.Problem == LoginFieldProblem.PasswordTooLong
                            || (problem.Problem == LoginFieldProblem.Missing && name.Length != 0)) { password.Focus(); }
                        else { account.Focus(); }
                    }
                    return;
                }
                byte[] frame = null;
                OwnedGameProcess game = null;
                // Each attempt has its own token source. currentAttempt exposes it so that
                // WindowClosing and WindowClosed can cancel it.
                System.Threading.CancellationTokenSource attempt = new System.Threading.CancellationTokenSource();
                launching = true; atSelection = waitingForGameExit = waitingAfterTimeout = false;
                currentAttempt = attempt;
                password.SetRevealed(false);
                // Zero is passed as the running count while the attempt is in progress. The
                // finally block passes the real count afterwards.
                UpdatePrimary(0);
                feedback.Text = "正在開啟遊戲…";
                try
                {
                    // The frame holds the encoded credentials until the finally block wipes it on
                    // every path, including a cancel or an exception.
                    frame = CredentialFrame.Encode(name, pass);
                    // Without a grant the installed game starts directly. With one, the route host
                    // starts it for the line code and account name.
                    game = grant == null ? await InstalledGame.LaunchAsync(attempt.Token)
                        : await routeHost.StartVerifiedAsync(code, name, attempt.Token);
                    // A game that is already gone cannot take the frame; the missing report
                    // then tells the player.
                    try { using (System.IO.Stream input = game.Input) { input.Write(frame, 0, frame.Length); input.Flush(); } }
                    catch (System.IO.IOException) { }
                    // The callback sets atSelection once the game window is on screen. From then
                    // on, closing the launcher no longer cancels the attempt.
                    LoginResult result = await GameLogin.Observe(game, sinceClick, delegate { atSelection = true; }, attempt.Token);
                    if (result == LoginResult.Ready)
                    {
                        if (saved != null && remember.IsChecked == true)
                        {
                            byte[] cipher = null;
                            // The label shows whether Protect and Commit both succeeded. The
                            // cipher is wiped in every case, and it is still null if Protect
                            // threw.
                            try { cipher = saved.Protect(frame, false); saved.Commit(cipher); remember.Content = RememberLabel; }
                            catch (Exception) { remember.Content = SaveFailedLabel; }
                            finally { CredentialFrame.Wipe(cipher); }
                        }
                        // A failed write keeps the one-time recovery mode for the next start.
                        try { InstalledGame.ConfirmDisplayRestored(); } catch (Exception) { }
                        // Ties the route monitor to the running game on the chosen line.
                        if (grant != null) { grant.Track(routeHost.BindObservedReady(code, game)); }
                        feedback.Text = "";
                        // The running game does not keep the credentials in the hidden window;
                        // RestoreRemembered brings a saved login back when the last game exits.
                        settingPreferences = true;
                        try { account.Display(null); password.Display(null); }
                        finally { settingPreferences = false; }
                        Hide();
                        // Not awaited: the session keeps following the game after this method
                        // returns and the window is hidden.
                        StartSessionAsync(game);
                        return;
                    }
                    feedback.Text = GameLogin.Describe(result);
                    if (!game.HasExited)
                    {
                        // The login failed but the game stays open: a new login waits until the
                        // player closes it.
                        waitingForGameExit = true; waitingAfterTimeout = result == LoginResult.TimedOut;
                        feedback.Text += "\n" + CloseRunningGame;
                        // Cancellable through the same token, so closing the window ends this
                        // wait.
                        await GameLogin.WaitForExit(game, attempt.Token);
                    }
                    // Reached both after a waited exit and when the game had already exited.
                    game.Dispose();
                }
                catch (OperationCanceledException)
                {
                    // A game started before the cancel is followed like any other until it exits.
                    if (game != null) { if (closed) { game.Dispose(); } else { StartSessionAsync(game); } }
                }
                catch (TwoGameWindowsException)
                {
                    // WatchForSlot presumably re-enables login once a game window closes.
                    feedback.Text = "已開啟 2 個遊戲視窗。請先關閉其中一個。";
                    WatchForSlot();
                }
                catch (Exception error)
                {
                    // A game that started before the failure is still tracked as a session before
                    // the game state is recovered.
                    if (game != null) { StartSessionAsync(game); }
                    await RecoverGameStateAsync(error);
                }
                finally
                {
                    CredentialFrame.Wipe(frame);
                    // Every flag goes back to idle here, so the next attempt and WindowClosing see
                    // a clean state.
                    launching = atSelection = waitingForGameExit = waitingAfterTimeout = false;
                    currentAttempt = null;
                    attempt.Dispose();
                    // pendingRecall is read and cleared before acting on it, so each recall
                    // request is handled at most once.
                    bool recall = pendingRecall;
                    pendingRecall = false;
                    if (!closed)
                    {
                        UpdatePrimary(InstalledGame.CountRunning());
                        // launching is false by now, so this Close passes WindowClosing unless an
                        // update, sessions or repair still hold the window open.
                        if (closeAfterAttempt) { Close(); }
                        else if (recall) { RecallFromShortcut(); }
                    }
                }
            }
        }

        private static string FieldProblemText(LoginFieldProblem problem)
        {
            switch (problem)
            {
                case LoginFieldProblem.Missing: return "請輸入遊戲帳號和密碼。";
                case LoginFieldProblem.AccountTooLong: return "遊戲帳號太長，請確認後重新輸入。";
                case LoginFieldProblem.PasswordTooLong: return "密碼太長，請確認後重新輸入。";
                // Any other field problem is shown as an invalid login.
                default: return GameLogin.Describe(LoginResult.Invalid);
            }
        }

        /// <summary>
        /// The checks run in a fixed order: update, login attempt, running sessions, repair. The
        /// first condition that holds decides the outcome. For example, a close during a login
        /// attempt with a session running follows only the attempt branch.
        /// </summary>
        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            if (updateBusy)
            {
                args.Cancel = true;
                RequestUpdateClose();
                return;
            }
            if (launching)
            {
                args.Cancel = true;
                closeAfterAttempt = true;
                // A failed login is waiting on its game, so the window only hides. The finally
                // block in OpenGame closes it after the game exits.
                if (waitingForGameExit) { Hide(); return; }
                // Before the game window appears, the attempt is cancelled. After it appears, the
                // attempt runs to its end and the window closes afterwards.
                if (!atSelection && currentAttempt != null) { currentAttempt.Cancel(); }
                if (atSelection) { feedback.Text = "遊戲正常結束後將關閉啟動器。"; }
                return;
            }
            if (sessions.Count > 0)
            {
                args.Cancel = true;
                closeWhenGamesExit = true;
                Hide();
                return;
            }
            if (repairing)
            {
                args.Cancel = true;
                feedback.Text = "修復中，完成後可以關閉。";
            }
        }

        private void WindowClosed(object sender, EventArgs e)
        {
            // Set first so that queued callbacks from the meter, the route panel and OpenGame stop
            // touching the window.
            closed = true;
            StopUpdatePanel();
            if (watchForSpace != null) { watchForSpace.Stop(); }
            if (currentAttempt != null) { currentAttempt.Cancel(); }
            // Clears both fields so the closed window no longer shows the credentials.
            account.Display(null);
            password.Display(null);
        }

        private void PendingTimerTick(object sender, EventArgs e) { ResumePendingUpdate(); }

        private static ReadinessReport Inspect() { return InstalledGame.InspectReadiness(); }

        /// <summary>
        /// Holds one monitor's view of the granted lines. Refresh runs on each Changed event, and
        /// Completed runs when an offline recovery finishes.
        /// </summary>
        private sealed class PlayerRoutePanel
        {
            internal ICurrentPlayerLines grant;
            internal AssignedRouteMonitor monitor;
            internal PreviewWindow owner;
            internal bool wasRecovering;

            public PlayerRoutePanel()
            {
            }

            internal void Refresh()
            {
                // Events from a monitor that has been replaced, or that arrive after the window
                // closed, are ignored.
                if (owner.closed || !ReferenceEquals(monitor, owner.routeMonitor)) { return; }
                var snapshot = monitor.Snapshot;
                if (monitor.Lifetime.IsCancellationRequested)
                {
                    owner.SetPlayerLines(null, null, null);
                }
                else
                {
                    // Keep literal game order while assignment or health
                    // changes; player choice must not be hidden inside a
                    // secondary type ordering.
                    IEnumerable<RoutePanelRow> rows = grant.Granted.Select((route, position) =>
                    {
                        var reading = snapshot == null ? null : snapshot.Readings.FirstOrDefault(r => r.Code == route.Id);
                        // The median is rounded up and capped at int.MaxValue before the cast, so
                        // a very large median cannot overflow. For example, 12.1 ms becomes 13.
                        int? ms = reading == null || reading.Median == null ? null :
                            (int?)Math.Min(int.MaxValue,
                            Math.Ceiling(reading.Median.Value.TotalMilliseconds));
                        // No reading yet means Measuring, and a reading without a median means
                        // Down. The 80 ms limit applies after rounding up, so 80.4 ms becomes 81
                        // and shows as Fair.
                        RoutePanelState state = reading == null ? RoutePanelState.Measuring
                            : ms == null ? RoutePanelState.Down
                            : ms.Value <= 80 ? RoutePanelState.Good : RoutePanelState.Fair;
                        return new RoutePanelRow(route.Id,
                            PlayerLineLabel(route.Name, position), state, ms);
                    });
                    owner.SetPlayerLines(rows, monitor.Manual, monitor.Selected);
                }
                bool recovering = monitor.Recovering && !monitor.Lifetime.IsCancellationRequested;
                owner.SetRouteRecovery(recovering);
                // The message and the reshow happen only on the change into recovery, not on every
                // refresh while it lasts.
                if (recovering && !wasRecovering)
                {
                    owner.feedback.Text = "線路中斷，正在確認能否從其他線路重新登入。";
                    // A running game's panel may be hidden for space; offline
                    // recovery must be able to explain and use it without
                    // taking focus away from the game.
                    if (owner.IsLoaded && !owner.IsVisible && !owner.closeWhenGamesExit)
                    {
                        // ShowActivated is restored afterwards, so later Show calls activate the
                        // window as before.
                        bool showActivated = owner.ShowActivated;
                        try { owner.ShowActivated = false; owner.Show(); }
                        finally { owner.ShowActivated = showActivated; }
                    }
                }
                // The message is cleared only if it is still the recovery text, so feedback
                // written meanwhile is kept.
                if (!recovering && wasRecovering &&
                    owner.feedback.Text == "線路中斷，正在確認能否從其他線路重新登入。")
                { owner.feedback.Text = ""; }
                wasRecovering = recovering;
            }

            internal void Completed(LoginResult result)
            {
                // Stale monitors and a closed window are ignored, as in Refresh.
                if (!ReferenceEquals(monitor, owner.routeMonitor) || owner.closed) { return; }
                owner.feedback.Text = result == LoginResult.Ready ?
                    "已從其他線路重新登入。" : GameLogin.Describe(result);
            }
        }

        /// <summary>
        /// Subscribes the panel to the monitor, paints once, then runs the monitor until it ends.
        /// If it is cancelled or fails, the monitor is stopped and the panel is cleared, but only
        /// if it is still the window's current monitor. The handlers are always removed at the end.
        /// </summary>
        internal async Task WatchPlayerRouteAsync(ICurrentPlayerLines grant, AssignedRouteMonitor monitor)
        {
            var panel = new PlayerRoutePanel();
            panel.grant = grant;
            panel.monitor = monitor;
            panel.owner = this;
            panel.wasRecovering = false;
            Action changed = panel.Refresh;
            Action<LoginResult> recoveryFinished = panel.Completed;
            panel.monitor.Changed += changed;
            panel.monitor.RecoveryFinished += recoveryFinished;
            try
            {
                // The first refresh paints the panel before RunAsync raises any Changed event.
                try { changed(); await panel.monitor.RunAsync(); }
                catch (OperationCanceledException)
                {
                    panel.monitor.Stop();
                    if (!closed && ReferenceEquals(panel.monitor, routeMonitor))
                    { SetPlayerLines(null, null, null); }
                }
                catch (Exception)
                {
                    // Any other failure also resets recovery and tells the player the lines could
                    // not be read.
                    panel.monitor.Stop();
                    if (!closed && ReferenceEquals(panel.monitor, routeMonitor))
                    {
                        SetPlayerLines(null, null, null);
                        SetRouteRecovery(false);
                        feedback.Text = "無法讀取目前可用的線路。";
                    }
                }
            }
            finally
            {
                // Removing both handlers stops this panel from reacting to a monitor that may
                // outlive it.
                panel.monitor.Changed -= changed;
                panel.monitor.RecoveryFinished -= recoveryFinished;
            }
        }

        private async void CheckForUpdate(ILauncherUpdate updates)
        {
            // loadedOnce makes the body run once, however many times this is called.
            if (loadedOnce) { return; }
            loadedOnce = true;
            // Readiness is inspected on the thread pool. closed is checked after the await because
            // the window may have closed meanwhile.
            var report = await Task.Run<ReadinessReport>(() => InstalledGame.InspectReadiness());
            if (closed) { return; }
            RestoreRemembered();
            SetGameState(report);
            optionsButton.IsEnabled = true;
            // Recalls when a recall was requested, or when the game is ready and a copy is already
            // running.
            if (recalled || (report.Ready && InstalledGame.CountRunning() > 0))
            { RecallFromShortcut(); }
            if (updates != null) { await CheckUpdateAsync(); }
        }
    }
}
