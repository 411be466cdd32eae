using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace ObnoVo {
    /// <summary>
    /// One Game.exe started by this launcher. The game reads the login frame (CredentialFrame) on
    /// its standard input and writes its one-line `R492 &lt;signal&gt;` report on its standard
    /// output; the resolved display mode reaches it in its environment.
    /// </summary>
    internal sealed class OwnedGameProcess : IDisposable {
        internal const string DisplayVariable = "GARTARIO_DISPLAY_MODE";
        private readonly SafeFileHandle processHandle;

        internal Process Game { get; private set; }
        internal Stream Output { get; private set; }
        internal Stream Input { get; private set; }

        internal bool HasExited {
            get { return Game.HasExited; }
        }

        private OwnedGameProcess(Process game, Stream output, Stream input, SafeFileHandle processHandle) {
            Game = game;
            Output = output;
            Input = input;
            this.processHandle = processHandle;
        }

        /// <summary>
        /// Without a token the game starts as this process's user. With the ordinary token (only
        /// while updates are paused) it starts under that token, suspended until this side holds
        /// the Process, so an early exit cannot lose it.
        /// </summary>
        internal static OwnedGameProcess Start(string exe, string arguments, string workingDirectory,
            string displayMode, SafeFileHandle ordinaryToken) {
            // Redirecting standard input and output requires UseShellExecute to be false.
            if (ordinaryToken == null) {
                ProcessStartInfo start = new ProcessStartInfo(exe, arguments) {
                    UseShellExecute = false,
                    WorkingDirectory = workingDirectory,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                // EnvironmentVariables starts out filled from this process's environment, so only
                // the display mode is added.
                start.EnvironmentVariables[DisplayVariable] = displayMode;
                Process game = Process.Start(start);
                return new OwnedGameProcess(game, game.StandardOutput.BaseStream,
                    game.StandardInput.BaseStream, null);
            }
            // Both pipes are inheritable so the child can receive the client ends. Output is read
            // here and input is written here.
            AnonymousPipeServerStream output = new AnonymousPipeServerStream(PipeDirection.In,
                HandleInheritability.Inheritable);
            AnonymousPipeServerStream input = new AnonymousPipeServerStream(PipeDirection.Out,
                HandleInheritability.Inheritable);
            // Once allocated, the block is freed in the finally on every path.
            IntPtr environment = Marshal.StringToHGlobalUni(EnvironmentBlock(displayMode));
            ProcessInfo info = new ProcessInfo();
            bool started = false;
            try {
                // Error is left zero, so only standard input and output are wired to the pipes.
                StartupInfo startup = new StartupInfo {
                    Size = Marshal.SizeOf(typeof(StartupInfo)),
                    // STARTF_USESTDHANDLES
                    Flags = 0x100,
                    Input = input.ClientSafePipeHandle.DangerousGetHandle(),
                    Output = output.ClientSafePipeHandle.DangerousGetHandle()
                };
                // The path is quoted so spaces in it stay in the first argument.
                // CreateProcessAsUser may write into the command buffer, so it is a StringBuilder
                // rather than a string.
                StringBuilder command = new StringBuilder("\"" + exe + "\" " + arguments);
                // CREATE_SUSPENDED | CREATE_UNICODE_ENVIRONMENT; the pipe ends are inherited.
                if (!CreateProcessAsUser(ordinaryToken, exe, command, IntPtr.Zero, IntPtr.Zero, true,
                    0x4 | 0x400, environment, workingDirectory, ref startup, out info))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                started = true;
                // The child holds its own copies now; closing ours lets the output end when it
                // exits.
                output.DisposeLocalCopyOfClientHandle();
                input.DisposeLocalCopyOfClientHandle();
                // The game is still suspended here, so it cannot have exited yet. The open process
                // handle keeps this pid from being reused.
                Process game = Process.GetProcessById(info.Pid);
                // ResumeThread returns 0xFFFFFFFF on failure.
                if (ResumeThread(info.Thread) == uint.MaxValue) {
                    game.Dispose();
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return new OwnedGameProcess(game, output, input, new SafeFileHandle(info.Process, true));
            } catch {
                // Before CreateProcessAsUser succeeds, info holds no handles. After it succeeds, a
                // failure terminates the child so no suspended game is left behind.
                if (started) {
                    TerminateProcess(info.Process, 1);
                    CloseHandle(info.Process);
                }
                output.Dispose();
                input.Dispose();
                throw;
            } finally {
                // The thread handle is needed only for ResumeThread. Once the child exists, it is
                // closed on every path.
                if (started) CloseHandle(info.Thread);
                Marshal.FreeHGlobal(environment);
            }
        }

        /// <summary>
        /// This process's environment plus the display mode, sorted by name as Windows expects.
        /// </summary>
        private static string EnvironmentBlock(string displayMode) {
            // Names that differ only in case collapse into one entry. DisplayVariable always
            // overrides any inherited value of that name.
            SortedDictionary<string, string> values
                = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DictionaryEntry value in Environment.GetEnvironmentVariables())
                values[(string)value.Key] = (string)value.Value;
            values[DisplayVariable] = displayMode;
            StringBuilder block = new StringBuilder();
            foreach (KeyValuePair<string, string> value in values)
                block.Append(value.Key).Append('=').Append(value.Value).Append('\0');
            // Each entry ends in NUL and one more NUL ends the block, for example "A=1\0B=2\0\0".
            return block.Append('\0').ToString();
        }

        /// <summary>
        /// Cancelling makes the await throw. The handler is detached either way.
        /// </summary>
        internal async Task WaitForExit(CancellationToken cancel) {
            TaskCompletionSource<bool> exited = new TaskCompletionSource<bool>();
            EventHandler handler = delegate { exited.TrySetResult(true); };
            Game.Exited += handler;
            try {
                Game.EnableRaisingEvents = true;
                // An exit before the handler was attached raises nothing, hence this check.
                if (Game.HasExited) exited.TrySetResult(true);
                using (cancel.Register(delegate { exited.TrySetCanceled(); }))
                    await exited.Task.ConfigureAwait(false);
            } finally {
                Game.Exited -= handler;
            }
        }

        /// <summary>
        /// Closing Input ends the game's standard input.
        /// </summary>
        public void Dispose() {
            Input.Dispose();
            Output.Dispose();
            Game.Dispose();
            if (processHandle != null) processHandle.Dispose();
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUser(SafeFileHandle token, string app, StringBuilder command,
            IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment,
            string cwd, ref StartupInfo startup, out ProcessInfo child);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint ResumeThread(IntPtr thread);
        [DllImport("kernel32.dll")]
        private static extern bool TerminateProcess(IntPtr process, uint code);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// These layouts mirror PROCESS_INFORMATION and STARTUPINFOW. Field order and types must
        /// not change.
        /// </summary>
        private struct ProcessInfo { internal IntPtr Process, Thread; internal int Pid, Tid; }
        private struct StartupInfo {
            internal int Size; internal IntPtr Reserved, Desktop, Title;
            internal int X, Y, XSize, YSize, XChars, YChars, Fill, Flags; internal short Show, ReservedSize;
            internal IntPtr ReservedBytes, Input, Output, Error;
        }
    }
}
