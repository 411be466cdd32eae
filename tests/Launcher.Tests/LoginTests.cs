/*
 * Runs the login path against a Unix shell that stands in for the game. The tests also check the
 * report parser, the field limits and byte layout of a credential frame, the remembered-login
 * store, and waiting for the game to exit. Tests that start processes return early, and so pass,
 * where the directory separator is not '/'. Tests that write files create a fresh GUID folder
 * under the temp path and delete it in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObnoVo;
using Xunit;

namespace GartaRio.Tests
{
    /// <summary>
    /// Logging in as PreviewWindow.OpenGame joins it: the fields become a CredentialFrame, the
    /// started game takes the frame on its input and GameLogin reads its R492 report. Game.exe
    /// cannot run here, so a shell script in its place speaks the game's side.
    /// </summary>
    public class LoginTests
    {
        /// <summary>
        /// Builds a read-only SecureString one character at a time, the form in which the login
        /// fields hold their text.
        /// </summary>
        static SecureString Secure(string text)
        {
            var value = new SecureString();
            foreach (char c in text) value.AppendChar(c);
            value.MakeReadOnly();
            return value;
        }

        /// <summary>
        /// A '/' separator is taken to mean a Unix system, where /bin/sh exists for the process
        /// tests.
        /// </summary>
        static bool Unix { get { return Path.DirectorySeparatorChar == '/'; } }

        static OwnedGameProcess Game(string folder, string script)
        {
            // sh -c runs the script in the given folder, so relative file names in it land there.
            // The display mode reaches the script through the environment variable it echoes.
            return OwnedGameProcess.Start("/bin/sh", "-c \"" + script + "\"", folder, "windowed 1280 720", null);
        }

        static LoginResult Login(OwnedGameProcess game, byte[] frame)
        {
            // What OpenGame does once the game has started.
            using (Stream input = game.Input) { input.Write(frame, 0, frame.Length); input.Flush(); }
            // Disposing the input stream above closes the game's stdin, which ends cat in the
            // scripts. .Result blocks until Observe has read a report or seen the process end.
            return GameLogin.Observe(game, Stopwatch.StartNew(), delegate { }, CancellationToken.None).Result;
        }

        [Fact]
        public void FrameReachesTheGameAndItsReportIsRead()
        {
            if (!Unix) return;
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                byte[] frame;
                using (SecureString name = Secure("abc"), pass = Secure("password"))
                {
                    // Validate runs before Encode, as on the login path. The frame survives as
                    // plain bytes after the secure strings are disposed.
                    CredentialFrame.Validate(name, pass);
                    frame = CredentialFrame.Encode(name, pass);
                }
                // Like the game, the script stays open after its report.
                using (OwnedGameProcess game = Game(folder, "cat > frame.bin; printf %s \\\"$" + OwnedGameProcess.DisplayVariable + "\\\" > mode.txt; printf 'R492 denied\\n'; sleep 5"))
                {
                    // The script reports denied and then sleeps, so Denied is read while the
                    // process is still running.
                    LoginResult result = Login(game, frame);
                    Assert.Equal(LoginResult.Denied, result);
                    Assert.Equal("帳號或密碼不正確，請再確認一次。", GameLogin.Describe(result));
                }
                // The saved bytes equal the frame exactly, so the pipe neither adds nor drops
                // anything.
                Assert.Equal(frame, File.ReadAllBytes(Path.Combine(folder, "frame.bin")));
                // The mode passed to Start arrives unchanged in the game's environment.
                Assert.Equal("windowed 1280 720", File.ReadAllText(Path.Combine(folder, "mode.txt")));
                // Ready counts only with the game window on screen: a game that reports it and
                // exits is a missing report, and so is one that exits silently.
                using (OwnedGameProcess game = Game(folder, "cat > /dev/null; printf 'R492 ready\\n'"))
                    Assert.Equal(LoginResult.NoReport, Login(game, frame));
                using (OwnedGameProcess game = Game(folder, "cat > /dev/null"))
                    Assert.Equal(LoginResult.NoReport, Login(game, frame));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void ReportIsOneExactLine()
        {
            // ReadResult is given the whole stream, and the cases below show that only an exact
            // first line counts.
            Func<string, LoginResult> read = delegate(string text)
            {
                return GameLogin.ReadResult(new MemoryStream(Encoding.ASCII.GetBytes(text)));
            };
            Assert.Equal(LoginResult.Ready, read("R492 ready\n"));
            // Without its trailing newline the line is incomplete.
            Assert.Equal(LoginResult.NoReport, read("R492 ready"));
            // A carriage return before the newline is not accepted.
            Assert.Equal(LoginResult.NoReport, read("R492 ready\r\n"));
            // Matching is case-sensitive and exact, so a capital letter or an extra letter both
            // fail.
            Assert.Equal(LoginResult.NoReport, read("R492 Ready\n"));
            Assert.Equal(LoginResult.NoReport, read("R492 readyy\n"));
            // Only the first line decides: an unknown report is not passed over in favour of a
            // later valid one.
            Assert.Equal(LoginResult.NoReport, read("R492 bogus\nR492 ready\n"));
            // Padding after the word is refused as well.
            Assert.Equal(LoginResult.NoReport, read("R492 ready" + new string(' ', 23) + "\n"));
            // Every result but the named ones gets the general message, Ready included.
            Assert.Equal(GameLogin.Describe(LoginResult.Maintenance), GameLogin.Describe(LoginResult.Ready));
            // A game that exits without reporting and a wait that times out get different
            // messages.
            Assert.NotEqual(GameLogin.Describe(LoginResult.NoReport), GameLogin.Describe(LoginResult.TimedOut));
        }

        [Fact]
        public void FieldsThatCannotLogInAreRefused()
        {
            Func<string, string, LoginFieldProblem?> check = delegate(string name, string pass)
            {
                // A null name passes no SecureString at all, which Validate reports as Missing.
                using (SecureString a = name == null ? null : Secure(name), p = Secure(pass))
                {
                    try { CredentialFrame.Validate(a, p); return null; }
                    catch (LoginFieldsException e) { return e.Problem; }
                }
            };
            Assert.Equal(LoginFieldProblem.Missing, check(null, "pw"));
            Assert.Equal(LoginFieldProblem.AccountTooLong, check(new string('a', 21), "pw"));
            // The limit is 20 UTF-8 bytes: 6 CJK characters fit, 7 do not.
            Assert.Null(check(new string('a', 20), "密碼密碼密碼"));
            // Each of these CJK characters takes 3 UTF-8 bytes, so six make 18 bytes and seven
            // make 21, one over the limit.
            Assert.Equal(LoginFieldProblem.PasswordTooLong, check("name", "密碼密碼密碼密"));
            // An embedded NUL, or a lone surrogate that has no UTF-8 form, makes the field
            // Invalid.
            Assert.Equal(LoginFieldProblem.Invalid, check("na\0me", "pw"));
            Assert.Equal(LoginFieldProblem.Invalid, check("name", "p\ud800w"));
            // The frame is the ASCII bytes R492, then a length byte for each field (both 3 here),
            // then the UTF-8 bytes of abc and of 密.
            using (SecureString a = Secure("abc"), p = Secure("密"))
                Assert.Equal(new byte[] { 0x52, 0x34, 0x39, 0x32, 3, 3, 0x61, 0x62, 0x63, 0xE5, 0xAF, 0x86 }, CredentialFrame.Encode(a, p));
        }

        [Fact]
        public void RememberedLoginIsRestoredAndForgotten()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string file = Path.Combine(folder, "remember-local-v1.bin");
            try
            {
                // The store is bound to one file path. Protect turns the encoded frame into its
                // stored form, and Commit writes it.
                var store = new RememberedLoginStore(file);
                using (SecureString a = Secure("abc"), p = Secure("密碼"))
                    store.Commit(store.Protect(CredentialFrame.Encode(a, p), false));
                string name = null, pass = null;
                // Read hands the restored fields to this callback. NetworkCredential only turns
                // each SecureString back into text for the asserts.
                Action<SecureString, SecureString, bool> apply = delegate(SecureString a, SecureString p, bool auto)
                {
                    name = new System.Net.NetworkCredential("", a).Password;
                    pass = new System.Net.NetworkCredential("", p).Password;
                };
                // The next start reads it through its own store.
                Assert.True(new RememberedLoginStore(file).Read(apply));
                Assert.Equal("abc", name);
                Assert.Equal("密碼", pass);
                // After Clear, Read finds nothing and returns false.
                store.Clear();
                Assert.False(store.Read(apply));
                // Three arbitrary bytes are not a stored login, so Read throws instead of
                // returning false.
                File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
                Assert.ThrowsAny<Exception>(delegate { store.Read(apply); });
                // Clear and Read still work when the whole folder is gone.
                Directory.Delete(folder, true);
                store.Clear();
                Assert.False(store.Read(apply));
            }
            finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        }

        [Fact]
        public void RunningGameIsFollowedUntilItExits()
        {
            if (!Unix) return;
            using (OwnedGameProcess game = OwnedGameProcess.Start("/bin/sh", "-c \"sleep 2\"", Path.GetTempPath(), "native 0 0", null))
            {
                // WaitForExit returns a task at once, and the two-second sleep keeps the game
                // running for the HasExited check.
                Task exit = game.WaitForExit(CancellationToken.None);
                Assert.False(game.HasExited);
                Assert.True(exit.Wait(TimeSpan.FromSeconds(20)));
                Assert.True(game.HasExited);
                // A game that has already exited is not waited for.
                Assert.True(game.WaitForExit(CancellationToken.None).Wait(TimeSpan.FromSeconds(5)));
            }
            using (OwnedGameProcess game = OwnedGameProcess.Start("/bin/sh", "-c \"sleep 30\"", Path.GetTempPath(), "native 0 0", null))
            using (var cancel = new CancellationTokenSource())
            {
                Task exit = game.WaitForExit(cancel.Token);
                cancel.Cancel();
                // Cancelling the token ends the wait as cancelled, which Wait surfaces as an
                // AggregateException. The process itself keeps running.
                Assert.Throws<AggregateException>(delegate { exit.Wait(TimeSpan.FromSeconds(5)); });
                Assert.True(exit.IsCanceled);
                // The 30-second sleep is still running after the cancelled wait, so the test ends
                // it itself.
                game.Game.Kill();
            }
        }
    }
}
