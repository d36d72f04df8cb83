/*
 * Tests AppUpdater against a temporary updates folder, read either as a plain path or through
 * FolderServer, a small HTTP server over that folder. WriteRelease writes a releases.json naming a
 * version and a file, next to a package file, and the updater should report an update only when
 * that version is higher than the running entry assembly's. The install test puts the stubs folder
 * first on PATH and names a log file in MSIEXEC_LOG, so the msiexec program found there records
 * the arguments it gets. PATH is restored and the temporary package removed in finally blocks.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ValneNex.Core;
using Xunit;

namespace JobEstimation.Tests
{
    /// <summary>
    /// Drives AppUpdater as App does: check, install through the msiexec stand-in, clean up.
    /// </summary>
    public class AppUpdaterTests : IDisposable
    {
        /// <summary>
        /// This assumes the test assembly sits five folders below the folder that holds stubs.
        /// </summary>
        static readonly string StubsPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(AppUpdaterTests).Assembly.Location), "../../../../../stubs"));
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, which
        /// Dispose deletes.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "updates-" + Guid.NewGuid().ToString("N"));

        public AppUpdaterTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        void WriteRelease(Version version, string fileName = "JobEstimator.msi")
        {
            // The package is always written as JobEstimator.msi, whatever the release names, so a
            // name such as "../x.msi" points at a file outside the folder.
            File.WriteAllText(Path.Combine(_folder, "releases.json"), $"{{\"version\":\"{version}\",\"fileName\":\"{fileName}\"}}");
            File.WriteAllText(Path.Combine(_folder, "JobEstimator.msi"), "package");
        }

        static Version Running => Assembly.GetEntryAssembly().GetName().Version;

        static AppUpdater Updater(string path) => new AppUpdater(new UpdateConfig { UpdatePath = path });

        [Fact]
        public async Task CheckUpdateExistsComparesTheReleaseWithTheRunningVersion()
        {
            // With no releases.json, neither the folder nor the server (which answers 404) reports
            // an update.
            Assert.False(await Updater(_folder).CheckUpdateExists());
            using (var server = new FolderServer(_folder))
                Assert.False(await Updater(server.Url).CheckUpdateExists());

            WriteRelease(new Version(Running.Major + 1, 0, 0, 0));
            Assert.True(await Updater(_folder).CheckUpdateExists());
            using (var server = new FolderServer(_folder))
                Assert.True(await Updater(server.Url).CheckUpdateExists());

            WriteRelease(new Version(0, 0, 0, 1));
            Assert.False(await Updater(_folder).CheckUpdateExists());
            using (var server = new FolderServer(_folder))
                Assert.False(await Updater(server.Url).CheckUpdateExists());
        }

        [Fact]
        public async Task InstallUpdateCopiesThePackageAndStartsTheInstaller()
        {
            var log = Path.Combine(_folder, "msiexec.log");
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("MSIEXEC_LOG", log);
            Environment.SetEnvironmentVariable("PATH", StubsPath + Path.PathSeparator + path);
            try
            {
                WriteRelease(new Version(Running.Major + 1, 0));
                var updater = Updater(_folder);
                // Cleanup first removes any package left by an earlier run.
                updater.Cleanup();
                Assert.True(await updater.InstallUpdate());
                // The package is copied into a ValneNex folder under the temp path.
                var package = Path.Combine(Path.GetTempPath(), "ValneNex", "JobEstimator.msi");
                Assert.Equal("package", File.ReadAllText(package));
                // The installer runs in its own process, so the test polls for its log for at most
                // 100 × 50 ms = 5 seconds.
                for (var i = 0; i < 100 && !File.Exists(log); i++)
                    Thread.Sleep(50);
                Assert.Contains("/i " + package, File.ReadAllText(log));
                // The package of an earlier attempt is still there: it is replaced.
                Assert.True(await updater.InstallUpdate());

                updater.Cleanup();
                Assert.False(Directory.Exists(Path.GetDirectoryName(package)));

                // With no msiexec on PATH the installer cannot start, and InstallUpdate returns
                // false.
                Environment.SetEnvironmentVariable("PATH", "/nonexistent");
                Assert.False(await updater.InstallUpdate());
                updater.Cleanup();

                // A release file name that leaves the update folder makes the install fail.
                WriteRelease(new Version(Running.Major + 1, 0), "../x.msi");
                Assert.False(await Updater(_folder).InstallUpdate());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Updater(_folder).Cleanup();
            }
        }

        /// <summary>
        /// Serves the files of one folder on a free loopback port.
        /// </summary>
        sealed class FolderServer : IDisposable
        {
            readonly HttpListener _listener = new HttpListener();

            public string Url { get; }

            public FolderServer(string folder)
            {
                Url = ApiServerFixture.FreeLoopbackUrl();
                _listener.Prefixes.Add(Url);
                _listener.Start();
                Task.Run(() =>
                {
                    // The loop serves one request at a time on a pool thread until Dispose closes
                    // the listener.
                    while (_listener.IsListening)
                    {
                        var context = _listener.GetContext();
                        // The URL path maps to a file in the folder, and a missing file answers
                        // 404.
                        var file = Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                        if (File.Exists(file))
                        {
                            var bytes = File.ReadAllBytes(file);
                            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        }
                        else
                            context.Response.StatusCode = 404;
                        // Closing the response sends it to the client.
                        context.Response.Close();
                    }
                });
            }

            public void Dispose() => _listener.Close();
        }
    }
}
