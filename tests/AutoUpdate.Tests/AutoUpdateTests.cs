/*
 * Exercises AutoUpdate against a local HttpListener that serves files from one temporary
 * directory, with a second temporary directory as the install location. The constructor starts the
 * listener and points AUTOUPDATE_URL at it. Each test puts server files in place with Serve,
 * builds manifests with Manifest and Entry, and reads the results with Installed. Dispose closes
 * the listener and removes both directories.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AutoUpdate.Tests
{
    // One class, so that no two tests set AUTOUPDATE_URL at once.
    public sealed class AutoUpdateTests : IDisposable
    {
        private readonly string _serverPath = Directory.CreateTempSubdirectory().FullName;
        private readonly string _startupPath = Directory.CreateTempSubdirectory().FullName;
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _url;

        public AutoUpdateTests()
        {
            // Binding to port 0 makes the OS pick a free loopback port, which is then released so
            // the HttpListener can take it.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            _url = $"http://127.0.0.1:{((IPEndPoint) port.LocalEndpoint).Port}/";
            port.Stop();
            _listener.Prefixes.Add(_url);
            _listener.Start();
            // The serving loop runs in the background for the life of the instance and is not
            // awaited.
            Task.Run(ServeAsync);
            Environment.SetEnvironmentVariable("AUTOUPDATE_URL", _url);
        }

        [Fact]
        public void InitDownloadsTheManifestAndFailsWhenItCantBeHad()
        {
            // Init is expected to succeed and leave the fetched manifest as autoupdate.xmlNew in
            // the startup path.
            Serve("autoupdate.xml", Manifest("1.0.0.0", ""));
            Assert.True(new AutoUpdate(_startupPath).Init());
            Assert.True(File.Exists(Path.Combine(_startupPath, "autoupdate.xmlNew")));

            // Content that is not a manifest, and then a stopped server, are each expected to make
            // Init return false.
            Serve("autoupdate.xml", "not a manifest");
            Assert.False(new AutoUpdate(_startupPath).Init());

            _listener.Stop();
            Assert.False(new AutoUpdate(_startupPath).Init());
        }

        [Fact]
        public void CheckForUpdateQueuesNewAndHigherFilesOfAHigherTournamentVersion()
        {
            // Sizes 1, 2 and 4 are distinct bits, so each expected sum shows exactly which files
            // were queued.
            Serve("autoupdate.xml", Manifest("2.0.0.0", Entry("a.txt", "2.0.0.0", 1) + Entry("b.txt", "1.0.0.0", 2) + Entry("c.txt", "1.0.0.0", 4, "Data")));

            // With no installed manifest, all three files are queued: 1+2+4 = 7.
            Assert.Equal((true, 7L), Check(null));
            // a.txt has a higher version and c.txt is new, so 1+4 = 5; b.txt is unchanged and
            // skipped.
            Assert.Equal((true, 5L), Check(Manifest("1.0.0.0", Entry("a.txt", "1.0.0.0", 1) + Entry("b.txt", "1.0.0.0", 2))));
            // An equal tournament version means no update and nothing to download, even when the
            // server lists files.
            Assert.Equal((false, 0L), Check(Manifest("2.0.0.0", "")));
        }

        [Fact]
        public void UpdateDownloadsTheQueuedFilesAndSwapsThemIn()
        {
            // a.txt is large enough to arrive in several DownloadProgress steps.
            var manifest = Manifest("2.0.0.0", Entry("a.txt", "2.0.0.0", 500000) + Entry("b.txt", "1.0.0.0", 3, "Data") + Entry("c.txt", "1.0.0.0", 4, "", _url + "elsewhere/c.txt"));
            // b.txt comes from the Data subfolder and c.txt from its own URL outside the base,
            // covering FileLocation and URL.
            Serve("autoupdate.xml", manifest);
            Serve("a.txt", new string('a', 500000));
            Serve(Path.Combine("Data", "b.txt"), "b b");
            Serve(Path.Combine("elsewhere", "c.txt"), "cccc");
            // An old a.txt, an installed manifest and a leftover autoupdate.xmlOld set up what the
            // swap must rename and list for deletion.
            File.WriteAllText(Path.Combine(_startupPath, "a.txt"), "old");
            File.WriteAllText(Path.Combine(_startupPath, "autoupdate.xml"), Manifest("1.0.0.0", Entry("a.txt", "1.0.0.0", 3)));
            File.WriteAllText(Path.Combine(_startupPath, "autoupdate.xmlOld"), "left by an earlier update");

            var autoUpdate = new AutoUpdate(_startupPath);
            // Only the last progress report is kept, and it must reach 100% of 500000+3+4 = 500007
            // bytes.
            var progress = (0, 0L, 0L);
            var completed = new ManualResetEventSlim();
            autoUpdate.DownloadProgress += (percent, received, toDownload) => progress = (percent, received, toDownload);
            autoUpdate.DownloadUpdateCompleted += completed.Set;
            Assert.True(autoUpdate.Init());
            Assert.True(autoUpdate.CheckForUpdate());
            autoUpdate.Update();

            Assert.True(completed.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal((100, 500007L, 500007L), progress);
            Assert.Equal(500000, Installed("a.txt").Length);
            Assert.Equal("b b", Installed(Path.Combine("Data", "b.txt")));
            Assert.Equal("cccc", Installed("c.txt"));
            // The replaced a.txt is kept as a.txtOld.
            Assert.Equal("old", Installed("a.txtOld"));
            Assert.Equal(manifest, Installed("autoupdate.xml"));
            // FilesToDelete must list the earlier autoupdate.xmlOld and the new a.txtOld as full
            // paths, in that order.
            Assert.Equal(new[] { Path.Combine(_startupPath, "autoupdate.xmlOld"), Path.Combine(_startupPath, "a.txtOld") },
                         File.ReadAllLines(Path.Combine(_startupPath, "FilesToDelete")));

            // A file that fails to download leaves the installed files and manifest as they were.
            Serve("autoupdate.xml", Manifest("3.0.0.0", Entry("a.txt", "3.0.0.0", 3) + Entry("missing.txt", "1.0.0.0", 1)));
            // missing.txt has no server file, so ServeAsync answers it with a 404.
            Serve("a.txt", "new");
            // Without a reset, the wait below would return at once on the signal from the first
            // Update.
            completed.Reset();
            Assert.True(autoUpdate.Init());
            Assert.True(autoUpdate.CheckForUpdate());
            autoUpdate.Update();

            Assert.True(completed.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(500000, Installed("a.txt").Length);
            Assert.Equal(manifest, Installed("autoupdate.xml"));
        }

        public void Dispose()
        {
            // Closing the listener stops ServeAsync from handling further requests before the
            // directories are removed.
            _listener.Close();
            Directory.Delete(_serverPath, true);
            Directory.Delete(_startupPath, true);
        }

        /// <summary>
        /// Replaces the installed manifest, or leaves none when installed is null, then runs Init
        /// and CheckForUpdate on a fresh instance and returns the result with the byte count.
        /// </summary>
        private (bool, long) Check(string installed)
        {
            var installedPath = Path.Combine(_startupPath, "autoupdate.xml");
            File.Delete(installedPath);
            if (installed != null)
            {
                File.WriteAllText(installedPath, installed);
            }
            var autoUpdate = new AutoUpdate(_startupPath);
            Assert.True(autoUpdate.Init());
            return (autoUpdate.CheckForUpdate(), autoUpdate.BytesToDowload);
        }

        /// <summary>
        /// The version is carried in the xmlns attribute of TournamentVersion.
        /// </summary>
        private static string Manifest(string version, string files) =>
            $"<AutoUpdate><TournamentVersion xmlns=\"{version}\" />{files}</AutoUpdate>";

        private static string Entry(string name, string version, long size, string location = "", string url = "") =>
            $"<Files><FileName>{name}</FileName><FileVersion>{version}</FileVersion><FileLocation>{location}</FileLocation><URL>{url}</URL><Size>{size}</Size></Files>";

        private string Installed(string fileName) => File.ReadAllText(Path.Combine(_startupPath, fileName));

        private void Serve(string fileName, string content)
        {
            var path = Path.Combine(_serverPath, fileName);
            // Subfolders are created first so that paths such as Data/b.txt can be served.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        /// <summary>
        /// Maps each request path onto _serverPath and answers with the file bytes and their
        /// length, or 404 when the file is missing.
        /// </summary>
        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var path = Path.Combine(_serverPath, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(path))
                {
                    var bytes = await File.ReadAllBytesAsync(path);
                    context.Response.ContentLength64 = bytes.Length;
                    await context.Response.OutputStream.WriteAsync(bytes);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Closing the response sends it; a 404 goes out with an empty body.
                context.Response.Close();
            }
        }
    }
}
