/*
 * Covers three options: exporting diagnostics to one zip on the desktop, normalising and resolving
 * display mode strings against a desktop size, and the TCP connect timing behind the server lamp.
 * Export writes nothing while no failed report is recorded. Normalize turns modes it does not
 * accept into safe 0 0, such as 1000 by 700 or a width written with a leading zero.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GartaRio.Launcher;
using ObnoVo;
using Xunit;

namespace GartaRio.Tests
{
    /// <summary>
    /// The options menu (display mode, diagnostics export) and the server status lamp.
    /// </summary>
    public class OptionsTests
    {
        [Fact]
        public void DiagnosticsGoToTheDesktopAsOneZip()
        {
            // local is where reports are recorded and desktop is where the zip goes. Both sit
            // under one GUID folder that finally removes.
            string top = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string local = Path.Combine(top, "local"), desktop = Path.Combine(top, "desktop");
            Directory.CreateDirectory(desktop);
            try
            {
                // Nothing recorded yet, and a ready report is never recorded: nothing to export.
                Assert.Equal("", DiagnosticsExport.ExportTo(local, desktop));
                ReadinessReport.Pass(3).RecordAt(local);
                Assert.Equal("", DiagnosticsExport.ExportTo(local, desktop));
                // RecordAt returns the report, so its SupportText can be compared with the zip's
                // content.
                ReadinessReport failed = ReadinessReport.Fail("PC22", "找不到 Game.exe，請按修復。", 3).RecordAt(local);
                // ExportTo returns the zip's path, or an empty path when there is nothing to
                // export.
                string zip = DiagnosticsExport.ExportTo(local, desktop);
                Assert.Equal(desktop, Path.GetDirectoryName(zip));
                using (var archive = new ZipArchive(File.OpenRead(zip)))
                using (var reader = new StreamReader(archive.GetEntry("latest.txt").Open(), Encoding.UTF8))
                    Assert.Equal(failed.SupportText, reader.ReadToEnd());
            }
            finally { Directory.Delete(top, true); }
        }

        [Fact]
        public void DisplayModesKeepOnlyWhatFits()
        {
            Assert.Equal("native 0 0", PlayerDisplay.Normalize("native"));
            Assert.Equal("safe 0 0", PlayerDisplay.Normalize("windowed 1000 700"));
            Assert.Equal("safe 0 0", PlayerDisplay.Normalize("borderless 0800 600"));
            Assert.Equal("borderless 800 600", PlayerDisplay.Normalize("borderless 800 600"));
            // A 1366 by 768 desktop with one windowed size listed as fitting.
            var desktop = new PlayerDisplay.Desktop { Width = 1366, Height = 768 };
            desktop.Windows.Add("windowed 1024 640");
            // A size that no longer fits falls back; borderless follows the screen; the reset
            // mode is kept for one start.
            Assert.Equal("windowed 1024 640", desktop.Resolve("windowed 1920 1080"));
            Assert.Equal("borderless 1366 768", desktop.Resolve("borderless 800 600"));
            Assert.Equal("recover 800 600", desktop.Resolve("recover 800 600"));
            // safe, on a desktop with no windowed sizes listed, resolves to borderless at the
            // desktop's own 1366 by 768.
            Assert.Equal("borderless 1366 768", new PlayerDisplay.Desktop { Width = 1366, Height = 768 }.Resolve("safe 0 0"));
        }

        [Fact]
        public async System.Threading.Tasks.Task ServerLampMeasuresTheLoginEntrance()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                // While the listener runs, the connect time is measured and must fall below three
                // seconds.
                TimeSpan? open = await TcpPlayerLines.MeasureDirectAsync("localhost", port, CancellationToken.None);
                Assert.True(open.HasValue && open.Value >= TimeSpan.Zero && open.Value < TimeSpan.FromSeconds(3));
            }
            finally { listener.Stop(); }
            // Once the listener stops, nothing accepts on that port, so the result is null rather
            // than an exception. Port 0 also gives null.
            Assert.Null(await TcpPlayerLines.MeasureDirectAsync("localhost", port, CancellationToken.None));
            Assert.Null(await TcpPlayerLines.MeasureDirectAsync("localhost", 0, CancellationToken.None));
        }
    }
}
