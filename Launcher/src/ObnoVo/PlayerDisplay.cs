/*
 * Manages the player's display mode, a "kind width height" string kept in display-mode.txt under
 * the installation root. Normalize maps legacy words to canonical strings and turns anything not
 * in exact canonical form into Safe, and both reading and writing go through it. Writers are
 * serialized by a named mutex and write through a temporary file. ReadDesktop measures the monitor
 * and lists the windowed sizes whose framed window fits the work area, and Desktop.Resolve fits a
 * requested mode to that list. HasGameWindow lets GameLogin confirm that the game shows a real
 * window.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;
using System.Threading;
namespace ObnoVo {
    internal static class PlayerDisplay {
        internal const string Safe = "safe 0 0";
        internal const string Original = "native 0 0";
        internal const string Recover = "recover 800 600";
        /// <summary>
        /// Candidate client sizes: Normalize accepts windowed modes only from this table, and
        /// ReadDesktop filters it by work-area size.
        /// </summary>
        static readonly int[,] sizes = new int[,] { { 1024, 768 }, { 1024, 640 }, { 1280, 720 }, { 1280, 800 }, { 1600, 900 }, { 1920, 1080 } };
        static string PreferencePath() {
            AppMain.Installation.Validate();
            return GartaRio.Launcher.SafePaths.Under(AppMain.Installation.Root, "display-mode.txt");
        }

        /// <summary>
        /// InvariantCulture keeps the digits ASCII, so the output matches the exact string
        /// comparisons in Normalize and the ASCII preference file.
        /// </summary>
        internal static string Window(int width, int height) {
            return string.Format(CultureInfo.InvariantCulture, "windowed {0} {1}", width, height);
        }
        internal static string Borderless(int width, int height) {
            return string.Format(CultureInfo.InvariantCulture, "borderless {0} {1}", width, height);
        }
        internal static bool IsBorderless(string value) {
            return value.StartsWith("borderless ", StringComparison.Ordinal);
        }
        /// <summary>
        /// Legacy bare words map to canonical values, so "windowed" becomes "windowed 1280 720" and
        /// "fullscreen" becomes "borderless 0 0".
        /// </summary>
        internal static string Normalize(string value) {
            if (value == "native" || value == Original) return Original;
            if (value == "windowed") return Window(1280, 720);
            if (value == "fullscreen") return Borderless(0, 0);
            if (value == "recover" || value == Recover) return Recover;
            for (int i = 0; i < sizes.GetLength(0); i++) {
                if (value == Window(sizes[i, 0], sizes[i, 1])) return value;
            }
            // A borderless value must reformat to the identical string, so "borderless 1920 1080"
            // passes, while "borderless 01 2" or "borderless 0 5" falls through to Safe.
            if (IsBorderless(value)) {
                string[] parts = value.Split(' ');
                int width, height;
                if (parts.Length == 3 && int.TryParse(parts[1], out width) && int.TryParse(parts[2], out height)
                    && ((width == 0 && height == 0) || (width > 0 && width <= 32768 && height > 0 && height <= 32768))
                    && value == Borderless(width, height)) {
                    return value;
                }
            }
            // Anything unrecognized, including an empty string, becomes Safe.
            return Safe;
        }
        // Only an explicit valid value may change visible video state.
        internal static string ReadMode() {
            try {
                using (FileStream file = new FileStream(PreferencePath(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    // If the file fills all 49 bytes, it is treated as too long and Safe is
                    // returned unparsed; the longest valid value, "borderless 32768 32768", is 22
                    // characters.
                    byte[] bytes = new byte[49];
                    int length = 0;
                    int read;
                    while (length < bytes.Length && (read = file.Read(bytes, length, bytes.Length - length)) > 0) length += read;
                    // Trailing CR and LF are trimmed, so a file ending in a newline still matches
                    // the canonical string.
                    return length == bytes.Length ? Safe : Normalize(Encoding.ASCII.GetString(bytes, 0, length).TrimEnd('\r', '\n'));
                }
            } catch (InvalidDataException) { return Safe; } catch (IOException) { return Safe; } catch (UnauthorizedAccessException) { return Safe; } catch (System.Security.SecurityException) { return Safe; } catch (InvalidOperationException) { return Safe; }
        }
        internal static void SaveMode(string mode) { WritePreference(mode, false); }
        /// <summary>
        /// Writes Safe only when the stored mode is still Recover; otherwise it leaves the file
        /// alone.
        /// </summary>
        internal static void FinishRecovery() { WritePreference(Safe, true); }
        static void WritePreference(string mode, bool onlyRecovery) {
            // A non-canonical mode throws before the file is touched, so the file only ever
            // receives values that Normalize returns unchanged.
            if (Normalize(mode) != mode) throw new ArgumentOutOfRangeException("mode");
            // The Local named mutex serializes writers in the same session; a wait longer than two
            // seconds throws IOException.
            using (Mutex gate = new Mutex(false, @"Local\GartaRio-DisplayPreference")) {
                // An abandoned mutex still grants ownership, so that exception is swallowed and
                // the write proceeds.
                try {
                    if (!gate.WaitOne(TimeSpan.FromSeconds(2))) throw new IOException("Display preference is in use.");
                } catch (AbandonedMutexException) { }
                try {
                    // The Recover check runs inside the lock, so a concurrent SaveMode cannot land
                    // between this check and the write.
                    if (onlyRecovery && ReadMode() != Recover) return;
                    // A unique temporary name keeps writers apart, and the file is swapped in
                    // whole by Replace or Move; finally removes the temporary file if that step
                    // failed.
                    string path = PreferencePath(), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try {
                        File.WriteAllText(temp, mode, Encoding.ASCII);
                        if (File.Exists(path)) File.Replace(temp, path, null);
                        else File.Move(temp, path);
                    } finally { if (File.Exists(temp)) File.Delete(temp); }
                }
                finally { gate.ReleaseMutex(); }
            }
        }

        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromPoint(Point point, uint fallback);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorData info);
        [DllImport("user32.dll")]
        static extern int GetSystemMetrics(int metric);
        [DllImport("user32.dll")]
        static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
        [DllImport("user32.dll")]
        static extern uint GetDpiForSystem();
        [DllImport("user32.dll")]
        static extern bool AdjustWindowRectExForDpi(ref Rect area, int style, bool menu, int extra, uint dpi);
        [DllImport("user32.dll")]
        static extern bool AdjustWindowRectEx(ref Rect area, int style, bool menu, int extra);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetClassName(IntPtr window, StringBuilder name, int length);
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")]
        static extern IntPtr GetWindow(IntPtr window, uint command);
        [DllImport("user32.dll")]
        static extern bool GetClientRect(IntPtr window, out Rect area);
        /// <summary>
        /// AppWindow is also passed as the extended style in both window-adjust calls below.
        /// </summary>
        const int AppWindow = 0x00040000;
        const int Titled = 0x02CA0000;
        internal sealed class Desktop { internal int Width, Height, WorkWidth, WorkHeight; internal uint Dpi; internal List<string> Windows = new List<string>();
            /// <summary>
            /// Sizes are added in table order, so the default is the smallest fitting windowed
            /// size, or borderless at monitor size when none fits.
            /// </summary>
            internal string DefaultMode { get { return Windows.Count > 0 ? Windows[0] : Borderless(Width, Height); } }
            /// <summary>
            /// Original and Recover pass through unchanged, and any borderless request is resized
            /// to the monitor. A 1920x1080 windowed request on a 1920x1080 screen is not in the
            /// list, since its frame exceeds the work area, so it falls back to DefaultMode.
            /// </summary>
            internal string Resolve(string requested) {
                if (requested == Original || requested == Recover) return requested;
                if (IsBorderless(requested)) return Borderless(Width, Height);
                return Windows.Contains(requested) ? requested : DefaultMode;
            } }
        // DPI awareness makes Windows report, adapt, and verify these exact values.
        internal static Desktop ReadDesktop() {
            IntPtr oldDpi = IntPtr.Zero;
            try {
                // Changes the thread's DPI awareness only for this method and restores the prior
                // context in finally; where the entry point is absent, it stays unchanged.
                try { oldDpi = SetThreadDpiAwarenessContext(new IntPtr(-4)); } catch (EntryPointNotFoundException) { }
                MonitorData monitor = new MonitorData();
                monitor.Size = Marshal.SizeOf(typeof(MonitorData));
                Desktop desktop = new Desktop();
                // If monitor info fails, the fallback sets only Width and Height; WorkWidth and
                // WorkHeight stay 0, so no windowed size fits and DefaultMode becomes borderless.
                if (GetMonitorInfo(MonitorFromPoint(new Point(), 1u), ref monitor)) {
                    desktop.Width = monitor.Screen.Right - monitor.Screen.Left;
                    desktop.Height = monitor.Screen.Bottom - monitor.Screen.Top;
                    desktop.WorkWidth = monitor.Work.Right - monitor.Work.Left;
                    desktop.WorkHeight = monitor.Work.Bottom - monitor.Work.Top;
                } else { desktop.Width = Math.Max(1, GetSystemMetrics(0)); desktop.Height = Math.Max(1, GetSystemMetrics(1)); }
                try { desktop.Dpi = GetDpiForSystem(); } catch (EntryPointNotFoundException) { }
                for (int i = 0; i < sizes.GetLength(0); i++) {
                    int width = sizes[i, 0], height = sizes[i, 1];
                    // Only 1024x640 misses the AppWindow bit, because its height is under 768.
                    int style = Titled | (width >= 1024 && height >= 768 ? AppWindow : 0);
                    Rect frame = new Rect { Right = width, Bottom = height };
                    bool adjusted = false;
                    // Prefers the DPI-aware adjustment; if it is unavailable or fails, the frame
                    // is rebuilt from the client size before the plain call.
                    if (desktop.Dpi > 0) { try { adjusted = AdjustWindowRectExForDpi(ref frame, style, false, AppWindow, desktop.Dpi); } catch (EntryPointNotFoundException) { } }
                    if (!adjusted) { frame = new Rect { Right = width, Bottom = height }; adjusted = AdjustWindowRectEx(ref frame, style, false, AppWindow); }
                    // The full framed size, client area plus borders and caption, must fit inside
                    // the work area for the mode to be offered.
                    if (adjusted && frame.Right - frame.Left <= desktop.WorkWidth && frame.Bottom - frame.Top <= desktop.WorkHeight)
                        desktop.Windows.Add(Window(width, height));
                }
                return desktop;
            } finally {
                if (oldDpi != IntPtr.Zero) SetThreadDpiAwarenessContext(oldDpi);
            }
        }

        // Ties ownership to the game process instead of accepting unrelated top-level windows.
        internal static bool HasGameWindow(Process game) {
            // Refresh makes HasExited and MainWindowHandle reflect the current process state
            // rather than cached values.
            game.Refresh();
            if (game.HasExited) return false;
            IntPtr window;
            StringBuilder name = new StringBuilder(256);
            // The window must belong to this process id, have no owner (GW_OWNER is 4), be
            // visible, have a non-empty client area and an "Afx:" class name, and the process must
            // still be alive after all these checks.
            return (window = game.MainWindowHandle) != IntPtr.Zero && GetWindowThreadProcessId(window, out uint pid) != 0 && pid == game.Id
                && GetWindow(window, 4u) == IntPtr.Zero && IsWindowVisible(window) && GetClientRect(window, out Rect client)
                && client.Right > client.Left && client.Bottom > client.Top && GetClassName(window, name, name.Capacity) > 0
                && name.ToString().StartsWith("Afx:", StringComparison.OrdinalIgnoreCase) && !game.HasExited;
        }
        [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// Size must be filled in before GetMonitorInfo, which ReadDesktop does before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct MonitorData { public int Size; public Rect Screen, Work; public uint Flags; }
    }
}
