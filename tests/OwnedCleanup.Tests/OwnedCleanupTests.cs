/*
 * Tests of the ownership rules behind OwnedCleanup, reached mostly by reflection through Call,
 * which rethrows the inner exception so Assert.Throws sees its real type. One test runs the
 * helper's entry point with argument forms it must refuse with exit code 20 while leaving the disk
 * untouched. Others check how Catalog.Matches claims release ids, how Inventory maps files and
 * parent folders, how ValidMutable judges player files by their content, and how BridgeState reads
 * a pointer. The last test fills a private catalog list by reflection and checks how CheckPointer
 * matches a pointer against it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Text;
using GartaRio.Launcher;
using GartaRio.Removal;
using Xunit;

namespace GartaRio.Tests
{
    /// <summary>
    /// The rules OwnedCleanup rests on. The modes themselves open every file through LockedTree
    /// (kernel32), so they are followed by reading; what decides ownership is tested here.
    /// </summary>
    public class OwnedCleanupTests
    {
        /// <summary>
        /// 64 hex characters, the length of a SHA-256 digest; Pointer and the repair id use its
        /// prefixes.
        /// </summary>
        const string Payload = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        /// <summary>
        /// Looks the method up by name alone, so a name with overloads would throw
        /// AmbiguousMatchException here.
        /// </summary>
        static object Call(string name, object target, params object[] args)
        {
            MethodInfo method = typeof(OwnedCleanup).GetMethod(name,
                BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            // Capture keeps the inner exception's own stack trace; the throw that follows only
            // satisfies the compiler.
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); throw; }
        }

        /// <summary>
        /// Builds a pointer in the launcher's form: sequence 12 gives ReleaseId
        /// "12-0123456789abcdef".
        /// </summary>
        static ActiveState Pointer(long sequence, string payload = Payload)
        {
            return new ActiveState { Sequence = sequence, HighestSequence = sequence, PayloadSha256 = payload,
                HighestPayloadSha256 = payload, ReleaseId = sequence + "-" + payload.Substring(0, 16) };
        }

        [Fact]
        public void EveryOtherArgumentFormOrLocationExits20BeforeTheDiskIsTouched()
        {
            string folder = Path.Combine(Path.GetTempPath(), "oc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // A lone marker file; the final assertion checks it is still the only entry.
            File.WriteAllText(Path.Combine(folder, "install.identity"), "x");
            try
            {
                var forms = new[]
                {
                    new string[0],
                    new[] { "--mode", "inspect", "--root", @"C:\Games\R", "--personal", "keep" },
                    new[] { "--root", @"C:\Games\R", "--mode", "uninstall", "--personal", "keep" },
                    new[] { "--root", @"C:\Games\R", "--mode", "remove", "--personal", "maybe" },
                    new[] { "--root", "Games\\R", "--mode", "inspect", "--personal", "keep" },
                    // A real folder that is no drive path, and not the one holding this copy of the helper.
                    new[] { "--root", folder, "--mode", "remove", "--personal", "delete" },
                };
                foreach (string[] args in forms)
                    Assert.Equal(20, (int)typeof(Catalog).Assembly.EntryPoint.Invoke(null, new object[] { args }));
                // Nothing was created or deleted in the real folder, so the refusal came before
                // any disk work.
                Assert.Equal(new[] { "install.identity" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void CatalogClaimsItsSlotAndInstallerRepairSlotsOnly()
        {
            var installed = new Catalog { Id = "12-0123456789abcdef" };
            // Repair id form: installed id, "-r-", then the first 32 characters of the payload
            // digest.
            string repair = installed.Id + "-r-" + Payload.Substring(0, 32);
            Assert.True(installed.Matches(installed.Id));
            Assert.True(installed.Matches(repair));
            // A trailing newline, upper case, one character short and another sequence are all
            // refused, so the match is exact.
            Assert.False(installed.Matches(repair + "\n"));
            Assert.False(installed.Matches(repair.ToUpperInvariant()));
            Assert.False(installed.Matches(repair.Substring(0, repair.Length - 1)));
            Assert.False(installed.Matches("13-0123456789abcdef"));
            // A launcher pair claims its own name only.
            var pair = new Catalog { Id = installed.Id, Launcher = new Catalog() };
            Assert.True(pair.Matches(installed.Id));
            // Once Launcher is set, the repair form is no longer claimed.
            Assert.False(pair.Matches(repair));
        }

        [Fact]
        public void PairInventoryEntersEveryParentAndRefusesARepeatedPath()
        {
            var files = new List<ReleaseFile>
            {
                new ReleaseFile { Path = "Game.exe", Size = 5, Sha256 = Payload },
                new ReleaseFile { Path = "data/gui/widgetprop.xml", Size = 9, Sha256 = Payload, MutablePlayerState = true },
            };
            // Inventory is static, so no instance is passed.
            var pair = (Catalog)Call("Inventory", null, files);
            Assert.True(pair.Files["data/gui/widgetprop.xml"].Personal);
            // Looked up as "game.exe", so the file keys ignore case.
            Assert.False(pair.Files["game.exe"].Personal);
            Assert.Contains("data", pair.Parents);
            // Parent folders are listed at every level and looked up in any case.
            Assert.Contains("DATA/GUI", pair.Parents);
            files.Add(new ReleaseFile { Path = "GAME.EXE", Size = 5, Sha256 = Payload });
            // "GAME.EXE" is the same path as "Game.exe" once case is ignored, so the repeat is
            // refused.
            Assert.Throws<ArgumentException>(() => Call("Inventory", null, files));
        }

        [Fact]
        public void PlayerFilesAreJudgedByShape()
        {
            string file = Path.GetTempFileName();
            Func<string, byte[], bool> valid = (name, bytes) =>
            {
                // Each sample overwrites the same temporary file, which is then opened read-only
                // for the check.
                File.WriteAllBytes(file, bytes);
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                    return (bool)Call("ValidMutable", null, name, stream);
            };
            Func<int, byte, byte[]> option = (length, first) =>
            {
                var bytes = new byte[length];
                bytes[0] = first;
                return bytes;
            };
            try
            {
                // Accepted option.ini lengths 20 and 36 are four bytes plus 16 or 32, starting
                // with 4; a length of 21, a length of 4, a first byte of 5, a length of four plus
                // 2 MiB, and empty content are refused.
                Assert.True(valid("option.ini", option(20, 4)));
                Assert.True(valid("OPTION.INI", option(36, 4)));
                Assert.False(valid("option.ini", option(21, 4)));
                Assert.False(valid("option.ini", option(4, 4)));
                Assert.False(valid("option.ini", option(20, 5)));
                Assert.False(valid("option.ini", option(2097156, 4)));
                Assert.False(valid("option.ini", new byte[0]));
                Func<string, bool> xml = text => valid("data/gui/widgetprop.xml", Encoding.UTF8.GetBytes(text));
                // Only an upper-case WIDGETPROP root with no namespace, a single root and no DTD
                // is accepted.
                Assert.True(xml("<WIDGETPROP><A b=\"1\"/></WIDGETPROP>"));
                Assert.False(xml("<WIDGETPROP xmlns=\"urn:x\"/>"));
                Assert.False(xml("<widgetprop/>"));
                Assert.False(xml("<WIDGETPROP/><A/>"));
                Assert.False(xml("<!DOCTYPE WIDGETPROP [<!ENTITY e \"x\">]><WIDGETPROP>&e;</WIDGETPROP>"));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void PointerMustBeExactlyWhatTheLauncherWrote()
        {
            byte[] wire = Json.Write(Pointer(12));
            // Bytes exactly as Json.Write produced them are accepted and give back the pointer's
            // ReleaseId.
            Assert.Equal("12-0123456789abcdef", ((ActiveState)Call("BridgeState", null, wire)).ReleaseId);
            // ReadState reads the same bytes as the three fields of State.
            Assert.Equal(12, Json.Read<State>(wire).Sequence);
            string text = Encoding.UTF8.GetString(wire);
            // Extra whitespace or an extra field changes the bytes and is refused, even though the
            // values are unchanged.
            Assert.Throws<InvalidDataException>(() => Call("BridgeState", null, Encoding.UTF8.GetBytes(text.Replace(",", ", "))));
            Assert.Throws<InvalidDataException>(() => Call("BridgeState", null, Encoding.UTF8.GetBytes(text.Replace("{", "{\"Extra\":1,"))));
            ActiveState stranger = Pointer(12);
            stranger.ReleaseId = "12-fedcba9876543210";
            // A ReleaseId that does not follow from the sequence and payload is refused.
            Assert.Throws<InvalidDataException>(() => Call("BridgeState", null, Json.Write(stranger)));
            // Truncated JSON fails inside the reader with SerializationException, not
            // InvalidDataException.
            Assert.Throws<SerializationException>(() => Call("BridgeState", null, Encoding.UTF8.GetBytes("{\"ReleaseId\":")));
        }

        [Fact]
        public void APointerMustNameASignedPairWithTheSamePayload()
        {
            // Built through the non-public constructor, then the private catalogs list is filled
            // directly without running the real loading.
            var cleanup = Activator.CreateInstance(typeof(OwnedCleanup), BindingFlags.NonPublic | BindingFlags.Instance,
                null, new object[] { null, "inspect", true }, null);
            var all = (List<Catalog>)typeof(OwnedCleanup).GetField("catalogs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cleanup);
            all.Add(new Catalog { Id = "12-0123456789abcdef", Payload = Payload });
            // A catalogued installer release is not a bridge pair.
            Assert.Throws<InvalidDataException>(() => Call("CheckPointer", cleanup, Pointer(12)));
            all[0].Launcher = new Catalog();
            Call("CheckPointer", cleanup, Pointer(12));
            // This payload shares the first 16 characters, so the ReleaseId is still
            // "12-0123456789abcdef", but the full digest differs and the pointer is refused.
            Assert.Throws<InvalidDataException>(() => Call("CheckPointer", cleanup, Pointer(12, "0123456789abcdef" + new string('1', 48))));
            // No catalog has sequence 13.
            Assert.Throws<InvalidDataException>(() => Call("CheckPointer", cleanup, Pointer(13)));
            // Two catalogs claiming one slot abort rather than pick one.
            all.Add(new Catalog { Id = "12-0123456789abcdef", Payload = Payload, Launcher = new Catalog() });
            Assert.Throws<InvalidOperationException>(() => Call("CheckPointer", cleanup, Pointer(12)));
        }
    }
}
