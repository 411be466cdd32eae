/*
 * Starts the installed release chosen from the boot journal, waits for it to exit, and records the
 * outcome so that a failing new release falls back to the last confirmed one. Run takes the
 * journal lock only around choosing and starting a release and around recording its exit, not
 * while the child runs, so the child can take it too when it calls Notice. Select prefers the
 * active pointer and reads the previous pointer only when the active one is unreadable. Start and
 * Run save boot state only after the confirmed slot has opened.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace GartaRio.Launcher {
    internal static class BridgeEntry {
        internal const string ChildFlag = "--installed-slot";
        /// <summary>
        /// Exit code that asks for a relaunch; Run honours it only when the exiting release is the
        /// confirmed one.
        /// </summary>
        internal const int Restart = 72;
        /// <summary>
        /// Retries for up to 3000 ms, sleeping 50 ms between tries, only while the failure is an
        /// IOException whose inner Win32 code is 32; any other error, or the same one past the
        /// limit, is rethrown.
        /// </summary>
        internal static BridgeJournal Acquire(BridgeRoot root) {
            Stopwatch limit = Stopwatch.StartNew();
            while(true) {
                try { return new BridgeJournal(root); }
                catch(IOException error) {
                    Win32Exception win32 = error.InnerException as Win32Exception;
                    if(win32 == null || win32.NativeErrorCode != 32 || limit.ElapsedMilliseconds >= 3000) throw;
                    Thread.Sleep(50);
                }
            }
        }
        /// <summary>
        /// A pointer that fails to parse, or whose read reports native code 2 on the immediate
        /// inner exception, counts as absent and yields null; other IO errors propagate.
        /// </summary>
        private static ActiveState ReadPointer(BridgeRoot root, bool previous) {
            try { return BridgeSlot.Pointer(root, previous); }
            catch(SerializationException) { return null; } catch(InvalidDataException) { return null; }
            catch(IOException error) { Win32Exception win32 = error.InnerException as Win32Exception; if(win32 != null && win32.NativeErrorCode == 2) return null; throw; }
        }
        internal static ActiveState Select(BridgeRoot root, BridgeBoot state, out ActiveState active) { active = ReadPointer(root, false); return state.Select(active, active == null ? ReadPointer(root, true) : null); }
        /// <summary>
        /// Native codes 2, 3, 193 and 216, or data, serialization and format errors, mark a release
        /// image as unusable, which is what lets Start fall back.
        /// </summary>
        private static bool InvalidImage(Exception error) {
            int code = NativeCode(error);
            if(code == 2 || code == 3 || code == 193 || code == 216) return true;
            return error is InvalidDataException || error is SerializationException || error is FormatException;
        }
        /// <summary>
        /// Walks the inner-exception chain: the first Win32Exception wins, otherwise an HResult in
        /// the 0x8007xxxx Win32 form gives its low 16 bits. Example: 0x80070002 masks to 0x80070000
        /// and yields 2. Returns 0 when nothing matches.
        /// </summary>
        private static int NativeCode(Exception error) {
            for(Exception current = error; current != null; current = current.InnerException) {
                Win32Exception win32 = current as Win32Exception;
                if(win32 != null) return win32.NativeErrorCode;
                if((current.HResult & -65536) == -2147024896) return current.HResult & 65535;
            }
            return 0;
        }
        private static Process Start(BridgeRoot root, BridgeSignatures signatures, BridgeJournal journal, out ActiveState launched) {
            BridgeBoot boot = journal.Boot(); ActiveState active;
            launched = Select(root, boot, out active);
            try { using(BridgeSlot slot = BridgeSlot.Open(root, launched, signatures)) return slot.StartLauncher(); }
            catch(Exception error) {
                // Rethrows unless the error marks a bad image and the boot state accepts the
                // failure; only then does it go on to the confirmed release.
                if(!InvalidImage(error) || !boot.Failed(launched, true, 0)) throw;
            }
            launched = boot.Confirmed;
            // The updated boot state is saved only after the confirmed slot opens, so a failed
            // open leaves the journal unchanged.
            using(BridgeSlot slot = BridgeSlot.Open(root, launched, signatures)) { journal.SaveBoot(boot); return slot.StartLauncher(); }
        }
        internal static int Run(BridgeRoot root, BridgeSignatures signatures) {
            // Three attempts at most; a restart request, or a recorded failure that brings the
            // count to two or more, moves on to the next one.
            for(int attempt = 0; attempt < 3; attempt++) {
                ActiveState launched; Process process;
                using(BridgeJournal journal = Acquire(root)) process = Start(root, signatures, journal, out launched);
                int code;
                using(process) { process.WaitForExit(); code = process.ExitCode; }
                if(code == 0) return 0;
                using(BridgeJournal journal = Acquire(root)) {
                    BridgeBoot boot = journal.Boot();
                    if(code == Restart && BridgeBoot.Same(launched, boot.Confirmed)) continue;
                    // When the boot state does not count the exit as a release failure, the
                    // child's code is passed straight through.
                    if(!boot.Failed(launched, false, code)) return code;
                    using(BridgeSlot.Open(root, boot.Confirmed, signatures)) journal.SaveBoot(boot);
                    // With fewer than two recorded failures the exit code is returned; otherwise
                    // the loop relaunches and selects from the updated state.
                    if(boot.Failures < 2) return code;
                }
            }
            throw new IOException("啟動器連續重開，請重新開啟捷徑。");
        }
        /// <summary>
        /// Called by the running release: it must match the root's slot, be both the selected and
        /// the confirmed release, and match its own pointer. Returns a user notice after a fallback
        /// or for a damaged active pointer, else null.
        /// </summary>
        internal static string Notice(BridgeRoot root, BridgeSlot running) {
            if(root.Slot != running.Id) throw new InvalidDataException("啟動中的版本不符。");
            using(BridgeJournal journal = Acquire(root)) {
                BridgeBoot boot = journal.Boot(); ActiveState active;
                ActiveState selected = Select(root, boot, out active);
                running.ValidateNamespace();
                if(!BridgeBoot.Same(selected, boot.Confirmed) || !BridgeBoot.Same(selected, BridgeBoot.Pointer(running.Release))) throw new InvalidDataException("新版尚未通過本機自檢。");
                if(boot.Failures >= 2) return "新版未能啟動，目前使用上一版（U-START）。請再試一次或下載完整安裝檔。";
                if(active == null) return "現用版本紀錄損壞，已開啟上次確認的版本（U-STATE）。請使用修復。";
                return null;
            }
        }
    }
}
