/*
 * Drives three parts of the launcher window: update progress and failure display, a timed
 * direct-server latency indicator, and a route selection panel that can disable the login button.
 * Update progress and cancel or close requests all lead to cancelling updateWork, except once
 * meter reports switching. ConfigureDirectStatus must be called before the window first loads; it
 * starts 30-second probes whose results come back through PaintDirectStatus. InstallRoutePanel
 * creates the controls that SetPlayerLines, ApplyRouteGate and the other route methods use, so it
 * must run first. SetPlayerLines rebuilds the panel from the latest rows and rechecks login, and
 * player choices leave through the PlayerLineChoice and CancelRouteRecovery events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;
using System.IO.Compression;

namespace ObnoVo
{
    public sealed partial class PreviewWindow : Window
    {
        private void ShowUpdateFailure(UpdateStatus status, bool repair)
        {
            // Or-assigned, so once a Blocked result is seen it stays set for every later failure;
            // nothing in this method clears it.
            updateBlocked |= status.Result == UpdateResult.Blocked;
            // Later retries go down the repair path when this call was a repair or any earlier
            // result was Blocked.
            retryRepair = repair || updateBlocked;
            string title = updateBlocked
                ? "暫時無法登入"
                : status.Result == UpdateResult.Cancelled
                    ? repair ? "已取消修復" : "已取消更新"
                    : repair ? "修復未完成" : "更新未完成";
            // Only a failed non-repair update with one of these four codes, while readiness.Ready
            // holds and nothing is blocked, counts as a failed check. For example, UP-TIMEOUT
            // during a normal update gets the softer title, and false is passed as the card's last
            // argument.
            bool couldNotCheck = !repair
                && !updateBlocked
                && readiness.Ready
                && status.Result == UpdateResult.Failed
                && (status.Code == "UP-NET" || status.Code == "UP-TIMEOUT"
                    || status.Code == "UP-MISSING" || status.Code == "UP-CHECK");
            if (couldNotCheck)
            {
                title = "暫時無法檢查更新";
            }
            ShowUpdateCard(
                title, UpdateDetail(status,
                    updateBlocked ? "請重試修復，或下載完整安裝檔。" : "現有版本未切換，請再試一次。"),
                !couldNotCheck);
            // Recomputes the primary action from the number of running game instances, because a
            // failure can change what the main button should offer.
            UpdatePrimary(InstalledGame.CountRunning());
        }

        private void PaintUpdate(UpdateProgress value)
        {
            // After the switching step starts, cancelling is no longer offered.
            if (meter.Switching)
            {
                updateCancel.IsEnabled = false;
            }
            // Progress that arrives after a cancel request is dropped unless switching has
            // started. This keeps the waiting text set by CancelUpdate on screen.
            if (updateWork.IsCancellationRequested && !meter.Switching) { return; }

            string text;
            switch (value.Stage)
            {
                case UpdateStage.Download:
                    text = "1 / 4　下載檔案";
                    if (value.Total > 0)
                    {
                        // Total is divided by one million and shown with at least 0.1. For
                        // example, 2,500,000 shows as "2.5 MB", and 40,000 is raised from 0.04 to
                        // "0.1 MB".
                        text += "　共 " + Math.Max(0.1, value.Total / 1000000.0)
                            .ToString("0.#", CultureInfo.InvariantCulture) + " MB";
                    }
                    break;
                case UpdateStage.Prepare: text = "2 / 4　準備新版"; break;
                case UpdateStage.Verify: text = "3 / 4　檢查檔案"; break;
                // Any stage other than the three named ones is shown as the final switching step.
                default: text = "4 / 4　切換版本，請勿關閉"; break;
            }
            // A zero or negative Total means the size is unknown, so the bar spins and no percent
            // is added.
            updateBar.IsIndeterminate = value.Total <= 0;
            if (value.Total > 0)
            {
                // Completed is clamped to the range 0 to Total before dividing. For example,
                // Completed 3,000,000 of Total 2,500,000 shows 100%, and a negative Completed
                // shows 0%.
                int percent = (int)(100.0 * Math.Min(value.Total,
                    Math.Max(0, value.Completed)) / value.Total);
                updateBar.Value = percent;
                text += "　" + percent + "%";
            }
            updatePhase.Text = text;
        }

        private void CancelUpdate()
        {
            // Does nothing when there is no work, switching has begun, or a cancel was already
            // requested, so repeated clicks have no further effect.
            if (updateWork == null || meter.Switching || updateWork.IsCancellationRequested) { return; }
            updateCancel.IsEnabled = false;
            updatePhase.Text = "正在取消，請稍候…";
            // The button and text are updated before Cancel is called, so the UI shows the request
            // even if cancellation takes a while.
            updateWork.Cancel();
        }

        private void RequestUpdateClose()
        {
            // A close request during switching is ignored completely; closeAfterUpdate stays
            // unset.
            if (meter != null && meter.Switching)
            {
                return;
            }
            closeAfterUpdate = true;
            // CancelUpdate is posted to the dispatcher, so it runs later on the UI thread rather
            // than inside the caller's current call.
            Dispatcher.BeginInvoke((Action)CancelUpdate);
        }

        private void StopUpdatePanel()
        {
            if (pendingTimer != null) { pendingTimer.Stop(); }
            if (updateCheck != null) { updateCheck.Cancel(); }
        }

        internal void ConfigureDirectStatus(string host, int port, string displayVersion)
        {
            // Allowed only once, before the first load and before close, and only when signed
            // routes are not required. Any other call throws.
            if (loadedOnce || closed || directWarning != null || signedRoutesRequired)
            {
                throw new InvalidOperationException();
            }
            Version parsedVersion;
            if (string.IsNullOrWhiteSpace(host) || Uri.CheckHostName(host) != UriHostNameType.Dns
                || port < 1 || port > 65535
                || !Version.TryParse(displayVersion, out parsedVersion) || parsedVersion.Build < 0
                || parsedVersion.Revision >= 0 || parsedVersion.ToString() != displayVersion
                || displayVersion.Length > 9)
            {
                throw new ArgumentException("無法確認連線設定或版本。");
            }
            version.Tag = displayVersion;
            serviceStatus.Visibility = Visibility.Visible;
            serviceStatus.IsHitTestVisible = true;
            serviceStatus.ToolTip = "每 30 秒測一次。查到伺服器位址後才開始計時，顯示連上遊戲登入入口花了幾毫秒。綠燈表示連線快，黃燈表示較慢，紅燈表示連不上。遊戲服務狀態以登入結果為準。";
            serviceLabel.Text = "伺服器連線　量測中";
            Canvas.SetTop(remember, 224);
            // The warning is created hidden; PaintDirectStatus shows it only when the server can't
            // be reached.
            directWarning = Text("伺服器可能維護中，或你的網路暫時連不上。", 650, 245, 281, 12, RouteDown, false);
            directWarning.Visibility = Visibility.Collapsed;
            directWarning.IsHitTestVisible = false;

            // Closed cancels this token, so probes still running after the window closes can see
            // that it has ended. Loaded starts one probe at once, then the timer repeats every 30
            // seconds.
            CancellationTokenSource lifetime = new CancellationTokenSource();
            CancellationToken token = lifetime.Token;
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            timer.Tick += delegate { _ = ProbeDirectAsync(host, port, token); };
            Loaded += delegate
            {
                _ = ProbeDirectAsync(host, port, token);
                timer.Start();
            };
            Closed += delegate
            {
                timer.Stop();
                lifetime.Cancel();
            };
        }

        private void PaintDirectStatus(TimeSpan? elapsed)
        {
            // Only a present, non-negative time under 3000 ms counts as reachable; a null time or
            // 3000 ms and above is Down.
            bool reachable = elapsed.HasValue && elapsed.Value.Ticks >= 0
                && elapsed.Value.TotalMilliseconds < 3000;
            // Rounds up and clamps to the range 1 to 2999. For example, 0.2 ms shows 1 ms (Good),
            // 80.0 ms is Good, and 80.4 ms rounds up to 81, which is Fair.
            int milliseconds = reachable
                ? Math.Min(2999, Math.Max(1, (int)Math.Ceiling(elapsed.Value.TotalMilliseconds)))
                : 0;
            var state = !reachable ? RoutePanelState.Down
                : (milliseconds <= 80 ? RoutePanelState.Good : RoutePanelState.Fair);
            serviceDot.Fill = Lamp(state);
            string text = reachable
                ? milliseconds.ToString(CultureInfo.InvariantCulture) + " ms" : "無法連線";
            serviceLabel.Text = "伺服器連線　" + text;
            // The accessible name adds a high-latency note only in the Fair state.
            NameControl(serviceLabel, serviceLabel.Text + (state == RoutePanelState.Fair ? "，延遲偏高" : ""));
            directWarning.Visibility = reachable ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// ChooseRoute raises this with a route code, or with null for automatic selection.
        /// </summary>
        internal event Action<string> PlayerLineChoice;
        /// <summary>
        /// Raised when the player presses the routeCancel button.
        /// </summary>
        internal event Action CancelRouteRecovery;

        private static Brush Lamp(RoutePanelState state)
        {
            switch (state)
            {
                case RoutePanelState.Down: return RouteDown;
                case RoutePanelState.Fair: return RouteFair;
                case RoutePanelState.Good: return RouteGood;
                // Any other state, including Measuring, gets the muted brush.
                default: return Muted;
            }
        }

        private static string StateText(RoutePanelState state)
        {
            switch (state)
            {
                case RoutePanelState.Down: return "無法連線";
                case RoutePanelState.Fair: return "延遲普通";
                case RoutePanelState.Good: return "延遲良好";
                default: return "量測中";
            }
        }

        private Button RouteButton(string text, double width, double height)
        {
            Button button = ButtonAt(text, 0, 0, width, height, RouteFill, Pale, 13, 4, true);
            // Removing the button from board lets the caller place it in another panel, because a
            // WPF element can have only one parent.
            board.Children.Remove(button);
            return button;
        }

        private static TextBlock RouteText(string text, double size, bool bold)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = size,
                Foreground = Pale,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
            };
        }

        private static Ellipse Dot(RoutePanelState state)
        {
            return new Ellipse { Width = 9, Height = 9, Fill = Lamp(state), VerticalAlignment = VerticalAlignment.Center };
        }

        private void InstallRoutePanel(TextBlock arrow)
        {
            routeLoginArrow = arrow;
            serviceStatus = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };
            serviceDot = Dot(RoutePanelState.Measuring);
            serviceLabel = RouteText("", 12, false);
            serviceLabel.Margin = new Thickness(5, 0, 0, 0);
            serviceStatus.Children.Add(serviceDot);
            serviceStatus.Children.Add(serviceLabel);
            Add(serviceStatus, 305, 7);

            // The login button is wrapped in routeGate at its old index, so it keeps its place in
            // the board's child order. Disabling routeGate then disables login.
            int loginIndex = board.Children.IndexOf(loginButton);
            board.Children.Remove(loginButton);
            routeGate = new Border { Child = loginButton };
            Canvas.SetLeft(routeGate, 650);
            Canvas.SetTop(routeGate, 264);
            board.Children.Insert(loginIndex, routeGate);

            routeTrigger = RouteButton("線路 · 量測中", 139, 27);
            Add(routeTrigger, 467, 2);
            routeTrigger.Visibility = Visibility.Collapsed;
            // The trigger toggles the overlay open or closed.
            routeTrigger.Click += delegate { OpenRoutePanel(routeOverlay.Visibility != Visibility.Visible); };

            StackPanel panel = new StackPanel();
            routeOverlay = new Border
            {
                Width = 333,
                Child = panel,
                Padding = new Thickness(15),
                CornerRadius = new CornerRadius(7),
                Background = ColorBrush("#17263A"),
                BorderBrush = RouteEdge,
                BorderThickness = new Thickness(1),
                Visibility = Visibility.Collapsed
            };
            Add(routeOverlay, 273, 36);
            // Raises the overlay above the other board children.
            System.Windows.Controls.Panel.SetZIndex(routeOverlay, 20);
            DockPanel title = new DockPanel();
            Button closeButton = RouteButton("×", 26, 26);
            NameControl(closeButton, "關閉線路面板");
            DockPanel.SetDock(closeButton, Dock.Right);
            closeButton.Click += delegate { OpenRoutePanel(false); routeTrigger.Focus(); };
            title.Children.Add(closeButton);
            title.Children.Add(RouteText("線路選擇", 17, true));
            panel.Children.Add(title);
            UniformGrid choice = new UniformGrid { Rows = 1, Columns = 2, Margin = new Thickness(0, 12, 0, 7), Background = Bar };
            routeAuto = RouteButton("自動選線", double.NaN, 28);
            routeManualButton = RouteButton("手動選線", double.NaN, 28);
            routeAuto.Click += delegate { ChooseRoute(null); };
            routeManualButton.Click += delegate
            {
                // Keeps the currently selected reachable route if there is one, otherwise takes
                // the fastest reachable row. Nulls sort first under OrderBy, so a reachable row
                // with no Milliseconds would be picked first. If no row is reachable, nothing is
                // chosen.
                RoutePanelRow row = routeRows.FirstOrDefault(r => r.Code == routeSelected && r.Reachable)
                    ?? routeRows.Where(r => r.Reachable).OrderBy(r => r.Milliseconds).FirstOrDefault();
                if (row != null) { ChooseRoute(row.Code); }
            };
            choice.Children.Add(routeAuto);
            choice.Children.Add(routeManualButton);
            panel.Children.Add(choice);
            routeList = new StackPanel();
            panel.Children.Add(routeList);
            routeSummary = RouteText("", 12, false);
            routeSummary.TextWrapping = TextWrapping.Wrap;
            routeSummary.Margin = new Thickness(0, 11, 0, 0);
            panel.Children.Add(routeSummary);
            downPrompt = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
            confirmDown = RouteButton("仍要登入", 105, 28);
            cancelDown = RouteButton("取消", 85, 28);
            cancelDown.Margin = new Thickness(8, 0, 0, 0);
            downPrompt.Children.Add(confirmDown);
            downPrompt.Children.Add(cancelDown);
            panel.Children.Add(downPrompt);
            // Closing through OpenRoutePanel also drops the pending down-route request before
            // focus returns to login.
            cancelDown.Click += delegate { OpenRoutePanel(false); loginButton.Focus(); };
            confirmDown.Click += delegate { ResumePendingRoute(); };
            routeNotice = Text("", 650, 311, 282, 12, Pale, false);
            routeNotice.Background = Panel;
            routeNotice.TextWrapping = TextWrapping.Wrap;
            routeNotice.Visibility = Visibility.Collapsed;
            routeCancel = ButtonAt("取消自動換線", 650, 336, 120, 24, Field, Pale, 12, 4, true);
            routeCancel.Visibility = Visibility.Collapsed;
            routeCancel.Click += delegate { if (CancelRouteRecovery != null) { CancelRouteRecovery(); } };
            // Preview events on the window see the key or click before any child control does.
            PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Escape && routeOverlay.Visibility == Visibility.Visible)
                {
                    OpenRoutePanel(false);
                    routeTrigger.Focus();
                    e.Handled = true;
                }
            };
            PreviewMouseDown += delegate
            {
                // The trigger is left out here, so its own Click can close the panel without this
                // handler closing it first and the click reopening it.
                if (routeOverlay.Visibility == Visibility.Visible
                    && !routeOverlay.IsMouseOver && !routeTrigger.IsMouseOver)
                {
                    OpenRoutePanel(false);
                }
            };
        }

        private void OpenRoutePanel(bool open)
        {
            // Any close discards the pending grant and code and hides the prompt, so "仍要登入" can't
            // act on an old request.
            if (!open)
            {
                pendingGrant = null;
                pendingCode = null;
                downPrompt.Visibility = Visibility.Collapsed;
            }
            routeOverlay.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            if (open) { routeAuto.Focus(); }
        }

        private string DownRouteForLogin(AssignedRouteMonitor monitor)
        {
            // A code is returned only when the monitor is live and has a snapshot, and every row
            // is Down. If even one row is Measuring, Fair or Good, or there are no rows, the
            // result is null.
            if (monitor == null || monitor.Lifetime.IsCancellationRequested
                || monitor.Snapshot == null || routeRows.Length == 0
                || routeRows.Any(row => row.State != RoutePanelState.Down))
            {
                return null;
            }
            // Uses the monitor's manual route, or else the first row. The code must appear both in
            // the rows and in the snapshot readings.
            string code = monitor.Manual ?? routeRows[0].Code;
            return routeRows.Any(row => row.Code == code)
                && monitor.Snapshot.Readings.Any(reading => reading.Code == code)
                    ? code : null;
        }

        private void ApplyRouteGate()
        {
            if (routeGate == null) { return; }
            bool loginPrimary = primary == PrimaryAction.Login;
            // Login is enabled when the primary action isn't Login, or when there is no monitor
            // and signed routes aren't required. It is also enabled when a live monitor has a
            // selected route or a down route to try. For example, Login with signedRoutesRequired
            // set and no monitor stays disabled.
            routeGate.IsEnabled = !loginPrimary || (!signedRoutesRequired && routeMonitor == null)
                || (routeMonitor != null && !routeMonitor.Lifetime.IsCancellationRequested
                    && (routeSelected != null || DownRouteForLogin(routeMonitor) != null));
            if (!loginPrimary && pendingGrant != null) { OpenRoutePanel(false); }
            if (!loginPrimary) { routeNotice.Visibility = Visibility.Collapsed; }
            // The arrow next to login is shown only while login is enabled.
            routeLoginArrow.Visibility = routeGate.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RequestDownRoute(AssignedRouteMonitor grant, string code)
        {
            pendingGrant = grant;
            pendingCode = code;
            OpenRoutePanel(true);
            downPrompt.Visibility = Visibility.Visible;
            // Focus moves to cancel after OpenRoutePanel has focused routeAuto, so the prompt
            // starts on "取消".
            cancelDown.Focus();
        }

        private void ChooseRoute(string code)
        {
            // Null (automatic) always passes; a code passes only if it matches a reachable row.
            // This method only raises the event and changes no selection itself.
            if (code != null && !routeRows.Any(r => r.Code == code && r.Reachable)) { return; }
            if (PlayerLineChoice != null) { PlayerLineChoice(code); }
        }

        internal void SetRouteRecovery(bool active)
        {
            // Throws when called off the UI thread, since the controls below belong to the
            // dispatcher.
            Dispatcher.VerifyAccess();
            routeCancel.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void SetPlayerLines(IEnumerable<RoutePanelRow> rows, string manualCode,
            string selectedCode)
        {
            Dispatcher.VerifyAccess();
            RoutePanelRow[] latest = (rows ?? Enumerable.Empty<RoutePanelRow>()).ToArray();
            // More than three rows, any null row, or duplicate codes (compared by ordinal) cause
            // the whole list to be treated as empty.
            if (latest.Length > 3 || latest.Any(r => r == null)
                || latest.Select(r => r.Code).Distinct(StringComparer.Ordinal).Count()
                    != latest.Length)
            {
                latest = new RoutePanelRow[0];
            }
            routeRows = latest;
            // The manual code and the selected code are kept only when they match a row. The
            // selected route must also be reachable and equal the manual code when one is set.
            routeManual = latest.Any(r => r.Code == manualCode) ? manualCode : null;
            RoutePanelRow active = latest.FirstOrDefault(r => r.Code == selectedCode
                && r.Reachable && (routeManual == null || r.Code == routeManual));
            routeSelected = active == null ? null : active.Code;
            bool measuring = latest.Any(r => r.State == RoutePanelState.Measuring);
            bool anyReachable = latest.Any(r => r.Reachable);
            // Good means every row is reachable, and Fair means only some are. Measuring means
            // none are reachable and one is still measuring, or there are no rows; otherwise the
            // state is Down. For example, rows Good and Down give Fair.
            RoutePanelState state = anyReachable
                ? (latest.All(r => r.Reachable) ? RoutePanelState.Good : RoutePanelState.Fair)
                : measuring || latest.Length == 0 ? RoutePanelState.Measuring
                : RoutePanelState.Down;
            serviceDot.Fill = Lamp(state);
            serviceLabel.Text = latest.Length == 0 ? "連線狀態未知"
                : (state == RoutePanelState.Fair ? "部分線路可連線"
                    : (state == RoutePanelState.Good ? "線路可連線"
                        : (measuring ? "正在檢查線路" : "線路未回應")));
            serviceStatus.Visibility = Visibility.Visible;
            // Computed before ApplyRouteGate runs, because the pending check below may close the
            // prompt.
            bool canAttemptDown = DownRouteForLogin(routeMonitor) != null;
            // An open down prompt is closed when the monitor instance has changed or the down
            // route it offered is no longer the one DownRouteForLogin returns.
            if (pendingGrant != null && (pendingGrant != routeMonitor
                || pendingCode != DownRouteForLogin(routeMonitor)))
            {
                OpenRoutePanel(false);
            }
            ApplyRouteGate();
            // Messages in priority order: still measuring, then a manual route that can't be
            // reached while other routes can, then an offer to try a down route, then no route at
            // all.
            string blockingMessage = measuring ? "正在量測線路，請稍候。"
                : (anyReachable && routeManual != null ? "選定線路無法連線，請改選其他線路。"
                    : (canAttemptDown
                        ? "所有線路目前未回應。仍要嘗試登入嗎？"
                        : "目前沒有可連線的線路，請稍後再試。"));
            routeNotice.Text = active == null ? blockingMessage : "";
            // The notice under login shows only when Login is primary, no route is active, and
            // feedback is empty.
            routeNotice.Visibility = primary == PrimaryAction.Login && active == null
                && string.IsNullOrEmpty(feedback.Text) ? Visibility.Visible : Visibility.Collapsed;
            routeSummary.Text = active == null ? blockingMessage
                : (routeManual == null ? "自動使用延遲最低的可用線路。" : "已記住你的選擇。");
            RoutePanelRow manual = latest.FirstOrDefault(r => r.Code == routeManual);
            // The manual label is shown while some route is reachable or still measuring;
            // otherwise the header falls back to automatic, measuring or unreachable.
            string line = manual != null && (anyReachable || measuring) ? manual.Label
                : (active != null ? "自動" : (measuring ? "量測中" : "無法連線"));
            string header = "線路 · " + line;
            StackPanel inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(Dot(active != null ? active.State : (measuring ? RoutePanelState.Measuring : RoutePanelState.Down)));
            TextBlock detail = RouteText(header + "  ⌄", 12, false);
            detail.Margin = new Thickness(6, 0, 0, 0);
            inner.Children.Add(detail);
            routeTrigger.Content = inner;
            NameControl(routeTrigger, header);
            routeTrigger.Visibility = Visibility.Visible;
            routeAuto.Background = routeManual == null ? RouteEdge : Bar;
            routeManualButton.Background = routeManual == null ? Bar : RouteEdge;
            routeManualButton.IsEnabled = anyReachable;
            // Buttons are reused: extra ones are removed from the end, then new ones are added
            // until the count matches the rows.
            while (routeOptions.Count > latest.Length)
            {
                int last = routeOptions.Count - 1;
                routeList.Children.Remove(routeOptions[last]);
                routeOptions.RemoveAt(last);
            }
            while (routeOptions.Count < latest.Length)
            {
                Button button = RouteButton("", double.NaN, 49);
                button.Margin = new Thickness(0, 5, 0, 0);
                // The handler reads Tag when clicked, so a reused button follows whatever code the
                // loop below assigns to it.
                button.Click += delegate { ChooseRoute((string)button.Tag); };
                routeOptions.Add(button);
                routeList.Children.Add(button);
            }
            for (int index = 0; index < latest.Length; index++)
            {
                RoutePanelRow row = latest[index];
                Button button = routeOptions[index];
                button.Tag = row.Code;
                button.IsEnabled = row.Reachable;
                bool selected = row.Code == routeSelected;
                button.Background = selected ? RouteActive : RouteFill;
                button.BorderBrush = selected ? ColorBrush("#839DB8") : Line;
                DockPanel box = new DockPanel { Width = 280 };
                Ellipse dot = Dot(row.State);
                dot.Margin = new Thickness(0, 0, 9, 0);
                box.Children.Add(dot);
                // A filled circle marks the selected route, an empty circle a reachable one, and
                // blanks keep unreachable rows aligned.
                TextBlock radio = RouteText(selected ? "●" : (row.Reachable ? "○" : "  "), 14, false);
                DockPanel.SetDock(radio, Dock.Right);
                box.Children.Add(radio);
                TextBlock ms = RouteText(row.Milliseconds == null
                    ? "—" : row.Milliseconds.Value + " ms", 14, true);
                ms.Margin = new Thickness(0, 0, 10, 0);
                DockPanel.SetDock(ms, Dock.Right);
                box.Children.Add(ms);
                StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                text.Children.Add(RouteText(row.Label, 13, true));
                text.Children.Add(RouteText(StateText(row.State), 11, false));
                box.Children.Add(text);
                button.Content = box;
                NameControl(button, row.Label + "，" + StateText(row.State) + "，" + ms.Text + (selected ? "，已選取" : ""));
            }
        }

        private void RouteCancelRequested()
        {
            // Asks the monitor to stop its current recovery and tells the player in the feedback
            // line.
            routeMonitor.CancelRecovery();
            feedback.Text = "已取消自動換線。";
        }

        private void RouteWindowClosing(object sender, CancelEventArgs e)
        {
            // When the window closes because of a login attempt or because games exited, recovery
            // is suspended rather than left running.
            if (closeAfterAttempt || closeWhenGamesExit)
            {
                routeMonitor.SetRecoverySuspended(true);
            }
        }

        private void RouteWindowClosed(object sender, EventArgs e)
        {
            // Stops the route monitor when the window has closed.
            routeMonitor.Stop();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only on a left-button press, because WPF's DragMove throws if the
            // left button isn't down.
            if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
