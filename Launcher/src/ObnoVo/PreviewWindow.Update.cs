/*
 * Runs the window's update flow: a guarded check, a hold while games or launches are active, and
 * the apply or repair run with its outcome handling, plus small helpers for a direct-connection
 * latency probe and for resuming a held route. CheckUpdateAsync sorts the check result and passes
 * an available update to ResumePendingUpdate, which waits on a two-second timer while anything is
 * running and then calls RunUpdateAsync. Every entry point tests the shared flags (closed,
 * updateBusy, updateBlocked, pendingUpdate, updateCheck) first, so repeated clicks and timer ticks
 * return early instead of starting a second run.
 */
using System;
using System.Net.Security;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.IO.Compression;
using GartaRio.Launcher;

namespace ObnoVo {
public sealed partial class PreviewWindow : Window {
    async Task CheckUpdateAsync() {
        if (updates == null || closed || readiness == null || updateCheck != null || updateBusy) return;
        IDeferredLauncherUpdate deferred = updates as IDeferredLauncherUpdate;
        if (deferred != null) { ShowDeferredUpdate(lastPauseReason ?? deferred.PauseReason); return; }
        // A blocked install skips the check and goes straight to a repair run, which
        // RunUpdateAsync allows despite updateBlocked.
        if (updateBlocked) { await RunUpdateAsync(true); return; }
        pendingUpdate = false;
        if (pendingTimer != null) pendingTimer.Stop();
        retryRepair = false;
        updateSummary.IsEnabled = false;
        updateSummary.Content = "正在檢查更新…";
        updateCard.Visibility = Visibility.Collapsed;
        UpdateStatus status = null;
        // The check is cancelled after ten seconds, and a result that arrives after cancellation
        // is dropped unless it is Blocked.
        using (CancellationTokenSource check = new CancellationTokenSource(TimeSpan.FromSeconds(10))) {
            // While updateCheck is set, RunUpdateAsync refuses to start. The finally block clears
            // it even when CheckAsync throws.
            updateCheck = check;
            try {
                try {
                    status = await updates.CheckAsync(check.Token);
                    if (check.IsCancellationRequested && status != null && status.Result != UpdateResult.Blocked) status = null;
                } catch (Exception) { status = null; }
            } finally { updateCheck = null; }
        }
        if (closed) return;
        updateSummary.IsEnabled = true;
        // A thrown, dropped or null check result becomes Unavailable with code UP-CHECK, so the
        // branches below never see null.
        if (status == null) status = new UpdateStatus { Result = UpdateResult.Unavailable, Code = "UP-CHECK" };
        if (status.Result == UpdateResult.Blocked) { ShowUpdateFailure(status, true); return; }
        // The recovery notice is shown at most once per window. While it is shown, no Current or
        // Available result is handled.
        if (!string.IsNullOrWhiteSpace(updates.RecoveryNotice) && !recoveryShown) {
            recoveryShown = true;
            ShowUpdateCard(updates.RecoveryNotice.Contains("（U-STATE）") ? "目前使用已確認版本" : "目前使用上一版", updates.RecoveryNotice, true);
            return;
        }
        if (status.Result == UpdateResult.Current) { UpdateCurrent("已是最新版本"); return; }
        if (status.Result != UpdateResult.Available) {
            // Only the UP-SPACE and UP-BUSY codes pass true as the third argument here.
            ShowUpdateCard("暫時無法檢查更新", UpdateDetail(status, "請檢查網路後再試。"), status.Code == "UP-SPACE" || status.Code == "UP-BUSY");
            return;
        }
        downloadBytes = status.DownloadBytes;
        pendingUpdate = true;
        ResumePendingUpdate();
    }
    async void ResumePendingUpdate() {
        if (!pendingUpdate || closed || closeAfterAttempt || closeWhenGamesExit ||
            updateBusy || updateBlocked) return;
        // Any launch, repair, open session or running game holds the update. The timer is created
        // once and started only when stopped, so repeated calls neither add Tick handlers nor
        // reshow the card.
        if (launching || repairing || sessions.Count > 0 || InstalledGame.CountRunning() > 0) {
            if (pendingTimer == null) { pendingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) }; pendingTimer.Tick += PendingTimerTick; }
            if (!pendingTimer.IsEnabled) {
                ShowUpdateCard("遊戲結束後更新", UpdateSize() + "。請正常關閉這份安裝的所有遊戲視窗。遊戲結束後會自動更新，也可以按「再試一次」。", true);
                pendingTimer.Start();
            }
            return;
        }
        await RunUpdateAsync(false);
    }
    async Task RunUpdateAsync(bool repair) {
        // The repair flag bypasses updateBlocked, which lets a blocked install still be repaired.
        if (updates == null || readiness == null || closed || launching || repairing || updateBusy || (!repair && updateBlocked)) return;
        if (updateCheck != null) { feedback.Text = "正在檢查更新，請稍後再試修復。"; return; }
        IDeferredLauncherUpdate deferred = updates as IDeferredLauncherUpdate;
        if (deferred != null) { ShowDeferredUpdate(lastPauseReason ?? deferred.PauseReason); return; }
        if (sessions.Count > 0 || InstalledGame.CountRunning() > 0) {
            retryRepair = repair;
            // A repair held by running games clears pendingUpdate and stops the timer, so the wait
            // cannot later turn into a normal update. retryRepair records which kind to retry.
            if (repair) { pendingUpdate = false; if (pendingTimer != null) pendingTimer.Stop(); }
            ShowUpdateCard(repair ? "遊戲結束後可修復" : "遊戲仍在執行", "請正常關閉這份安裝的所有遊戲視窗，再按「再試一次」。", true);
            return;
        }
        pendingUpdate = false;
        updateBusy = true;
        if (pendingTimer != null) pendingTimer.Stop();
        UpdatePrimary(0);
        optionsButton.IsEnabled = repairButton.IsEnabled = false;
        password.SetRevealed(false);
        updateCancel.IsEnabled = true;
        updateBar.IsIndeterminate = true;
        ShowUpdateCard(repair ? "正在修復遊戲" : "正在更新遊戲", repair ? "正在檢查並修復這份安裝。" : UpdateSize() + "。將更新下方資料夾。", true);
        // The meter and updateWork fields expose progress and cancellation while the work runs.
        // The finally block clears and disposes them for every outcome.
        UpdateMeter meter = new UpdateMeter(this); CancellationTokenSource work = new CancellationTokenSource(); this.meter = meter; updateWork = work;
        UpdateStatus outcome;
        try { outcome = repair ? await updates.RepairAsync(meter, work.Token) : await updates.ApplyAsync(meter, work.Token); }
        catch (OperationCanceledException) { outcome = new UpdateStatus { Result = UpdateResult.Cancelled }; }
        catch (Exception) { outcome = new UpdateStatus { Result = UpdateResult.Failed, Code = "UP-WORK" }; }
        finally { this.meter = null; updateWork = null; work.Dispose(); }
        // When the meter reports that the version switch began but the result is neither Restart
        // nor Blocked, or the result is null, the installed version is unknown, so the outcome is
        // forced to Blocked with code UP-STATE.
        if (outcome == null || (meter.Switching && outcome.Result != UpdateResult.Restart && outcome.Result != UpdateResult.Blocked))
            outcome = new UpdateStatus { Result = UpdateResult.Blocked, Code = "UP-STATE", Message = "無法確認版本是否已切換。請重新開啟啟動器或修復遊戲。" };
        // Restart marks the window blocked and closes it at once, skipping the button re-enable
        // and the closeAfterUpdate step below.
        if (outcome.Result == UpdateResult.Restart) { updateTitle.Text = "正在重新啟動…"; updateBlocked = true; updateBusy = false; Close(); return; }
        if (outcome.Result == UpdateResult.Current) {
            updateCancel.IsEnabled = false;
            try {
                // A Current result is accepted only after installation readiness is inspected
                // again off the UI thread. A not-ready report, or an exception, turns it into
                // Blocked with the report's code or UP-RECHECK.
                ReadinessReport ready = await Task.Run(() => InstalledGame.InspectReadiness());
                SetGameState(ready);
                if (ready.Ready) { updateBlocked = false; feedback.Text = ""; }
                else outcome = new UpdateStatus { Result = UpdateResult.Blocked, Code = ready.Code, Message = ready.Message };
            } catch (Exception) { outcome = new UpdateStatus { Result = UpdateResult.Blocked, Code = "UP-RECHECK" }; }
        }
        updateBusy = false; optionsButton.IsEnabled = repairButton.IsEnabled = true;
        if (outcome.Result == UpdateResult.Current) { UpdateCurrent(repair ? "修復完成" : "已是最新版本"); UpdatePrimary(InstalledGame.CountRunning()); }
        else ShowUpdateFailure(outcome, repair);
        // A requested close happens once the run ends, but only when the run did not leave the
        // install blocked.
        if (closeAfterUpdate) { closeAfterUpdate = false; if (!updateBlocked) Close(); }
    }
    async Task ProbeDirectAsync(string host, int port, CancellationToken cancel) {
        // The directMeasuring flag keeps probes from overlapping. Any exception leaves latency
        // null, and the status is painted only if the window is open and the token is not
        // cancelled.
        if (directMeasuring || closed || cancel.IsCancellationRequested) return;
        directMeasuring = true;
        TimeSpan? latency = null;
        try {
            try { latency = await Task.Run(() => TcpPlayerLines.MeasureDirectAsync(host, port, cancel), cancel); }
            catch (Exception) { }
        } finally { directMeasuring = false; }
        if (!closed && !cancel.IsCancellationRequested) PaintDirectStatus(latency);
    }
    async void ResumePendingRoute() {
        // The grant and code are read before OpenRoutePanel(false) is called, and those copies are
        // what reach OpenGame. Nothing opens when no grant is held.
        AssignedRouteMonitor grant = pendingGrant;
        string code = pendingCode;
        OpenRoutePanel(false);
        if (grant == null) return;
        await OpenGame(true, grant, code);
    }
}
}
