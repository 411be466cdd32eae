/*
 * Shows a WPF dialog that checks a newly installed trial release and decides whether it becomes
 * the confirmed one. On load or retry, RunCheck runs VerifyAndConfirm on a worker thread. That
 * method checks startup readiness, opens the journal, makes sure the trial is still the pending
 * selection and scans the release for bad files. Only after all that does it record the
 * confirmation. If the check fails, a message appears, and file or setting problems also offer
 * UsePrevious, which pins the confirmed slot and marks the trial failed. Closing the window during
 * a check cancels the work and postpones the real close until RunCheck finishes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GartaRio.Launcher;

namespace ObnoVo {
    internal sealed class TrialCheckWindow : Window {
        private readonly BridgeRoot root;
        private readonly BridgeSignatures verifier;
        private readonly BridgeSlot pair;
        /// <summary>
        /// Keeps Closing's cancel apart from the confirm-and-save step. Once the worker has passed
        /// its cancel check inside this lock, a close waits until SaveBoot is done. A cancel that
        /// gets the lock first makes that check throw instead.
        /// </summary>
        private readonly object decision = new object();
        private readonly TextBlock status = new TextBlock {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16)
        };
        private readonly Button retry = Button("再試一次");
        private readonly Button previous = Button("使用已確認版本");
        private readonly Button close = Button("關閉");
        /// <summary>
        /// Non-null only while a check runs, so RunCheck, UsePrevious and Closing all treat it as
        /// the busy flag.
        /// </summary>
        private CancellationTokenSource work;
        /// <summary>
        /// Set when the window should close as soon as the running work ends.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Set once an outcome is chosen, after which no further check or choice is accepted.
        /// </summary>
        private bool done;

        /// <summary>
        /// True only after VerifyAndConfirm returned a ready report, which means the trial was
        /// confirmed and saved.
        /// </summary>
        internal bool Passed { get; private set; }

        private static Button Button(string label) {
            return new Button {
                Content = label, Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 0, 8, 0)
            };
        }

        internal TrialCheckWindow(
            BridgeRoot root, BridgeSignatures verifier, BridgeSlot pair) {
            this.root = root;
            this.verifier = verifier;
            this.pair = pair;
            Title = "亂世代｜新版檔案檢查";
            Width = 490;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var layout = new StackPanel { Margin = new Thickness(22) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (Button button in new[] { retry, previous, close }) {
                actions.Children.Add(button);
            }
            layout.Children.Add(status);
            layout.Children.Add(actions);
            Content = layout;
            // Both choice buttons stay hidden until Failed reveals them.
            previous.Visibility = retry.Visibility = Visibility.Collapsed;
            Loaded += async (sender, arguments) => await RunCheck().ConfigureAwait(true);
            retry.Click += async (sender, arguments) => await RunCheck().ConfigureAwait(true);
            previous.Click += (sender, arguments) => UsePrevious();
            close.Click += (sender, arguments) => Close();
            // During a check, a close is refused and turned into a cancel. RunCheck's finally
            // calls Close again once work is null, and that call goes through.
            Closing += (sender, args) => {
                if (work == null) { return; }
                args.Cancel = true;
                closing = true;
                lock (decision) { work.Cancel(); }
                close.IsEnabled = false;
                status.Text = "正在結束檢查…";
            };
        }

        /// <summary>
        /// Offers the previous version only for file issues or the missing-setting code; other
        /// failures only allow a retry.
        /// </summary>
        private static bool CanChoosePrevious(ReadinessReport report) {
            return report.FileIssueKey != null || report.Code == "U-SETTING";
        }

        private static ReadinessReport Changed() {
            return ReadinessReport.Fail(
                "U-STATE", "使用中的版本已變更，請關閉後從捷徑重開。", null);
        }

        /// <summary>
        /// True only if the recorded trial matches this pair's release and is also both the active
        /// and the requested selection.
        /// </summary>
        private bool Pending(BridgeBoot state) {
            ActiveState active;
            ActiveState requested = BridgeEntry.Select(root, state, out active);
            return BridgeBoot.Same(state.Trial, BridgeBoot.Pointer(pair.Release)) &&
                BridgeBoot.Same(active, state.Trial) && BridgeBoot.Same(requested, state.Trial);
        }

        private ReadinessReport VerifyAndConfirm(CancellationToken cancel) {
            // If startup is not ready, its report is returned as is and the journal is never
            // opened.
            ReadinessReport startup = InstalledGame.InspectStartup(cancel);
            cancel.ThrowIfCancellationRequested();
            if (!startup.Ready) { return startup; }
            using (BridgeJournal journal = BridgeEntry.Acquire(root)) {
                BridgeBoot state = journal.Boot();
                if (!Pending(state)) { return Changed(); }
                pair.ValidateNamespace();
                BridgePlan plan = BridgeRepair.Scan(pair, null, cancel);
                cancel.ThrowIfCancellationRequested();
                // An item for a file that is not mutable player state means game data is missing
                // or altered. If every item is player state, only settings are missing, so a plan
                // with one settings item gives U-SETTING.
                BridgePlan.Item broken = plan.Items.FirstOrDefault(
                    item => !item.File.MutablePlayerState);
                if (broken != null) {
                    return ReadinessReport.Fail(
                        "U-DATA", "新版遊戲檔案缺失，或內容與簽署清單不符。",
                        pair.Release.Manifest.Sequence).ForFileIssue(
                            "verify", broken.File.Path);
                }
                if (plan.Items.Count != 0) {
                    return ReadinessReport.Fail(
                        "U-SETTING", "新版缺少玩家設定，已保留原有設定檔。", null);
                }
                lock (decision) {
                    cancel.ThrowIfCancellationRequested();
                    // Confirm returns false if the boot state no longer allows this trial, and
                    // then nothing is saved.
                    if (!state.Confirm(
                        BridgeSlot.Pointer(root, false),
                        BridgeBoot.Pointer(pair.Release))) {
                        return Changed();
                    }
                    journal.SaveBoot(state);
                }
                // Returns the startup report, which is Ready at this point, so RunCheck sets
                // Passed.
                return startup;
            }
        }

        private void Failed(ReadinessReport result) {
            bool choose = CanChoosePrevious(result);
            status.Text = result.Message + "\n" +
                (choose ? "可以再檢查一次，或選用已確認版本。" :
                    "處理上述問題後請再試一次，也可以關閉後從捷徑重開。");
            previous.Visibility = choose ? Visibility.Visible : Visibility.Collapsed;
            retry.Visibility = Visibility.Visible;
        }

        internal async Task RunCheck() {
            // Ignores a repeat load or retry click during a check, after an outcome or while
            // closing.
            if (work != null || closing || done) { return; }
            status.Text = "正在這部電腦上核對新版遊戲檔案…";
            retry.Visibility = previous.Visibility = Visibility.Collapsed;
            work = new CancellationTokenSource();
            try {
                // ConfigureAwait(true) resumes on the UI thread, so the status and buttons can be
                // updated directly.
                ReadinessReport result = await Task.Run(() => VerifyAndConfirm(
                    work.Token)).ConfigureAwait(true);
                if (!closing) {
                    if (result.Ready) {
                        Passed = true;
                        done = true;
                    } else {
                        Failed(result);
                    }
                }
            } catch (OperationCanceledException) {
                // A cancel is treated as a request to close the window.
                closing = true;
            } catch (Exception error) {
                if (!closing) { Failed(DescribeError(error)); }
            } finally {
                // Clearing work before Close lets the Closing handler see that no check is running
                // and allow the close.
                work.Dispose();
                work = null;
                if (done || closing) { Close(); }
            }
        }

        private static ReadinessReport DescribeError(Exception error) {
            // If LaunchCheck.From cannot classify the exception, it is wrapped as an OpenComponent
            // failure instead.
            ReadinessReport report = LaunchCheck.From(error);
            return report ?? LaunchCheck.From(LaunchCheck.Failure(
                LaunchStep.OpenComponent, null, error));
        }

        private void UsePrevious() {
            // Runs on the UI thread, and only when the button is shown and no check or outcome is
            // pending.
            if (done || closing || work != null || previous.Visibility != Visibility.Visible) {
                return;
            }
            try {
                using (BridgeJournal journal = BridgeEntry.Acquire(root)) {
                    BridgeBoot state = journal.Boot();
                    // The journal is read again here, because the selection may have changed since
                    // the last check.
                    if (!Pending(state)) { Failed(Changed()); return; }
                    using (BridgeSlot confirmed = BridgeSlot.Open(
                        root, state.Confirmed, verifier)) {
                        confirmed.PinGame();
                        state.Failed(state.Trial, true, 0);
                        journal.SaveBoot(state);
                    }
                }
                // The window stays open after this, so the user can read the message and relaunch
                // from the shortcut.
                done = true;
                previous.Visibility = Visibility.Collapsed;
                retry.Visibility = Visibility.Collapsed;
                status.Text = "已選擇上次確認的版本。請關閉這個視窗，再從原捷徑啟動。";
            } catch (Exception error) {
                Failed(DescribeError(error));
            }
        }
    }
}
