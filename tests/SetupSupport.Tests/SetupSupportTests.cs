/*
 * Tests of what SetupSupport's entry point returns and prints, and of SetupExtract's progress
 * lines and exact-size copy. Main runs the entry point with Console.Error redirected, and
 * SetupExtract's progress is read through Console.Out. Call invokes a non-public method by
 * reflection and rethrows the inner exception with its stack trace; InstallTests uses it as well.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using GartaRio.Launcher;
using ObnoVo;
using Xunit;

namespace GartaRio.Tests
{
    /// <summary>
    /// What SetupSupport.Main prints and returns to the installer. These tests swap the console
    /// writers, so they stay in one class and never run side by side.
    /// </summary>
    public class SetupSupportTests
    {
        /// <summary>
        /// Finds the method by name only, as static or instance and non-public; target is null for
        /// static methods.
        /// </summary>
        internal static object Call(Type type, string name, object target, params object[] args)
        {
            try
            {
                return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
                    .Invoke(target, args);
            }
            catch (TargetInvocationException error)
            {
                ExceptionDispatchInfo.Capture(error.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Console.Error is restored in the finally block even when the entry point throws, and
        /// errors receives whatever it wrote.
        /// </summary>
        static int Main(out string errors, params string[] args)
        {
            TextWriter old = Console.Error;
            var writer = new StringWriter();
            Console.SetError(writer);
            try { return (int)typeof(SetupSupport).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
            finally { Console.SetError(old); errors = writer.ToString(); }
        }

        [Fact]
        public void EveryOtherArgumentFormExits2()
        {
            string errors;
            foreach (string[] args in new[] { new string[0], new[] { "--install-owned", "a", "b", "Compat" },
                new[] { "--Install-owned", "a", "b", "compat" }, new[] { "--install-owned", "a", "b", "compat", "0" },
                new[] { "--install-owned", "a", "b", "compat", "+5" } })
            {
                // Each malformed form exits with 2 and writes nothing to standard error: no
                // arguments, "Compat" with a capital letter, "--Install-owned", or a fifth
                // argument "0" or "+5".
                Assert.Equal(2, Main(out errors, args));
                Assert.Equal("", errors);
            }
        }

        [Fact]
        public void NativeCodesChooseSpaceOrInUse()
        {
            Type setup = typeof(SetupSupport);
            // The inner IOException's HResult holds 112 in its low 16 bits, so it matches the code
            // list 112, 39 but not 32, 33; the exception nested one level down is still found.
            var full = new Exception("outer", new IOException("full", unchecked((int)0x80070070)));
            Assert.True((bool)Call(setup, "NativeCode", null, full, 112, 39));
            Assert.False((bool)Call(setup, "NativeCode", null, full, 32, 33));
            var locked = new IOException("locked", new Win32Exception(33));
            // A Win32Exception inside an IOException carries its code (33) directly.
            Assert.True((bool)Call(setup, "NativeCode", null, locked, 32, 33));
            Assert.False((bool)Call(setup, "NativeCode", null, new IOException("other"), 112, 39));
            // A lower-case drive path is reported as "D:"; a UNC path gives "?" in place of a
            // drive.
            Assert.Equal("RAN623_SPACE|D:|?", Call(setup, "RetrySpace", null, @"d:\Games\GartaRio", null));
            Assert.Equal("RAN623_SPACE|?|?", Call(setup, "RetrySpace", null, @"\\server\GartaRio", (long?)5));
        }

        [Fact]
        public void ProgressLinesFollowCopyAndTreeCheck()
        {
            // Four files with sizes 100, 200, 300 and 400, 1000 bytes in total.
            var release = new VerifiedRelease { PayloadSha256 = new string('a', 64), Manifest = new ReleaseManifest
            {
                Sequence = 7, Files = new List<ReleaseFile> { new ReleaseFile { Size = 100 }, new ReleaseFile { Size = 200 },
                    new ReleaseFile { Size = 300 }, new ReleaseFile { Size = 400 } }
            } };
            var extract = new SetupExtract(null, release);
            TextWriter old = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                extract.Report(new UpdateProgress { Stage = UpdateStage.Verify, Completed = 2, Total = 4 });
                extract.Report(new UpdateProgress { Stage = UpdateStage.Verify, Completed = 9, Total = 4 });
                extract.Complete();
            }
            finally { Console.SetOut(old); }
            // Per the expected lines, 2 of 4 verified prints 500 of 1000 (half, not the 300 bytes
            // of the first two files); 9 of 4 is capped at 1000 with a count of 4 under
            // runtime_check; Complete adds the final line, and the closing newline leaves an empty
            // last element.
            Assert.Equal(new[] { "RAN005_PROGRESS|verify|500|1000|2", "RAN005_PROGRESS|runtime_check|1000|1000|4",
                "RAN005_PROGRESS|complete|1000|1000|4", "" }, writer.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None));
        }

        [Fact]
        public void ArchiveEntryCopiesExactlyItsSize()
        {
            var extract = new SetupExtract(null, new VerifiedRelease { Manifest = new ReleaseManifest
                { Files = new List<ReleaseFile> { new ReleaseFile { Size = 4 } } } });
            var output = new MemoryStream();
            // Four input bytes for a size of 4 are copied unchanged.
            Call(typeof(SetupExtract), "Copy", extract, new MemoryStream(new byte[] { 1, 2, 3, 4 }), output, 4L);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, output.ToArray());
            // A short input ends the copy with EndOfStreamException.
            Assert.Throws<EndOfStreamException>(() => Call(typeof(SetupExtract), "Copy", extract,
                new MemoryStream(new byte[] { 1, 2, 3 }), new MemoryStream(), 4L));
            // A byte past the given size is refused with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => Call(typeof(SetupExtract), "Copy", extract,
                new MemoryStream(new byte[] { 1, 2, 3, 4, 5 }), new MemoryStream(), 4L));
        }
    }
}
