using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GartaRio.Launcher;
using ObnoVo;
using Xunit;

namespace GartaRio.Tests
{
    /// <summary>
    /// The route monitor: tracked game sessions whose line keeps failing move to a working line.
    /// </summary>
    public class RouteTests
    {
        // Lines A and B never answer, C answers in 5 ms; every sample and release is logged.
        sealed class Lines : ICurrentPlayerLines
        {
            internal readonly List<string> Log = new List<string>();
            public IReadOnlyList<GameRoute> Granted
            {
                get { return new[] { "A", "B", "C" }.Select(id => new GameRoute { Id = id }).ToArray(); }
            }
            public CancellationToken Invalidated { get { return CancellationToken.None; } }
            public Task<TimeSpan?> MeasureGameConnectAsync(string code, CancellationToken cancel)
            {
                lock (Log) Log.Add(code);
                return Task.FromResult(code == "C" ? TimeSpan.FromMilliseconds(5) : (TimeSpan?)null);
            }
        }

        // The first login after a release is refused; the next one lands on the line asked for.
        sealed class Session : IRouteRecoverySession
        {
            readonly Lines lines;
            int logins;
            internal Session(Lines lines, string code) { this.lines = lines; CurrentCode = code; }
            public string CurrentCode { get; private set; }
            public CancellationToken Ended { get { return CancellationToken.None; } }
            public Task<bool> ReleaseLostGameAsync(CancellationToken cancel)
            {
                lock (lines.Log) lines.Log.Add("release");
                return Task.FromResult(true);
            }
            public Task<LoginResult> LoginAgainAsync(string code, CancellationToken cancel)
            {
                if (++logins == 1) return Task.FromResult(LoginResult.Unavailable);
                CurrentCode = code;
                return Task.FromResult(LoginResult.Online);
            }
        }

        [Fact]
        public async Task LostSessionsRetryOntoTheWorkingLine()
        {
            var lines = new Lines();
            var monitor = new AssignedRouteMonitor(lines, System.IO.Path.GetTempPath(), TimeSpan.FromMilliseconds(1),
                TimeSpan.FromSeconds(10), new[] { TimeSpan.FromMilliseconds(1) }, 1000);
            var results = new List<LoginResult>();
            var done = new TaskCompletionSource<bool>();
            Session[] sessions = { new Session(lines, "A"), new Session(lines, "B") };
            bool tracked = false;
            // PreviewWindow tracks a game once it runs on a measured line.
            monitor.Changed += delegate
            {
                if (tracked || monitor.Snapshot == null) return;
                tracked = true;
                foreach (Session s in sessions) monitor.Track(s);
            };
            monitor.RecoveryFinished += delegate(LoginResult result)
            {
                lock (results) { results.Add(result); if (results.Count == 2) done.TrySetResult(true); }
            };
            Task run = monitor.RunAsync();
            await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(20)));
            monitor.Stop();
            await run;
            // Both sessions come back online on C after the refused first login.
            Assert.Equal(new[] { LoginResult.Online, LoginResult.Online }, results.ToArray());
            Assert.All(sessions, s => Assert.Equal("C", s.CurrentCode));
            // The round that found A and B lost sampled them once; only C was then confirmed.
            List<string> before = lines.Log.GetRange(0, lines.Log.IndexOf("release"));
            Assert.Equal(new[] { "A", "B", "C", "C", "C" }, before.Skip(before.Count - 5));
        }
    }
}
