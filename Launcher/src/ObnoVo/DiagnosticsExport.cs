using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace ObnoVo {
    /// <summary>
    /// Options menu "匯出診斷": packs the latest failure report that ReadinessReport.Record keeps
    /// under the local application data folder into one ZIP on the player's Desktop, for the
    /// player to send to support.
    /// </summary>
    internal static class DiagnosticsExport {
        internal static string ExportToDesktop() {
            return ExportTo(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        }

        /// <summary>
        /// Returns the ZIP's path, or an empty string when no report was ever recorded. An existing
        /// file of the same name is never overwritten, and a ZIP left half-written is removed.
        /// </summary>
        internal static string ExportTo(string local, string desktop) {
            string source = Path.Combine(local, "GartaRio", "LauncherDiagnostics", "latest.txt");
            byte[] report;
            try { report = File.ReadAllBytes(source); }
            catch (FileNotFoundException) { return ""; }
            catch (DirectoryNotFoundException) { return ""; }
            if (report.Length == 0) return "";
            string path = Path.Combine(desktop, "亂世代診斷-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip");
            bool created = false;
            try {
                using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    created = true;
                    using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
                    using (Stream entry = zip.CreateEntry("latest.txt").Open()) entry.Write(report, 0, report.Length);
                }
            }
            catch {
                // Only a ZIP this call created is removed; an existing file of that name is kept.
                if (created) File.Delete(path);
                throw;
            }
            return path;
        }
    }
}
