/*
 * Process entry point: opens the installation root, runs BridgeEntry with a verifier built from
 * the primary and recovery policies, and turns any exception into a dialog and exit code 1.
 */
using System;
using System.Windows;

namespace ObnoVo {
    internal static class ReleasePin { internal static long Sequence { get; set; } }
    internal static class BridgeBuild {
        internal const string DownloadPage = "https://game-launcher.example/download/";
        internal static GartaRio.Launcher.BridgeSignatures Verifier() {
            // Both policies share this one route table.
            var routes = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal) { { "first-player-direct", "/app_run /windowed" } };
            return new GartaRio.Launcher.BridgeSignatures(GartaRio.Launcher.BridgeTrust.Policy(false, routes), GartaRio.Launcher.BridgeTrust.Policy(true, routes));
        }
        internal static int Failure(string location) {
            MessageBox.Show("無法確認安裝位置或版本（U-START）。\n" + location + "\n請關閉其他啟動器後重試。若仍無法啟動，請從官網下載完整安裝檔。", "亂世代", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return 1;
        }
    }

    internal static class EntryMain {
        [STAThread] private static int Main() {
            // Starts as the base directory and becomes the opened root path, so the dialog names
            // whichever location was known last.
            string location = AppDomain.CurrentDomain.BaseDirectory;
            try {
                using(GartaRio.Launcher.BridgeRoot root = GartaRio.Launcher.BridgeRoot.OpenSelf(true)) {
                    location = root.Root;
                    return GartaRio.Launcher.BridgeEntry.Run(root, BridgeBuild.Verifier());
                }
            }
            catch(Exception) { return BridgeBuild.Failure(location); }
        }
    }
}
