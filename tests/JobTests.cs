/*
 * Checks the import tool and the main window end to end, each job running as a child process from
 * the build output. ImportTests launches import.exe and compares its printed result with the
 * library text file. The Site fixture makes test videos with ffmpeg in a random temp folder,
 * starts youtube.py on a free loopback port, points http_proxy at it and waits until it accepts
 * connections; Dispose kills it. WindowTests reach FormMain's private controls, click Go, and pump
 * messages until the button is enabled again. Parallel runs are off because the tests share the
 * current directory, http_proxy and the library file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iTube.Tests
{
    // Each job runs from the window's build output, which this project's output copies: import.exe, transcoder/.
    public class ImportTests
    {
        internal static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        internal static readonly string Library = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "iTunes", "iTunes Library.txt");

        internal static Process Start(string file, string arguments)
        {
            // Child processes inherit the working directory, so relative names such as youtube.py
            // resolve against the build output; this is process-wide state.
            Environment.CurrentDirectory = Here;
            // Output can only be redirected when UseShellExecute is false.
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            return Process.Start(start);
        }

        static string Import(string arguments)
        {
            // As FormMain starts it.
            return Start("import.exe", arguments).StandardOutput.ReadToEnd();
        }

        [Fact]
        public void ImportAddsAnExistingFileToTheLibrary()
        {
            // GetTempFileName creates an empty file, so the path exists and is already a full
            // path.
            string file = Path.GetTempFileName();
            // The quotes keep a path with spaces as one argument, and the tool must print exactly
            // "ok" with no newline.
            Assert.Equal("ok", Import("\"" + file + "\""));
            Assert.Contains(file, File.ReadAllLines(Library));
        }

        [Fact]
        public void ImportWithoutAFileFails()
        {
            Assert.Equal("fail", Import(""));
        }
    }

    public class Site : IDisposable
    {
        readonly Process server;

        public Site()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "restricted"));
            // The wait ensures cats.flv exists before it is copied and patched below.
            ImportTests.Start("ffmpeg", "-v error -f lavfi -i testsrc=d=2:s=320x240:r=10 -f lavfi -i sine=d=2 -shortest \"" + folder + "/cats.flv\"").WaitForExit();
            File.Copy(Path.Combine(folder, "cats.flv"), Path.Combine(folder, "restricted", "adult.flv"));
            File.WriteAllText(Path.Combine(folder, "cats.txt"), "Cats: a film\n");
            File.WriteAllText(Path.Combine(folder, "broken.flv"), "not a video");
            // Its metadata gives one second, so the converter's time passes the duration it reports.
            byte[] longer = File.ReadAllBytes(Path.Combine(folder, "cats.flv"));
            // The offset skips the eight letters of "duration" and the one byte after them, so the
            // eight bytes overwrite the number stored there.
            new byte[] { 0x3F, 0xF0, 0, 0, 0, 0, 0, 0 }.CopyTo(longer, Encoding.ASCII.GetString(longer).IndexOf("duration") + 9);
            File.WriteAllBytes(Path.Combine(folder, "longer.flv"), longer);

            // Port 0 lets the system choose a free port, which is released again so the server can
            // bind it.
            var free = new TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = ImportTests.Start("python3", "youtube.py " + port + " \"" + folder + "\"");
            // Set on this process, so every job started afterwards sends its HTTP requests to the
            // local server.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
            for (int tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    public class WindowTests : IClassFixture<Site>
    {
        static Control Part(FormMain form, string name)
        {
            // A renamed field makes GetField return null and the test fails.
            return (Control)typeof(FormMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static string Go(FormMain form, string address)
        {
            Control text = Part(form, "txtURL"), go = Part(form, "btnGo"), status = Part(form, "lblStatus");
            text.Text = address;
            int window = Thread.CurrentThread.ManagedThreadId, elsewhere = 0;
            // Counts status changes made off the window thread; the assertion after the wait
            // requires none.
            EventHandler changed = delegate { if (Thread.CurrentThread.ManagedThreadId != window) elsewhere++; };
            status.TextChanged += changed;
            ((Button)go).PerformClick();
            // DoEvents runs the work posted to the window thread; after two minutes the current
            // status is returned even if the job is still running.
            for (var until = DateTime.Now.AddMinutes(2); !go.Enabled && DateTime.Now < until; Thread.Sleep(50))
            {
                Application.DoEvents();
            }
            status.TextChanged -= changed;
            Assert.Equal(0, elsewhere);
            return status.Text;
        }

        [Fact]
        public void DownloadsConvertsAndImportsThenAnAgeRestrictedVideo()
        {
            string mp4 = Path.Combine(ImportTests.Here, "Cats- a film.mp4");
            // Deleting first means the checks below see this run's output, not a leftover file.
            File.Delete(mp4);
            using (var form = new FormMain())
            {
                form.Show();
                Assert.Equal("Done...", Go(form, "http://www.youtube.com/watch?v=cats"));
                // Bytes 4 to 7 of an MP4 file hold the "ftyp" box name.
                Assert.Equal("ftyp", Encoding.ASCII.GetString(File.ReadAllBytes(mp4), 4, 4));
                Assert.False(File.Exists(Path.ChangeExtension(mp4, ".flv")));
                Assert.Contains(mp4, File.ReadAllLines(ImportTests.Library));

                // An address without a scheme is accepted; the adult video is served from the
                // restricted folder.
                Assert.Equal("Done...", Go(form, "www.youtube.com/watch?v=adult"));
                string longer = Path.Combine(ImportTests.Here, "longer.mp4");
                File.Delete(longer);
                Assert.Equal("Done...", Go(form, "http://www.youtube.com/watch?v=longer"));
                Assert.Contains("moov", Encoding.ASCII.GetString(File.ReadAllBytes(longer)));
            }
        }

        [Fact]
        public void ReportsBadAddressesAndVideos()
        {
            string broken = Path.Combine(ImportTests.Here, "broken.flv");
            File.Delete(broken);
            using (var form = new FormMain())
            {
                form.Show();
                Assert.Equal("Invalid URL...", Go(form, "vimeo.com/123"));
                Assert.Equal("Failed to download the video - please make sure you have a valid URL...", Go(form, "http://www.youtube.com/watch?v=nosuchvideo"));
                Assert.Equal("Error converting the video...", Go(form, "http://youtube.com/watch?v=broken"));
                // A failed conversion leaves the downloaded file in place.
                Assert.True(File.Exists(broken));
            }
        }
    }
}
