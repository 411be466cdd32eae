using System;
using System.IO;
using System.Reflection;
using System.Threading;
using GartaRio.Launcher;
using ObnoVo;
using Xunit;

namespace GartaRio.Tests
{
    /// <summary>
    /// Start-up and window load: one window per user, and the readiness report the window opens
    /// with.
    /// </summary>
    public class StartupTests
    {
        [Fact]
        public void OneLauncherOwnsTheWindowUntilItLetsGo()
        {
            using (var first = new SingleLauncher())
            {
                Assert.True(first.IsOwner);
                // Listen waits on this event and hands each signal to the window's dispatcher (WPF,
                // which Mono does not run), so the test reads the event itself.
                var recall = (EventWaitHandle)typeof(SingleLauncher).GetField("recall",
                    BindingFlags.NonPublic | BindingFlags.Instance).GetValue(first);
                Assert.False(recall.WaitOne(0));
                using (var second = new SingleLauncher())
                {
                    // AppMain's WindowInstance: a second start asks the owner forward and ends.
                    Assert.False(second.IsOwner);
                    second.Recall();
                }
                Assert.True(recall.WaitOne(TimeSpan.FromSeconds(10)));
            }
            // A handoff disposes the owner before its child starts; the child then owns the window.
            using (var child = new SingleLauncher()) Assert.True(child.IsOwner);
        }

        [Fact]
        public void LaunchStepsBecomeTheirReadinessCodes()
        {
            // InstalledGame.Inspect names the step it reached; a missing file and a changed file
            // each get their own code, file key and repair action.
            ReadinessReport missing = LaunchCheck.From(LaunchCheck.Failure(LaunchStep.OpenGame, 7,
                new FileNotFoundException("x", new System.ComponentModel.Win32Exception(2))));
            Assert.Equal("PC22", missing.Code);
            Assert.Equal(PrimaryAction.Repair, missing.Action);
            Assert.StartsWith("7|missing|", missing.FileIssueKey);
            ReadinessReport hash = LaunchCheck.From(LaunchCheck.Failure(LaunchStep.ComponentHash, 7,
                new InvalidDataException(), "data/a.dll"));
            Assert.Equal("PC30", hash.Code);
            Assert.Equal(hash.FileIssueKey, LaunchCheck.From(LaunchCheck.Failure(LaunchStep.ComponentHash, 7,
                new InvalidDataException(), "DATA\\A.dll")).FileIssueKey);
            // An operating-system cause outranks the step; the manifest's own texts map to theirs.
            Assert.Equal("PC17", LaunchCheck.From(LaunchCheck.Failure(LaunchStep.GameHash, 7,
                new IOException("busy", unchecked((int)0x80070020)))).Code);
            ReadinessReport expired = LaunchCheck.From(LaunchCheck.Failure(LaunchStep.Receipt, 7,
                new InvalidDataException("更新清單已過期。")));
            Assert.Equal("PC14", expired.Code);
            Assert.Equal(PrimaryAction.Disabled, expired.Action);
            Assert.False(expired.ShowSmallRepair);
            ReadinessReport other = LaunchCheck.From(LaunchCheck.Failure(LaunchStep.StartProcess, 7, new Exception()));
            Assert.Equal("PC21", other.Code);
            Assert.True(other.ShowSmallRepair);
            Assert.Equal(PrimaryAction.Login, ReadinessReport.Pass(7).Action);
            Assert.Null(LaunchCheck.From(new IOException()));
        }
    }
}
