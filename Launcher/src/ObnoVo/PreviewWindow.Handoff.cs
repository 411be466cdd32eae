/*
 * Routes the window's update and repair buttons. When the updater is a deferred launcher update,
 * both buttons retry the handoff; otherwise they check for, run or resume an update.
 * RetryHandoffAsync refuses to start while a launch, repair, session or running game exists. It
 * holds updateCheck for the length of the check and closes the window only on a Restart result.
 */
using System;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ObnoVo
{
    public sealed partial class PreviewWindow : Window
    {
        async Task RecoverGameStateAsync(Exception cause)
        {
            // Inspection runs off the UI thread, so the closed check afterwards keeps a window
            // that closed during the await from having its state set.
            var recovery = await Task.Run(() => InstalledGame.InspectFailure(cause, false, InstalledGame.InspectReadiness()));
            if (!closed) SetGameState(recovery);
        }

        async void BeginUpdate(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while an update is busy or a check is in flight; with an empty
            // title a check starts, otherwise the click only toggles the card.
            if (updateBusy || updateCheck != null) return;
            var deferred = updates as IDeferredLauncherUpdate;
            if (deferred != null) await RetryHandoffAsync(deferred);
            else if (string.IsNullOrEmpty(updateTitle.Text)) await CheckUpdateAsync();
            else updateCard.Visibility = updateCard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        async void BeginRepair(object sender, RoutedEventArgs e)
        {
            var deferred = updates as IDeferredLauncherUpdate;
            if (deferred != null) await RetryHandoffAsync(deferred);
            else if (retryRepair) await RunUpdateAsync(true);
            else if (pendingUpdate) ResumePendingUpdate();
            else await CheckUpdateAsync();
        }

        async Task RetryHandoffAsync(IDeferredLauncherUpdate deferred)
        {
            if (closed || readiness == null || updateCheck != null) return;
            // Any active launch, repair, session or running game process keeps the handoff
            // waiting, and the last recorded pause reason wins over the updater's own.
            if (launching || repairing || sessions.Count > 0 || InstalledGame.CountRunning() > 0)
            {
                ShowDeferredUpdate(lastPauseReason ?? deferred.PauseReason);
                updatePhase.Text = "請先結束這次操作並正常關閉遊戲，再按「再試一次」。";
                return;
            }
            UpdateStatus status = null;
            using (var check = new CancellationTokenSource())
            {
                // While this is set, CheckUpdateAsync, RunUpdateAsync and this method return at once,
                // so a second click cannot start another check during the await. The finally clears
                // it before the token source is disposed.
                updateCheck = check;
                updateBlocked = true;
                UpdatePrimary(0);
                updateSummary.IsEnabled = updateRetry.IsEnabled = false;
                updatePhase.Text = "正在嘗試以一般權限重新開啟啟動器…";
                try
                {
                    status = await deferred.CheckAsync(check.Token);
                }
                catch (Exception) { status = null; }
                finally { updateCheck = null; }
            }
            if (closed) return;
            // A Restart result closes the window; any other result, a null status or a thrown
            // check re-enables retry instead.
            if (status != null && status.Result == UpdateResult.Restart)
            {
                Close();
                return;
            }
            updateBlocked = false;
            updateRetry.IsEnabled = true;
            // Only an Unavailable status is passed on; other outcomes show the deferred view with
            // null.
            ShowDeferredUpdate(status != null && status.Result == UpdateResult.Unavailable
                ? status
                : null);
            UpdatePrimary(InstalledGame.CountRunning());
        }
    }
}
