using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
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
        static object Call(string name, params object[] args)
        {
            try
            {
                return typeof(Start).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        static string Temp()
        {
            string path = Path.Combine(Path.GetTempPath(), "garnetix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        static void Link(string link, string target)
        {
            using (Process ln = Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"")) ln.WaitForExit();
        }

        static BridgeRoot Root(string identity)
        {
            var root = (BridgeRoot)Activator.CreateInstance(typeof(BridgeRoot), true);
            typeof(BridgeRoot).GetProperty("Identity").SetValue(root, identity);
            return root;
        }

        [Fact]
        public void OnlyTheSupportImageGivesItsRoot()
        {
            string top = Temp();
            string root = Path.Combine(top, "Game");
            Assert.Equal(root, Call("RelativeRoot", Path.Combine(root, "App", "Support", "GarneTix.exe")));
            Assert.Equal(root, Call("RelativeRoot", Path.Combine(root, "app", "SUPPORT", "garnetix.EXE")));
            foreach (string wrong in new[]
            {
                Path.Combine(root, "App", "GarneTix.exe"),
                Path.Combine(root, "App", "Support", "亂世代啟動器.exe"),
                Path.Combine(root, "Bin", "Support", "GarneTix.exe"),
                Path.Combine(root, "App", "Tools", "GarneTix.exe")
            })
                Assert.Throws<InvalidDataException>(() => Call("RelativeRoot", wrong));
            // A link anywhere on the image's path is refused.
            Directory.CreateDirectory(Path.Combine(top, "real", "App", "Support"));
            Link(Path.Combine(top, "linked"), Path.Combine(top, "real"));
            Assert.Throws<IOException>(
                () => Call("RelativeRoot", Path.Combine(top, "linked", "App", "Support", "GarneTix.exe")));
        }

        [Fact]
        public void PresenceOfACopyOrBindingRefusesLinks()
        {
            string top = Temp();
            Assert.False((bool)Call("Exists", Path.Combine(top, "copy")));
            Assert.False((bool)Call("Exists", Path.Combine(top, "missing", "copy.bind")));
            File.WriteAllText(Path.Combine(top, "copy.bind"), "x");
            Assert.True((bool)Call("Exists", Path.Combine(top, "copy.bind")));
            Link(Path.Combine(top, "copy"), Path.GetTempPath());
            Assert.Throws<InvalidDataException>(() => Call("Exists", Path.Combine(top, "copy")));
        }

        [Fact]
        public void BindingHoldsTheFiveFieldsBindReads()
        {
            BridgeRoot src = Root("1A2B3C4D0000000000000005"), target = Root("1A2B3C4D00000000000000F0");
            string payload = new string('c', 64);
            var confirmed = new ActiveState { Sequence = 2026120904L, HighestSequence = 2026120904L,
                PayloadSha256 = payload, HighestPayloadSha256 = payload, ReleaseId = "2026120904-" + payload.Substring(0, 16) };
            BridgeSlot.ValidatePointer(confirmed);
            byte[] ticket = Encoding.UTF8.GetBytes("{\"Sequence\":7}");
            string[] parts = ((string)Call("Binding", src, target, confirmed, ticket)).Split('\n');
            Assert.Equal(new[] { "GartaRio-PC-1", src.Identity, target.Identity, confirmed.ReleaseId,
                Convert.ToBase64String(ticket) }, parts);
            Assert.True(BridgeRoot.IsSlot(parts[3]));
            Assert.Equal(confirmed.Sequence, long.Parse(parts[3].Split('-')[0], CultureInfo.InvariantCulture));
            // No ticket leaves the last of the five fields empty.
            parts = ((string)Call("Binding", src, target, confirmed, null)).Split('\n');
            Assert.Equal(5, parts.Length);
            Assert.Equal("", parts[4]);
        }

        [Fact]
        public void EveryPlayerStateFileHasABuiltInDefault()
        {
            foreach (string path in new[] { "option.ini", "data/gui/widgetprop.xml" })
            {
                Assert.True(LauncherPolicy.Mutable(path));
                Assert.NotEmpty(Defaults.Get(path));
            }
            foreach (string path in new[] { "Game.exe", "data/gui/other.xml", "OPTION.INI" })
            {
                Assert.False(LauncherPolicy.Mutable(path));
                Assert.Throws<InvalidDataException>(() => Defaults.Get(path));
            }
        }
    }
}
