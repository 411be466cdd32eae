/*
 * Starts the installed launcher from the slot the boot journal selects, then uses its exit code to
 * decide whether to relaunch, fall back to the last confirmed slot, or stop. Every step that reads
 * or changes boot state first takes the journal through Acquire. The journal is released before
 * waiting on the child process, so it is held only while a slot is chosen, opened and started.
 * Start and Run both open the confirmed slot before calling SaveBoot, so a slot that cannot be
 * opened leaves the saved state unchanged. Notice runs inside a started slot to check that it is
 * the confirmed one and to pick a warning text.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace GartaRio.Launcher
{
    static class BridgeEntry
    {
        internal const string ChildFlag = "--installed-slot";
        /// <summary>
        /// Exit code a launcher returns to ask for a relaunch; Run treats it as a restart only when
        /// the process came from the confirmed slot.
        /// </summary>
        internal const int Restart = 72;

        /// <summary>
        /// Opening the journal is retried every 50 ms while it fails with Win32 error 32 (sharing
        /// violation), for about 3 seconds at most; any other error, or a sharing violation after
        /// 3000 ms, is rethrown.
        /// </summary>
        internal static BridgeJournal Acquire(BridgeRoot root)
        {
            Stopwatch wait = Stopwatch.StartNew();
            while (true)
            {
                try { return new BridgeJournal(root); }
                catch (IOException error)
                {
                    Win32Exception native = error.InnerException as Win32Exception;
                    if (native == null || native.NativeErrorCode != 32 || wait.ElapsedMilliseconds >= 3000) throw;
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the pointer is unreadable (serialization or data
        /// error) or missing (Win32 error 2, file not found), so callers can fall back; other IO
        /// errors still propagate.
        /// </summary>
        private static ActiveState ReadPointer(BridgeRoot root, bool previous)
        {
            try { return BridgeSlot.Pointer(root, previous); }
            catch (System.Runtime.Serialization.SerializationException) { return null; }
            catch (InvalidDataException) { return null; }
            catch (IOException error)
            {
                Win32Exception native = error.InnerException as Win32Exception;
                if (native != null && native.NativeErrorCode == 2) return null;
                throw;
            }
        }

        internal static ActiveState Select(BridgeRoot root, BridgeBoot state, out ActiveState active)
        {
            active = ReadPointer(root, false);
            // The previous pointer is read only when the active one is missing or corrupt; with a
            // readable active pointer the second argument is null.
            return state.Select(active, active == null ? ReadPointer(root, true) : null);
        }

        /// <summary>
        /// Decides whether a start failure means the slot image is unusable: Win32 codes 2 and 3
        /// (file or path not found), 193 and 216 (not a valid or matching executable), or a data,
        /// serialization or format error.
        /// </summary>
        private static bool InvalidImage(Exception error)
        {
            int native = NativeCode(error);
            if (native == 2 || native == 3 || native == 193 || native == 216) return true;
            return error is InvalidDataException || error is System.Runtime.Serialization.SerializationException || error is FormatException;
        }

        /// <summary>
        /// Walks the inner-exception chain and returns the first Win32 code found, either from a
        /// Win32Exception or from an HRESULT of the form 0x8007xxxx, whose low 16 bits are the
        /// code; 0x80070002 gives 2. Returns 0 if neither appears.
        /// </summary>
        private static int NativeCode(Exception error)
        {
            for (Exception value = error; value != null; value = value.InnerException)
            {
                Win32Exception native = value as Win32Exception;
                if (native != null) return native.NativeErrorCode;
                if ((value.HResult & unchecked((int)0xffff0000)) == unchecked((int)0x80070000)) return value.HResult & 0xffff;
            }
            return 0;
        }

        private static System.Diagnostics.Process Start(BridgeRoot root, BridgeSignatures signatures, BridgeJournal journal, out ActiveState launched)
        {
            BridgeBoot state = journal.Boot();
            launched = Select(root, state, out _);
            try { using (BridgeSlot slot = BridgeSlot.Open(root, launched, signatures)) return slot.StartLauncher(); }
            catch (Exception error)
            {
                // Only an image failure that state.Failed accepts falls through to the confirmed
                // slot; anything else, including Failed returning false, is rethrown.
                if (!InvalidImage(error) || !state.Failed(launched, true, 0)) throw;
            }
            launched = state.Confirmed;
            using (BridgeSlot fallback = BridgeSlot.Open(root, launched, signatures))
            {
                // Saved only after the fallback slot has opened, so a fallback that also fails to
                // open leaves the journal as it was.
                journal.SaveBoot(state);
                return fallback.StartLauncher();
            }
        }

        internal static int Run(BridgeRoot root, BridgeSignatures signatures)
        {
            // A restart request, or a failure that leaves Failures at 2 or more, goes round again;
            // after three passes the loop gives up with an error.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                ActiveState launched;
                System.Diagnostics.Process process;
                // The journal is disposed as soon as the process is started, so it is not held
                // while the launcher runs.
                using (BridgeJournal first = Acquire(root)) process = Start(root, signatures, first, out launched);
                int exit;
                using (process)
                {
                    process.WaitForExit();
                    exit = process.ExitCode;
                }
                if (exit == 0) return 0;
                using (BridgeJournal recovery = Acquire(root))
                {
                    BridgeBoot state = recovery.Boot();
                    if (exit == Restart && BridgeBoot.Same(launched, state.Confirmed)) continue;
                    // If state.Failed does not record this exit as a failure, the child's exit
                    // code is returned as is.
                    if (!state.Failed(launched, false, exit)) return exit;
                    // Opening the confirmed slot checks it before the failure is saved; the slot
                    // is disposed right after.
                    using (BridgeSlot.Open(root, state.Confirmed, signatures)) recovery.SaveBoot(state);
                    // Fewer than two recorded failures ends the run with the child's exit code;
                    // from two on, the loop tries another start.
                    if (state.Failures < 2) return exit;
                }
            }
            throw new IOException("啟動器連續重開，請重新開啟捷徑。");
        }

        /// <summary>
        /// Throws unless the running slot is the one the root names and the journal has confirmed
        /// it with a matching pointer, then returns a user warning, or null when there is nothing
        /// to report.
        /// </summary>
        internal static string Notice(BridgeRoot root, BridgeSlot running)
        {
            if (root.Slot != running.Id) throw new InvalidDataException("啟動中的版本不符。");
            using (BridgeJournal journal = Acquire(root))
            {
                BridgeBoot state = journal.Boot();
                ActiveState active;
                ActiveState launched = Select(root, state, out active);
                running.ValidateNamespace();
                if (!BridgeBoot.Same(launched, state.Confirmed) || !BridgeBoot.Same(launched, BridgeBoot.Pointer(running.Release)))
                    throw new InvalidDataException("新版尚未通過本機自檢。");
                // The failure message takes precedence over the corrupt-pointer message; active is
                // null only when ReadPointer could not read the current pointer.
                if (state.Failures >= 2) return "新版未能啟動，目前使用上一版（U-START）。請再試一次或下載完整安裝檔。";
                if (active == null) return "現用版本紀錄損壞，已開啟上次確認的版本（U-STATE）。請使用修復。";
                return null;
            }
        }
    }
}
