/*
 * Builds and wires the launcher window's hand-made controls and menus: saved-credential restore
 * and clearing, the options context menu with display modes, repair and diagnostics, browser
 * links, and the update status card. Every visual helper funnels through Add, which positions an
 * element on the board canvas. InstallUpdatePanel must run before ShowUpdateCard,
 * ShowDeferredUpdate or UpdateCurrent, because those only change text and visibility on the
 * controls it creates. Shared flags such as updateBusy, repairing, launching and
 * settingPreferences decide which actions are offered and which feedback text may be overwritten.
 */
using System;
using System.Windows.Automation;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Security;

namespace ObnoVo {
    public sealed partial class PreviewWindow : Window {
        /// <summary>
        /// Fills the account and password editors from saved credentials. settingPreferences is
        /// raised for the whole read and lowered in finally, so it is cleared again even when the
        /// read throws.
        /// </summary>
        void RestoreRemembered() {
            if (saved == null) return;
            settingPreferences = true;
            try { saved.Read(delegate(SecureString name, SecureString pass, bool automatic){account.Display(name); password.Display(pass); remember.IsChecked = true;});
            } catch { feedback.Text = "無法讀取已記住的帳密，可從設定清除再輸入。"; }
            finally { settingPreferences = false; }
        }
        /// <summary>
        /// Erases saved credentials and resets the remember checkbox; clearInput also blanks both
        /// editors. Because saved.Clear runs first, a throw skips every later step. The catch then
        /// shows a failure label, and re-checks the box when the inputs are kept.
        /// </summary>
        void Forget(bool clearInput) {
            if (saved == null) return;
            settingPreferences = true;
            try { saved.Clear(); remember.Content = RememberLabel; remember.IsChecked = false;
                if (clearInput) { account.Display(null); password.Display(null); }
                feedback.Text = "已清除記住的帳密。";
            } catch { if (!clearInput) remember.IsChecked = true; remember.Content = "記住密碼（清除失敗）";
                feedback.Text = "無法清除已記住的帳密，請檢查本機使用者權限。"; }
            finally { settingPreferences = false; }
        }
        /// <summary>
        /// The export callback is handed to ExportDiagnostics together with the item, so the export
        /// step can reach the clicked menu entry.
        /// </summary>
        MenuItem CreateDiagnosticsExportItem(Func<string> export) {
            MenuItem item = new MenuItem { Header = "匯出診斷", IsEnabled = !exportingDiagnostics };
            // The menu is rebuilt on every open, so exportingDiagnostics is what stops a second
            // export while one is running.
            item.Click += delegate { ExportDiagnostics(item, export); };
            return item;
        }
        /// <summary>
        /// Builds a new context menu on every call and opens it under the options button. It does
        /// nothing while an update, launch or repair is running.
        /// </summary>
        void ShowOptions() {
            if (updateBusy) return;
            if (launching || repairing) return;
            ContextMenu menu = new ContextMenu { PlacementTarget = optionsButton, Placement = PlacementMode.Bottom };
            MenuItem display = new MenuItem { Header = "顯示設定" }; PlayerDisplay.Desktop desktop = PlayerDisplay.ReadDesktop();
            // Display modes are strings of the form kind, width, height separated by spaces.
            // Resolve gives the mode actually used on this desktop.
            string configured = InstalledGame.ReadDisplayMode(), configuredResolved = desktop.Resolve(configured);
            // A configured windowed mode counts as adapted when Resolve changes it. For example, a
            // windowed size larger than the desktop may resolve to a smaller entry, and the check
            // mark then follows that resolved mode.
            bool configuredAdapted = configured.StartsWith("windowed ", StringComparison.Ordinal) && configured != configuredResolved;
            // For adapted or borderless settings the check mark goes on the resolved mode, because
            // that is what will run. Any other setting is matched as stored.
            string current = configuredAdapted || PlayerDisplay.IsBorderless(configured) ? configuredResolved : configured;
            AddDisplayOption(display, "安全顯示（自動符合螢幕）", "safe 0 0", current);
            AddDisplayOption(display, "沿用遊戲設定", "native 0 0", current);
            foreach (string option in desktop.Windows) AddDisplayOption(display, DisplayModeLabel(option), option, current);
            string fullscreen = PlayerDisplay.Borderless(desktop.Width, desktop.Height);
            AddDisplayOption(display, "無邊框全螢幕", fullscreen, current);
            // At most one disabled status line is added: a one-time recovery launch, an adapted
            // size with the original kept, or the size that safe mode will pick.
            if (configured == "recover 800 600") display.Items.Add(new MenuItem { Header = "下次以 800 × 600 安全視窗啟動（一次）", IsCheckable = true, IsChecked = true, IsEnabled = false });
            else if (configuredAdapted) display.Items.Add(new MenuItem { IsEnabled = false, Header = "這個螢幕放不下" + DisplayModeLabel(configured) + "。\n這次啟動會使用" + DisplayModeLabel(configuredResolved) + "，原設定已保留。" });
            else if (configured == "safe 0 0") display.Items.Add(new MenuItem { IsEnabled = false, Header = "這次啟動會使用" + DisplayModeLabel(configuredResolved) + "。" });
            menu.Items.Add(display); MenuItem reset = new MenuItem { Header = "還原顯示設定" }; reset.Click += delegate {
                try { InstalledGame.ResetDisplayMode(); feedback.Text = "下次將以 800 × 600 安全視窗啟動。"; }
                catch { feedback.Text = "無法還原顯示設定，請檢查安裝資料夾的寫入權限。"; } }; menu.Items.Add(reset);
            menu.Items.Add(CreateDiagnosticsExportItem(DiagnosticsExport.ExportToDesktop));
            // The clear item appears only when a credential store exists. Forget(true) also
            // empties the editors.
            if (saved != null) { MenuItem clear = new MenuItem { Header = "清除記住的帳密" }; clear.Click += delegate { Forget(true); }; menu.Items.Add(clear); }
            MenuItem repair = new MenuItem { Header = "修復遊戲" }; repair.Click += async delegate { await RepairGame(); }; menu.Items.Add(repair);
            MenuItem folder = new MenuItem { Header = "開啟安裝資料夾" }; folder.Click += delegate { try { InstalledGame.OpenInstallationFolder(); } catch (Exception) { feedback.Text = "無法開啟安裝資料夾。"; } }; menu.Items.Add(folder);
            menu.IsOpen = true;
        }
        /// <summary>
        /// Needs at least three space-separated parts, or indexing p[2] throws. For example,
        /// "windowed 1280 720" becomes "視窗 1280 × 720".
        /// </summary>
        static string DisplayModeLabel(string mode) { string[] p = mode.Split(' '); string size = p[1] + " × " + p[2];
            return PlayerDisplay.IsBorderless(mode) ? "無邊框全螢幕（" + size + "）" : "視窗 " + size; }
        /// <summary>
        /// An item is checked only when value matches current exactly as a string. Clicking saves
        /// the mode for the next launch.
        /// </summary>
        void AddDisplayOption(MenuItem menu, string label, string value, string current) {
            MenuItem item = new MenuItem { Header = label, IsCheckable = true, IsChecked = current == value };
            item.Click += delegate {
                try { InstalledGame.SaveDisplayMode(value);
                    // While the repair button is visible, the feedback text is left as it is and
                    // the save happens silently.
                    if (repairButton.Visibility != Visibility.Visible) feedback.Text = "下次啟動遊戲將使用" + label + "。";
                } catch { if (repairButton.Visibility != Visibility.Visible) feedback.Text = "未能儲存顯示設定。"; }
            };
            menu.Items.Add(item);
        }
        void ShowRepairProgress(string update) {
            if (!repairing) return; int percent;
            int separator = string.IsNullOrEmpty(update) ? -1 : update.LastIndexOf('\u3000');
            if (separator >= 0 && update.EndsWith("%", StringComparison.Ordinal) && int.TryParse(update.Substring(separator + 1, update.Length - separator - 2),
                NumberStyles.None, CultureInfo.InvariantCulture, out percent) && percent >= 0 && percent <= 100) {
                repairProgress.IsIndeterminate = false; repairProgress.Value = percent; feedback.Text = update;
            } else { repairProgress.IsIndeterminate = true; feedback.Text = "正在修復…"; }
        }
        /// <summary>
        /// Frozen brushes are immutable and can be shared; the cast assumes a solid color string
        /// such as "#AA2228".
        /// </summary>
        static Brush ColorBrush(string color) { var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color); brush.Freeze(); return brush; }
        /// <summary>
        /// Nothing is created when url is null or empty. The shell opens the url with its default
        /// handler, and the using block only releases the returned Process handle.
        /// </summary>
        void AccountLink(string title, string url, double x, double width) {
            if (string.IsNullOrEmpty(url)) { return; }
            Button link = ButtonAt(title, x, 371, width, 28, Field, Pale, 12, 3, false); NameControl(link, title);
            link.Click += delegate { try { using (Process p = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { } } catch { feedback.Text = "無法開啟網頁，請檢查預設瀏覽器。"; } };
        }
        /// <summary>
        /// Unlike AccountLink this always creates the button, and the url is shown as a tooltip.
        /// </summary>
        void WebsiteLink(string title, string url, double x, double width) {
            Button link = ButtonAt(title + " ↗", x, 368, width, 25, Panel, Pale, 12, 2, false); NameControl(link, "在預設瀏覽器開啟" + title); link.ToolTip = url;
            link.Click += delegate { try { using (Process p = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { } } catch (Exception) { feedback.Text = "無法開啟預設瀏覽器。請檢查瀏覽器設定。"; } };
        }
        static BitmapSource LoadArt(string name) {
            // Assets are looked up next to the assembly. The base directory is used when
            // Assembly.Location is empty.
            string dll = typeof(PreviewWindow).Assembly.Location; string root = string.IsNullOrEmpty(dll) ? AppDomain.CurrentDomain.BaseDirectory : Path.GetDirectoryName(dll);
            string path = Path.Combine(root, "assets", name); if (!File.Exists(path)) return null;
            // OnLoad decodes the whole stream during EndInit, so the image stays valid after the
            // file stream closes. Missing, unreadable or undecodable files give null.
            try { using (FileStream stream = File.OpenRead(path)) { BitmapImage image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze(); return image; } } catch (IOException) { return null; } catch (NotSupportedException) { return null; }
        }
        static void NameControl(DependencyObject control, string name) { AutomationProperties.SetName(control, name); }
        void Add(UIElement element, double left, double top) { Canvas.SetLeft(element, left); Canvas.SetTop(element, top); board.Children.Add(element); }
        void Rect(double x, double y, double w, double h, Brush brush) { Add(new Border { Width = w, Height = h, Background = brush }, x, y); }
        /// <summary>
        /// A corner radius equal to the full size exceeds half the side, which rounds the square
        /// border into a circle.
        /// </summary>
        void Circle(double x, double y, double size, Brush brush) { Add(new Border { Width = size, Height = size, Background = brush, CornerRadius = new CornerRadius(size) }, x, y); }
        /// <summary>
        /// Without a bitmap, a bold glyph at 72% of the box size is drawn as the logo.
        /// </summary>
        void Logo(BitmapSource logo, double x, double y, double size) { if (logo != null) Add(new Image { Source = logo, Width = size, Height = size, Stretch = System.Windows.Media.Stretch.Uniform, IsHitTestVisible = false }, x, y); else Text("亂", x, y, size, size * 0.72, Pale, true); }
        TextBlock Text(string value, double x, double y, double w, double size, Brush brush, bool bold) { TextBlock block = new TextBlock { Text = value, Width = w, FontSize = size, Foreground = brush, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal }; Add(block, x, y); return block; }
        /// <summary>
        /// Replaces the default button chrome with a Border named "frame", which is template-bound
        /// to the button's background, border brush and thickness, and every trigger below targets
        /// it. Fill is compared by reference to Red, which picks the darker red hover and press
        /// shades. Because press is added after hover, its setter wins while both triggers are
        /// active.
        /// </summary>
        Button ButtonAt(string label, double x, double y, double w, double h, Brush fill, Brush ink, double size, double radius, bool outlined) {
            Button button = new Button { Content = label, Width = w, Height = h, FontSize = size, Foreground = ink, Background = fill, Cursor = Cursors.Hand,
                BorderThickness = new Thickness(outlined ? 1 : 0), BorderBrush = outlined ? Line : Brushes.Transparent };
            ControlTemplate template = new ControlTemplate(typeof(Button)); FrameworkElementFactory frame = new FrameworkElementFactory(typeof(Border), "frame");
            frame.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            frame.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            frame.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter)); content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center); frame.AppendChild(content); template.VisualTree = frame;
            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true }; hover.Setters.Add(new Setter(Border.BackgroundProperty, fill == Red ? ColorBrush("#AA2228") : ColorBrush("#30445C"), "frame")); template.Triggers.Add(hover);
            Trigger press = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true }; press.Setters.Add(new Setter(Border.BackgroundProperty, fill == Red ? ColorBrush("#901B21") : Bar, "frame")); template.Triggers.Add(press);
            // Keyboard focus draws a 1-pixel Pale outline even on buttons created without an
            // outline.
            Trigger keyboard = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true }; keyboard.Setters.Add(new Setter(Border.BorderBrushProperty, Pale, "frame")); keyboard.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1), "frame")); template.Triggers.Add(keyboard);
            Trigger disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false }; disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.65, "frame")); template.Triggers.Add(disabled);
            button.Template = template; Add(button, x, y); return button;
        }
        /// <summary>
        /// Lays out a 281×35 field at x 650. The left margin of 32 keeps text clear of the icon
        /// glyph.
        /// </summary>
        void BuildField(CredentialEdit editor, string title, string glyph, double y) {
            Grid grid = new Grid { Width = 281, Height = 35 }; Border box = new Border { Background = Field, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5) };
            grid.Children.Add(box); grid.Children.Add(new TextBlock { Text = glyph, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 13, Foreground = Muted, Margin = new Thickness(12,0,0,0), IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center });
            // Only the password editor gets the reveal button. Its right margin of 39 keeps text
            // out from under the 32-wide button and its 3-pixel margin.
            bool showButton = editor == password; editor.Margin = new Thickness(32,6,showButton ? 39 : 7,5); NameControl(editor, title); grid.Children.Add(editor);
            // The eye starts disabled and is not focusable or a tab stop. Its enabled state is
            // recomputed whenever the editor's enabled state or reveal availability changes.
            if (showButton) { Button eye = new Button { Content = "\uE890", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 16, Width = 32, Height = 28, Margin = new Thickness(0,0,3,0), HorizontalAlignment = HorizontalAlignment.Right, Background = Field, Foreground = Pale, BorderThickness = new Thickness(0), Focusable = false, IsTabStop = false, IsEnabled = false, ToolTip = "按住顯示密碼，放開即隱藏" }; NameControl(eye, "按住顯示密碼");
                eye.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) {
                    // Marking the press handled stops normal button handling. Revealing needs both
                    // CanReveal and a successful mouse capture.
                    e.Handled = true; if (editor.CanReveal && eye.CaptureMouse()) editor.SetRevealed(true); };
                eye.PreviewMouseLeftButtonUp += delegate(object sender, MouseButtonEventArgs e) {
                    e.Handled = true; editor.SetRevealed(false); eye.ReleaseMouseCapture(); };
                // Losing capture, for example to another window, hides the password even without a
                // button release.
                eye.LostMouseCapture += delegate { editor.SetRevealed(false); };
                editor.RevealAvailabilityChanged += delegate { eye.IsEnabled = editor.IsEnabled && editor.CanReveal; };
                editor.IsEnabledChanged += delegate { eye.IsEnabled = editor.IsEnabled && editor.CanReveal; };
                grid.Children.Add(eye); }
            editor.GotKeyboardFocus += delegate { box.BorderBrush = Pale; }; editor.LostKeyboardFocus += delegate { box.BorderBrush = Line; }; Add(grid,650,y); }
        void BuildCheck(CheckBox check, string label, double x, double y) {
            check.Content = label; check.FontSize = 13; check.Foreground = Pale; check.Cursor = Cursors.Hand; check.VerticalContentAlignment = VerticalAlignment.Center;
            NameControl(check, label); Add(check, x, y);
        }
        /// <summary>
        /// Text and ButtonAt always add to the board, so the loop moves those controls into the
        /// card. Their Canvas coordinates then apply inside the card, which sits at y 168.
        /// </summary>
        void InstallUpdatePanel() {
            updateSummary = ButtonAt("檢查更新", 178, 367, 330, 28, Panel, Pale, 13, 4, false); NameControl(updateSummary, "更新狀態與詳細資訊");
            updateCard = new Canvas { Width = 620, Height = 188, Background = Bar, Visibility = Visibility.Collapsed }; Add(updateCard, 0, 168);
            updateTitle = Text("", 24, 12, 572, 18, Pale, true); updatePhase = Text("", 24, 114, 572, 13, Green, true);
            updateInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Pale, FontSize = 14 };
            updateScroll = new ScrollViewer { Width = 572, Height = 68, Content = updateInfo, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Add(updateScroll, 24, 42);
            updateBar = new ProgressBar { Width = 432, Height = 8, Minimum = 0, Maximum = 100, Foreground = Green, Background = Field }; NameControl(updateBar, "目前階段進度"); Add(updateBar, 24, 155);
            updateCancel = ButtonAt("取消", 478, 142, 118, 34, Field, Pale, 14, 5, true);
            updateRetry = ButtonAt("再試一次", 24, 142, 118, 34, Red, Brushes.White, 14, 5, false);
            updateFull = ButtonAt("下載完整安裝檔", 154, 142, 156, 34, Field, Pale, 14, 5, true);
            NameControl(updateCancel, "取消目前操作"); NameControl(updateRetry, "再試一次");
            NameControl(updateFull, "下載完整安裝檔");
            foreach (UIElement element in new UIElement[] { updateTitle, updateScroll, updatePhase, updateBar, updateCancel, updateRetry, updateFull }) {
                board.Children.Remove(element); updateCard.Children.Add(element); }
            updateSummary.Click += async delegate { await CheckUpdateAsync(); };
            updateRetry.Click += async delegate {
                try {
                    // The handoff retry runs only for an UP-HANDOFF pause when updates implements
                    // IDeferredLauncherUpdate. A repair that was put off or failed runs again;
                    // every other case re-checks for updates.
                    if (lastPauseReason != null && lastPauseReason.Code == "UP-HANDOFF"
                        && updates is IDeferredLauncherUpdate deferred) await RetryHandoffAsync(deferred);
                    else if (retryRepair) await RunUpdateAsync(true); else await CheckUpdateAsync();
                } catch { updatePhase.Text = "無法開啟更新頁，請稍後再試。"; }
            };
            // Ignored while an update is busy.
            updateFull.Click += delegate { if (updateBusy) return; try { updates.OpenFullDownload(); } catch { updatePhase.Text = "無法開啟下載頁，請從官網下載完整安裝檔。"; } };
            updateCancel.Click += delegate { CancelUpdate(); };
        }
        /// <summary>
        /// Busy mode shows the progress bar and cancel button and hides retry and full download;
        /// idle mode shows the reverse. The summary button stays disabled while busy or while
        /// updateCheck is set.
        /// </summary>
        void ShowUpdateCard(string title, string detail, bool expanded) {
            updateSummary.Content = title + (updateBusy ? "" : "   ·   詳細資訊"); NameControl(updateSummary, "更新狀態與詳細資訊");
            updateTitle.Text = title; updateInfo.Text = detail + "\n安裝資料夾　" + updates.InstallationRoot; updateInfo.ToolTip = updates.InstallationRoot; updateScroll.ScrollToTop(); updatePhase.Text = updateBusy ? "正在準備…" : "完整安裝檔會使用原先登記的資料夾，請確認位置。";
            updateCard.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            updateBar.Visibility = updateCancel.Visibility = updateBusy ? Visibility.Visible : Visibility.Collapsed;
            updateRetry.Visibility = updateFull.Visibility = updateBusy ? Visibility.Collapsed : Visibility.Visible;
            updateSummary.IsEnabled = !updateBusy && updateCheck == null;
        }
        /// <summary>
        /// Uses the fallback text when Message is blank. When Code is blank, the code shown in
        /// parentheses becomes "UP-" followed by Result's text.
        /// </summary>
        static string UpdateDetail(UpdateStatus s, string fallback) {
            return ((string.IsNullOrWhiteSpace(s.Message) ? fallback : s.Message) + "（" + (string.IsNullOrWhiteSpace(s.Code) ? "UP-" + s.Result : s.Code) + "）");
        }
        void ShowDeferredUpdate(UpdateStatus reason) {
            // A null reason is replaced with a synthetic UP-HANDOFF status, so the retry button
            // takes the handoff path whenever updates supports it.
            lastPauseReason = reason ?? new UpdateStatus { Result = UpdateResult.Unavailable, Code = "UP-HANDOFF" };
            string detail = UpdateDetail(lastPauseReason, "Windows 未能用一般權限開啟啟動器。請回到平常玩遊戲的桌面後再試一次。");
            ShowUpdateCard("本次暫停更新", detail, true);
            // These lines override the summary and phase text that ShowUpdateCard just set, and
            // hide the full-download button for a paused handoff.
            updateSummary.Content = "本次暫停更新   ·   再試一次"; NameControl(updateSummary, "本次暫停更新，再試一次"); updatePhase.Text = "更新已暫停。可繼續使用目前的遊戲版本。";
            updateFull.Visibility = Visibility.Collapsed;
        }
        void UpdateCurrent(string title) { updateTitle.Text = ""; updateCard.Visibility = Visibility.Collapsed; updateSummary.IsEnabled = true; updateSummary.Content = (title + "   ·   檢查更新"); NameControl(updateSummary, "更新狀態與詳細資訊"); }
        /// <summary>
        /// Sizes use decimal megabytes with a floor of 0.1. For example, 2,345,678 bytes shows as
        /// "2.3", and 50,000 bytes shows as "0.1". Zero or negative sizes give no figure at all.
        /// </summary>
        string UpdateSize() { return downloadBytes > 0 ? "有新版本，約 " + Math.Max(.1, downloadBytes / 1000000.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB" : "有新版本"; }
    }
}
