/*
 * Tests private checks of Start through reflection, using temporary folders. InstallRoot accepts
 * only an image at App/Support/GarneTix.exe under a root, compared without regard to case, and
 * rejects a symbolic link anywhere on the path. Exists reports whether a copy or binding path is
 * present but throws on a link. Links are made with the ln tool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using GartaRio.Launcher;
using Xunit;

namespace GartaRio.Tests
{
    /// <summary>
    /// The checks GarneTix takes before it runs the installed entry or makes and binds a personal
    /// copy. Start keeps its members private, so they are reached by name.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// GetMethod looks the member up by name alone, so the name must not be overloaded in
        /// Start.
        /// </summary>
        static object Call(string name, params object[] args)
        {
            try
            {
                return typeof(Start).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the inner exception with its own stack, so Assert.Throws sees the
                // method's real exception type rather than TargetInvocationException.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                // Capture(...).Throw() does not return. This line only closes the catch block for
                // the language's flow checks.
                throw;
            }
        }

        static string Temp()
        {
            // A new GUID for each call keeps the test folders apart.
            string path = Path.Combine(Path.GetTempPath(), "garnetix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        static void Link(string link, string target)
        {
            // Waiting for ln to exit ensures the link exists before the next step uses it.
            using (Process ln = Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"")) ln.WaitForExit();
        }

        [Fact]
        public void OnlyTheSupportImageGivesItsRoot()
        {
            string top = Temp();
            string root = Path.Combine(top, "Game");
            Assert.Equal(root, Call("InstallRoot", Path.Combine(root, "App", "Support", "GarneTix.exe")));
            // Every part differs in case, yet the same root comes back.
            Assert.Equal(root, Call("InstallRoot", Path.Combine(root, "app", "SUPPORT", "garnetix.EXE")));
            foreach (string wrong in new[]
            {
                Path.Combine(root, "App", "GarneTix.exe"),
                Path.Combine(root, "App", "Support", "亂世代啟動器.exe"),
                Path.Combine(root, "Bin", "Support", "GarneTix.exe"),
                Path.Combine(root, "App", "Tools", "GarneTix.exe")
            })
                Assert.Throws<InvalidDataException>(() => Call("InstallRoot", wrong));
            // A link anywhere on the image's path is refused.
            Directory.CreateDirectory(Path.Combine(top, "real", "App", "Support"));
            Link(Path.Combine(top, "linked"), Path.Combine(top, "real"));
            // A link gives an IOException here, not the InvalidDataException that a wrong layout
            // gives.
            Assert.Throws<IOException>(
                () => Call("InstallRoot", Path.Combine(top, "linked", "App", "Support", "GarneTix.exe")));
        }

        [Fact]
        public void PresenceOfACopyOrBindingRefusesLinks()
        {
            string top = Temp();
            Assert.False((bool)Call("Exists", Path.Combine(top, "copy")));
            // A missing parent folder gives false, not an exception.
            Assert.False((bool)Call("Exists", Path.Combine(top, "missing", "copy.bind")));
            File.WriteAllText(Path.Combine(top, "copy.bind"), "x");
            Assert.True((bool)Call("Exists", Path.Combine(top, "copy.bind")));
            Link(Path.Combine(top, "copy"), Path.GetTempPath());
            // A link is refused with InvalidDataException instead of being counted as present.
            Assert.Throws<InvalidDataException>(() => Call("Exists", Path.Combine(top, "copy")));
        }
    }
}
