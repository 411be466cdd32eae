/*
 * Reports whether the launcher may go on to login. When it may not, it names the failed check
 * code, the single action the UI should offer, and a support text with the launcher pin, active
 * sequence, code and UTC time. Failed reports can be saved to a per-user diagnostics file that
 * replaces the previous one.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using GartaRio.Launcher;

// Privacy-free failure evidence with one primary repair or support action.
namespace ObnoVo {
    internal sealed class ReadinessReport {
        /// <summary>
        /// Serializes writers of the shared diagnostics file within this process.
        /// </summary>
        private static readonly object logGate = new object();
        internal const string ProtectionHint = "檔案可能被防護軟體隔離。請查看保護記錄，確認是官方檔案後，再從設定按修復遊戲。";
        internal readonly bool Ready;
        internal readonly string Code;
        internal readonly string Message;
        internal readonly string SupportText;
        internal readonly long? ActiveSequence;
        internal readonly bool RepairSourceVerified;
        internal string FileIssueKey {
            get; private set;
        }
        /// <summary>
        /// The key joins active sequence, issue kind and a hash of the path lowercased with forward
        /// slashes, so Data\A.txt and data/a.txt share a key. With no path or no active sequence
        /// the key stays unset. Returns this instance, modified.
        /// </summary>
        internal ReadinessReport ForFileIssue(string kind, string relativePath) {
            if (!string.IsNullOrEmpty(relativePath) && ActiveSequence.HasValue)
                FileIssueKey = ActiveSequence.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + kind + "|" +
                    Hash.Bytes(Encoding.UTF8.GetBytes(relativePath.Replace('\\', '/').ToLowerInvariant()));
            return this;
        }
        internal PrimaryAction Action {
            get {
                if (Ready) return PrimaryAction.Login;
                switch (Code) {
                // These codes offer Repair only when the repair source was verified.
                case "PC04": case "PC10": case "PC14": case "PC15": case "PC39":
                    return RepairSourceVerified ? PrimaryAction.Repair : PrimaryAction.Disabled;
                case "PC12": case "PC13": case "PC19": case "PC22": case "PC23":
                case "PC24": case "PC25": case "PC26": case "PC27": case "PC28":
                case "PC29": case "PC30": case "PC32":
                    return PrimaryAction.Repair;
                default:
                    return PrimaryAction.Disabled;
                }
            }
        }
        internal bool ShowSmallRepair {
            // True for PC20 and PC21 even when ready, and for any failure whose code is not PC
            // followed by a number from 1 to 41; PC42 or X1 qualify, PC07 does not.
            get { int n; return Code == "PC20" || Code == "PC21" || !Ready && (!Code.StartsWith("PC", StringComparison.Ordinal) ||
                !int.TryParse(Code.Substring(2), out n) || n < 1 || n > 41); }
        }
        private ReadinessReport(bool ready, string code, string message, long? active, string previous,
            bool repairSourceVerified = false) {
            Ready = ready; Code = code; ActiveSequence = active;
            RepairSourceVerified = repairSourceVerified;
            // Failure messages get the code appended in full-width parentheses.
            Message = ready ? message : message + "（" + code + "）";
            SupportText = string.Format(CultureInfo.InvariantCulture, "GartaRio PC\r\nlauncher={0}\r\nactive={1}\r\ncheck={2}\r\nutc={3:yyyy-MM-ddTHH:mm:ssZ}",
                ReleasePin.Sequence, active.HasValue ? active.Value.ToString(CultureInfo.InvariantCulture) : "-", code, DateTime.UtcNow);
            // A prior readiness snapshot, when given, becomes the last line.
            if (previous != null) SupportText += "\r\nreadiness=" + previous;
        }
        internal static ReadinessReport Pass(long sequence) {
            return new ReadinessReport(true, "OK", "可登入", sequence, null);
        }
        internal static ReadinessReport Fail(string code, string message, long? active = null,
            string previous = null, bool repairSourceVerified = false) {
            return new ReadinessReport(false, code, message, active, previous, repairSourceVerified);
        }
        internal ReadinessReport Record() {
            return RecordAt(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        }
        /// <summary>
        /// Only failures are written. The text goes to a new temp file in the same folder and is
        /// flushed, then it replaces or becomes latest.txt, and any leftover temp is deleted. The
        /// listed I/O and access errors are swallowed so they never reach the caller, and the
        /// report is returned for chaining.
        /// </summary>
        internal ReadinessReport RecordAt(string local) {
            if (Ready) return this;
            lock (logGate) try {
                if (string.IsNullOrEmpty(local)) return this;
                var path = Path.Combine(local, "GartaRio", "LauncherDiagnostics", "latest.txt");
                SafePaths.CreateParent(path);
                var temp = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid().ToString("N") + ".tmp");
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    var bytes = Encoding.UTF8.GetBytes(SupportText);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                try {
                    if (File.Exists(path)) File.Replace(temp, path, null);
                    else File.Move(temp, path);
                } finally { if (File.Exists(temp)) File.Delete(temp); }
            } catch (IOException) { }
              catch (UnauthorizedAccessException) { }
              catch (System.Security.SecurityException) { }
              catch (InvalidDataException) { }
              catch (NotSupportedException) { }
            return this;
        }
    }
}
