/*
 * Starts the selected installed slot's launcher as a child process and records boot failures in a
 * shared journal. When the chosen slot cannot open, or its launcher exits with an error, it falls
 * back to the last confirmed slot. Run drives the loop. It holds the journal only while choosing
 * and starting a slot, releases it while the child runs, then takes it again to judge the exit
 * code. Confirm runs inside the child and marks its release as working.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace GartaRio.Launcher
{
    internal static class BridgeEntry
    {
        internal const string ChildFlag = "--installed-slot";
        internal const int Restart = 72;

        internal static BridgeJournal Acquire(BridgeRoot root)
        {
            var wait = Stopwatch.StartNew();
            while (true)
            {
                try { return new BridgeJournal(root); }
                catch (IOException error)
                {
                    var win32 = error.InnerException as System.ComponentModel.Win32Exception;
                    // Only a sharing violation (native error 32) is retried, every 50 ms, for
                    // about 3 seconds; any other error, or one arriving after that time, is
                    // rethrown.
                    if (win32 == null || win32.NativeErrorCode != 32 || wait.ElapsedMilliseconds >= 3000) throw;
                    System.Threading.Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Corrupt or unreadable pointer data and a missing file (native error 2) all count as no
        /// pointer, so the caller can fall back; other I/O errors propagate.
        /// </summary>
        private static ActiveState ReadPointer(BridgeRoot root, bool previous)
        {
            try { return BridgeSlot.Pointer(root, previous); }
            catch (SerializationException) { return null; }
            catch (InvalidDataException) { return null; }
            catch (IOException error)
            {
                var win32 = error.InnerException as System.ComponentModel.Win32Exception;
                if (win32 != null && win32.NativeErrorCode == 2) return null;
                throw;
            }
        }

        internal static ActiveState Select(BridgeRoot root, BridgeBoot state, out ActiveState active)
        {
            active = ReadPointer(root, false);
            // The previous pointer is read only when the current one is absent or unreadable;
            // otherwise null is passed in its place.
            return state.Select(active, active == null ? ReadPointer(root, true) : null);
        }

        private static bool InvalidImage(Exception error)
        {
            return error is InvalidDataException || error is IOException || error is SerializationException ||
                error is CryptographicException || error is FormatException || error is System.ComponentModel.Win32Exception;
        }

        private static Process Start(BridgeRoot root, BridgeSignatures signatures, BridgeJournal journal, out ActiveState launched)
        {
            var boot = journal.Boot();
            ActiveState active;
            launched = Select(root, boot, out active);
            try
            {
                using (var slot = BridgeSlot.Open(root, launched, signatures))
                    return slot.StartLauncher();
            }
            catch (Exception error)
            {
                // An error that is not an image failure, or one for which Failed returns false,
                // propagates; otherwise control falls through to the confirmed slot.
                if (!InvalidImage(error) || !boot.Failed(launched, true, 0)) throw;
            }
            launched = boot.Confirmed;
            using (var slot = BridgeSlot.Open(root, launched, signatures))
            {
                // The fallback slot is opened before the boot record is saved, so a confirmed slot
                // that cannot open leaves the journal unchanged.
                journal.SaveBoot(boot);
                return slot.StartLauncher();
            }
        }

        internal static int Run(BridgeRoot root, BridgeSignatures signatures)
        {
            for (var pass = 0; pass < 3; pass++)
            {
                ActiveState launched;
                Process process;
                // The journal is disposed before waiting on the child, which lets the child
                // acquire it again in Confirm.
                using (var journal = Acquire(root))
                    process = Start(root, signatures, journal, out launched);
                int code;
                using (process)
                {
                    process.WaitForExit();
                    code = process.ExitCode;
                }
                if (code == 0) return 0;
                var failure = Acquire(root);
                try
                {
                    var boot = failure.Boot();
                    // Exit code 72 from the confirmed slot restarts without counting a failure;
                    // from any other slot it goes through Failed like other codes.
                    if (code == Restart && BridgeBoot.Same(launched, boot.Confirmed)) continue;
                    if (!boot.Failed(launched, false, code)) return code;
                    using (BridgeSlot.Open(root, boot.Confirmed, signatures))
                        failure.SaveBoot(boot);
                    // With two or more failures the loop starts again, this time on the confirmed
                    // slot; after three passes it throws.
                    if (boot.Failures < 2) return code;
                }
                finally { failure.Dispose(); }
            }
            throw new IOException("啟動器連續重開，請重新開啟捷徑。");
        }

        internal static string Confirm(BridgeRoot root, BridgeSlot running)
        {
            // Only the slot that the root currently names may confirm itself.
            if (root.Slot != running.Id) throw new InvalidDataException("啟動中的版本不符。");
            using (var journal = Acquire(root))
            {
                var boot = journal.Boot();
                ActiveState active;
                Select(root, boot, out active);
                running.ValidateNamespace();
                // The journal is written only when Confirm reports a change.
                if (boot.Confirm(active, BridgeBoot.Pointer(running.Release))) journal.SaveBoot(boot);
                if (boot.Failures >= 2)
                    return "新版未能啟動，目前使用上一版（U-START）。請再試一次或下載完整安裝檔。";
                return active == null ? "現用版本紀錄損壞，已開啟上次確認的版本（U-STATE）。請使用修復。" : null;
            }
        }
    }
}
