/*
 * Tracks launched game sessions, exports diagnostics and runs the repair flow for the launcher
 * window. The shared flags closed, launching, repairing and exportingDiagnostics keep these flows
 * from acting on the UI at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObnoVo
{
    public sealed partial class PreviewWindow : Window
    {
        /// <summary>
        /// The session stays in sessions only while its process runs; the finally block removes and
        /// disposes it even if waiting throws.
        /// </summary>
        private async void StartSessionAsync(OwnedGameProcess session)
        {
            sessions.Add(session);
            try { await session.WaitForExit(System.Threading.CancellationToken.None); }
            finally
            {
                sessions.Remove(session);
                session.Dispose();
                // No window changes happen here once the window is closed or while a launch or
                // repair is in progress.
                if (!closed && !launching && !repairing)
                {
                    // Only the last exiting session closes the window: with two sessions, the
                    // first exit leaves Count at 1 and nothing happens.
                    if (closeWhenGamesExit && sessions.Count == 0) Close();
                    else if (!closeWhenGamesExit)
                    {
                        // A hidden window is brought back only when no session remains.
                        if (!IsVisible && sessions.Count == 0)
                        {
                            Show(); WindowState = WindowState.Normal; Activate(); RestoreRemembered();
                        }
                        var running = InstalledGame.CountRunning();
                        UpdatePrimary(running);
                        ResumePendingUpdate();
                        // The two-open notice is cleared once fewer than two games are running.
                        if (running < 2 && feedback.Text.StartsWith("已開啟 2 個", StringComparison.Ordinal)) feedback.Text = "";
                    }
                }
            }
        }
        private async void ExportDiagnostics(MenuItem item, Func<string> export)
        {
            // The flag and the disabled menu item together stop a second export from starting
            // while one is running.
            if (exportingDiagnostics) return;
            exportingDiagnostics = true;
            item.IsEnabled = false;
            feedback.Text = "正在整理診斷紀錄…";
            try
            {
                try
                {
                    // The export runs on the thread pool; a null or empty path means there was
                    // nothing to export.
                    var path = await Task.Run(export);
                    if (!closed) feedback.Text = string.IsNullOrEmpty(path) ? "目前沒有可匯出的診斷紀錄。" : "診斷檔已存到桌面：" + Path.GetFileName(path);
                }
                catch (Exception)
                {
                    // Any exception gets the same message, and the closed check avoids writing to
                    // a closed window.
                    if (!closed) feedback.Text = "匯出未完成。請確認桌面可寫入且有足夠空間，再試一次。";
                }
            }
            finally
            {
                exportingDiagnostics = false;
                item.IsEnabled = true;
            }
        }
        private async Task RepairGame()
        {
            // With an updater the repair runs through RunUpdateAsync(true), and this method ends there.
            if (updates != null) { await RunUpdateAsync(true); return; }
            if (launching || repairing) return;
            // Repair needs every game window closed.
            if (InstalledGame.CountRunning() > 0) { feedback.Text = "請先關閉遊戲視窗，再進行修復。"; return; }
            repairing = true;
            UpdatePrimary(0);
            repairButton.IsEnabled = false; copyDiagnostic.IsEnabled = false; optionsButton.IsEnabled = false;
            feedback.Text = "正在修復…";
            repairProgress.IsIndeterminate = true;
            repairProgress.Visibility = Visibility.Visible;
            Exception failure = null;
            // The key is read before the repair so that the issue which prompted it is the one
            // recorded later.
            var issueKey = readiness == null ? null : readiness.FileIssueKey;
            try
            {
                var space = await Task.Run(() => InstalledGame.RepairSpace());
                // The default button is Cancel, and any result other than OK restores the controls
                // and leaves without inspecting readiness.
                if (MessageBox.Show(this, "完整修復最多需要 " + InstalledGame.SpaceLabel(space) + "。時間視磁碟速度而定，可能需要數十分鐘。修復期間請保持啟動器開啟。", "修復遊戲", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK)
                {
                    repairing = false;
                    repairProgress.Visibility = Visibility.Collapsed;
                    repairButton.IsEnabled = copyDiagnostic.IsEnabled = optionsButton.IsEnabled = true;
                    UpdatePrimary(InstalledGame.CountRunning());
                    feedback.Text = blockedMessage ?? "已取消修復。";
                    return;
                }
                await InstalledGame.RepairAsync(new Progress<string>(ShowRepairProgress));
            }
            catch (Exception error) { failure = error; }
            var report = await Task.Run(() => InstalledGame.InspectReadiness());
            var failureReport = failure == null ? null : await Task.Run(() => InstalledGame.InspectFailure(failure, true, report));
            repairing = false;
            repairProgress.Visibility = Visibility.Collapsed;
            repairProgress.IsIndeterminate = false;
            repairButton.IsEnabled = copyDiagnostic.IsEnabled = optionsButton.IsEnabled = true;
            // The issue counts as repaired only if the repair did not throw and the game is now
            // ready.
            if (failure == null && report.Ready && issueKey != null) repairedFiles.Add(issueKey);
            SetGameState(failureReport ?? report);
            // After a failure, the feedback text is not overwritten.
            if (failureReport != null) return;
            feedback.Text = report.Ready ? "檢查完成" : blockedMessage;
        }
    }
}
