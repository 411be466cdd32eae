using System;
using System.ComponentModel;
using System.IO;

namespace GartaRio.Launcher {
    internal sealed class UpdateSpaceException : IOException {
        private const long MB = 1048576L;

        internal UpdateSpaceException(BridgeRoot root, long? shortfall)
            : base(Describe(root, shortfall)) { }

        /// <summary>
        /// Null means the recheck itself failed, and zero means it found enough space. Otherwise
        /// the message rounds up to whole MB: 1 byte gives 1 MB and 1048577 bytes gives 2 MB.
        /// </summary>
        private static string Describe(BridgeRoot root, long? shortfall) {
            string drive = Path.GetPathRoot(root.Root).TrimEnd('\\');
            if (!shortfall.HasValue)
                return "安裝磁碟 " + drive + " 寫入時空間不足，目前無法計算差額。請移走該磁碟上不需要的檔案，再按「再試一次」重新計算。";
            if (shortfall.Value == 0)
                return "安裝磁碟 " + drive + " 剛才寫入時空間不足，重新計算後尚缺 0 MB，目前空間已足夠。請按「再試一次」。";
            return "安裝磁碟 " + drive + " 空間不足。依目前預檢，請再釋出至少 " +
                ((shortfall.Value - 1) / MB + 1) + " MB，再按「再試一次」。";
        }

        /// <summary>
        /// The chain of inner exceptions is walked. The two HRESULTs wrap the same Win32 disk-full
        /// codes, 112 and 39.
        /// </summary>
        internal static bool IsDiskFull(Exception error) {
            for (; error != null; error = error.InnerException) {
                Win32Exception win32 = error as Win32Exception;
                if (win32 != null && (win32.NativeErrorCode == 112 || win32.NativeErrorCode == 39)) return true;
                if (error is IOException && (error.HResult == unchecked((int)0x80070070)
                        || error.HResult == unchecked((int)0x80070027))) return true;
            }
            return false;
        }

        /// <summary>
        /// Only disk-full failures lead to a recheck, and only the recheck's outcome is reported. A
        /// positive shortfall passes on as is, a listed environment error becomes an unknown
        /// shortfall, and success becomes zero. Cancellation is checked between steps so a user
        /// cancel stays a cancellation.
        /// </summary>
        internal static void WriteStage(BridgeRoot root, Action write, Func<long> checkAgain,
                System.Threading.CancellationToken token) {
            try {
                write();
            } catch (Exception failure) {
                if (!IsDiskFull(failure)) throw;
                token.ThrowIfCancellationRequested();
                try {
                    checkAgain();
                } catch (UpdateSpaceException) {
                    throw;
                } catch (Exception checkFailure) {
                    token.ThrowIfCancellationRequested();
                    if (!(checkFailure is IOException) && !(checkFailure is InvalidDataException) &&
                            !(checkFailure is UnauthorizedAccessException) && !(checkFailure is InvalidOperationException) &&
                            !(checkFailure is System.Security.SecurityException) && !(checkFailure is Win32Exception))
                        throw;
                    throw new UpdateSpaceException(root, null);
                }
                token.ThrowIfCancellationRequested();
                throw new UpdateSpaceException(root, 0);
            }
        }
    }
}
