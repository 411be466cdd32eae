/*
 * Reads one status line that the game writes to its output and maps it to a LoginResult, then
 * turns results into player messages. Observe runs ReadResult on a background task and polls every
 * 80 ms. A result is final when the line is not "ready", when a "ready" line is confirmed by a
 * visible game window, or when the process exits or nine minutes pass. A missing or malformed
 * report becomes NoReport.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GartaRio.Launcher;
namespace ObnoVo {
    internal static class GameLogin {
        /// <summary>
        /// ReadResult casts the array index to LoginResult, so this order must line up with the
        /// enum values; a match on index 0 yields (LoginResult)0.
        /// </summary>
        static readonly string[] Signals = { "ready", "denied", "maintenance", "unavailable", "full", "version", "additional", "invalid", "refused", "online", "disabled", "network_blocked", "secondary_unavailable", "system" };
        internal static LoginResult ReadResult(Stream stream) {
            // Allows at most 32 bytes before the newline; the buffer is cleared in finally
            // whatever the outcome.
            byte[] buffer = new byte[32];
            try {
                int length = 0, next;
                while (true) {
                    next = stream.ReadByte();
                    if (next < 0) return LoginResult.NoReport;
                    if (next == '\n') break;
                    // The newline is checked first, so a 32-byte line still parses, but a 33rd
                    // byte or any byte outside printable ASCII gives NoReport instead of a partial
                    // match.
                    if (length == buffer.Length || next < 32 || next > 126) return LoginResult.NoReport;
                    buffer[length++] = (byte)next;
                }
                for (int i = 0; i < Signals.Length; i++) {
                    // Each candidate is "R492 " plus the signal; "R492 full" is 9 bytes long, so
                    // only a 9-byte line is compared byte by byte.
                    string line = "R492 " + Signals[i];
                    if (line.Length != length) continue;
                    int index = 0;
                    while (index < length && buffer[index] == (byte)line[index]) index++;
                    if (index == length) return (LoginResult)i;
                }
                return LoginResult.NoReport;
            } catch (IOException) { return LoginResult.NoReport; } catch (ObjectDisposedException) { return LoginResult.NoReport; }
            finally { Array.Clear(buffer, 0, buffer.Length); }
        }
        /// <summary>
        /// Any value without its own case, Ready and TimedOut included, falls to the default
        /// message.
        /// </summary>
        internal static string Describe(LoginResult r) {
            switch (r) {
                case LoginResult.Denied: return "帳號或密碼不正確，請再確認一次。";
                case LoginResult.Online: return "這個帳號目前在線上。如果是剛斷線，請等一分鐘再登入。";
                case LoginResult.Disabled: return "這個帳號已停用，請到 Discord 聯絡管理員。";
                case LoginResult.NetworkBlocked: return "目前的網路連線受到限制，請到 Discord 聯絡管理員。";
                case LoginResult.Full: return "伺服器或頻道人數已滿，請稍後再試。";
                case LoginResult.Version: return "遊戲版本不符，請到 Discord 聯絡管理員確認適用版本。";
                case LoginResult.Additional: return "這個帳號需要額外驗證，請到 Discord 聯絡管理員。";
                case LoginResult.SecondaryUnavailable: return "遊戲未能開啟二次密碼畫面。請重新登入，若仍遇到請回報 PC38。";
                case LoginResult.ServerError: return "伺服器處理登入時發生錯誤（代碼 2）。請稍後再試，若仍無法登入，請向管理員回報發生時間。";
                case LoginResult.Invalid: return "輸入的帳號或密碼格式不符，請重新輸入。";
                case LoginResult.Refused: return "登入未成功，請稍後再試。";
                case LoginResult.NoReport: return "未收到遊戲登入回應，請結束本次遊戲後重試。";
                default: return "暫時連不上伺服器，請稍後再試。維護時間請看官網公告。";
            }
        }
        // Polls the owned game process and waits for its reader task.
        internal static async Task<LoginResult> Observe(OwnedGameProcess child, Stopwatch sinceClick, Action visible, CancellationToken cancel) {
            // ReadByte blocks, so the read runs on the thread pool while this loop polls the
            // process and window.
            Task<LoginResult> read = Task.Run(delegate { return ReadResult(child.Output); });
            bool reportedVisible = false;
            // The limit is measured from sinceClick, so any time spent before Observe was called
            // counts toward the nine minutes.
            while (sinceClick.Elapsed < TimeSpan.FromMinutes(9)) {
                cancel.ThrowIfCancellationRequested();
                // The visible callback fires at most once, the first time the game's window is
                // seen while the process runs.
                if (!reportedVisible && !child.HasExited && PlayerDisplay.HasGameWindow(child.Game)) { reportedVisible = true; visible(); }
                if (!read.IsCompleted && child.HasExited) {
                    // Keep a small grace period so a report written just before exit
                    // is drained before the absent-report fallback.
                    if (await Task.WhenAny(read, Task.Delay(200, cancel)) != read) return LoginResult.NoReport;
                }
                if (read.IsCompleted) {
                    LoginResult result = await read;
                    // Any non-Ready result returns at once; Ready is accepted only if the window
                    // was seen earlier and is still present now, and it becomes NoReport if the
                    // process has exited.
                    if (result != LoginResult.Ready) return result;
                    if (reportedVisible && !child.HasExited && PlayerDisplay.HasGameWindow(child.Game)) return result;
                    if (child.HasExited) return LoginResult.NoReport;
                    await Task.Delay(80, cancel);
                } else await Task.WhenAny(read, Task.Delay(80, cancel));
            }
            return LoginResult.TimedOut;
        }
        /// <summary>
        /// Delegates to the child process wrapper, which honors the cancellation token.
        /// </summary>
        internal static Task WaitForExit(OwnedGameProcess child, CancellationToken cancel) { return child.WaitForExit(cancel); }
    }
}
