/*
 * Tests the update checks and downloads. Metadata comes either from a file named by C4_UPDATE_URL
 * or from a small HTTP server on the loopback address, which holds each request until its Gate is
 * opened. Metadata lines name the newest program or firmware version and where to fetch it. The
 * tests then read the chosen versions and links from APIConnection, or follow DeviceUpdater's
 * searches, downloads, settings uploads and Dispose through the Recorder's status, progress and
 * message records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using Status = Common.DeviceUpdater.StatusBarMessageEnum;

namespace Common.Tests
{
    /// <summary>
    /// The update jobs through APIConnection and DeviceUpdater.
    /// </summary>
    public class UpdateJobTests
    {
        /// <summary>
        /// Serves the metadata text at /latest and the sample package at /update.zip on
        /// 127.0.0.1, and 404 for anything else. Nothing is answered before the gate opens.
        /// </summary>
        sealed class UpdateServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly string Url;
            /// <summary>
            /// Requests already accepted wait on this until a test sets it, so a test can attach
            /// its handlers before anything is answered.
            /// </summary>
            public readonly TaskCompletionSource<bool> Gate = new TaskCompletionSource<bool>();

            public UpdateServer(string metadata)
            {
                // Binding to port 0 lets the system pick a free port; it is released again so the
                // HttpListener can take it in its prefix.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                byte[] package = File.ReadAllBytes(TestEnvironment.PackageZip());
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        // Once Dispose closes the listener, the pending GetContextAsync fails and
                        // the loop ends.
                        HttpListenerContext context = await listener.GetContextAsync();
                        await Gate.Task;
                        string path = context.Request.Url.AbsolutePath;
                        byte[] body = path == "/latest" ? System.Text.Encoding.UTF8.GetBytes(metadata.Replace("{url}", Url)) : path == "/update.zip" ? package : null;
                        context.Response.StatusCode = body == null ? 404 : 200;
                        context.Response.ContentLength64 = body?.Length ?? 0;
                        // A 404 is sent with an empty body and a zero length.
                        context.Response.OutputStream.Write(body ?? new byte[0], 0, body?.Length ?? 0);
                        context.Response.Close();
                    }
                });
            }

            public void Dispose()
            {
                listener.Close();
            }
        }

        /// <summary>
        /// Both line endings must give the same picks. The expected values also show which lines
        /// never win, even where their numbers are higher: the four-word line, the firmware version
        /// without v, the line with no leading word, and the readme line.
        /// </summary>
        [Theory]
        [InlineData("\n")]
        [InlineData("\r\n")]
        public async Task NewestVersionsAndLinksArePickedFromTheMetadata(string lineEnd)
        {
            Recorder recorder = TestEnvironment.NewUpdater(string.Join(lineEnd,
                "win v1.0.0.3 http://127.0.0.1/win-old",
                "win v1.0.1.0 http://127.0.0.1/win-new",
                "win v1.9.0.0 http://127.0.0.1/win-four-words extra",
                "fw v1.2.1.7 http://127.0.0.1/fw-old.zip",
                "fw v1.2.2.0 http://127.0.0.1/fw-new.zip",
                "fw 1.9.0.0 http://127.0.0.1/fw-without-v.zip",
                "v1.2.0.9 http://127.0.0.1/fw-without-word.zip",
                "readme: see http://127.0.0.1/index") + lineEnd);
            APIConnection api = APIConnection.GetConnection();

            Assert.Equal("v1.2.2.0", Utils.VersionToString(await api.GetFWVersion()));
            Assert.Equal("http://127.0.0.1/fw-new.zip", await api.GetFWLink());
            Assert.Equal("v1.0.1.0", Utils.VersionToString(await api.GetSWVersion()));
            Assert.Equal("http://127.0.0.1/win-new", await api.GetSWLink());
            // GetUpdateVersion reports the picked firmware version without its v.
            Assert.EndsWith(": 1.2.2.0", recorder.Updater.GetUpdateVersion());
        }

        /// <summary>
        /// Connects the sample device, lists the firmware at that path of a listener on
        /// 127.0.0.1 and searches for updates.
        /// </summary>
        static async Task<Recorder> searchForUpdates(string port, string path)
        {
            // The server gets empty metadata because the metadata comes from a file and only the
            // package path is fetched from the server; it is disposed only after the search has
            // returned.
            using (var server = new UpdateServer(""))
            {
                server.Gate.SetResult(true);
                Recorder recorder = TestEnvironment.NewUpdater("fw v1.2.2.0 " + server.Url + path + "\n");
                await recorder.Updater.OnUsbEvent(new List<string> { port });
                await recorder.Updater.SearchForNewUpdate(port);
                return recorder;
            }
        }

        [Fact]
        public async Task SearchForUpdatesDownloadsThePackageWithProgress()
        {
            string port = TestEnvironment.Plug("ttyU1");

            Recorder recorder = await searchForUpdates(port, "update.zip");

            Assert.Equal(Status.StatusDownloadUpdateComplete, recorder.Status[port]);
            // The last progress value is 100, whatever maximum it was set under.
            Assert.Equal(100, recorder.ProgressSteps.Last().Item2);
            Assert.Contains("new update " + port, recorder.Messages);
        }

        [Fact]
        public async Task DownloadThatAnswers404EndsOnDownloadFailed()
        {
            string port = TestEnvironment.Plug("ttyU2");

            // missing.zip is not served, so the download gets a 404.
            Recorder recorder = await searchForUpdates(port, "missing.zip");

            Assert.Equal(Status.StatusDownloadUpdateFailed, recorder.Status[port]);
        }

        [Fact]
        public async Task SearchingAgainAfterTheDownloadEndsOnNoUpdates()
        {
            string port = TestEnvironment.Plug("ttyU5");
            Recorder recorder = TestEnvironment.NewUpdater("fw v1.2.2.0 file://" + TestEnvironment.PackageZip() + "\n");
            await recorder.Updater.OnUsbEvent(new List<string> { port });
            await recorder.Updater.SearchForNewUpdate(port);

            // The first search has already downloaded the package; this second search must find
            // nothing new.
            await recorder.Updater.SearchForNewUpdate(port);

            Assert.Equal(Status.StatusNoUpdates, recorder.Status[port]);
        }

        [Fact]
        public async Task MetadataWithoutFirmwareEndsOnDownloadFailed()
        {
            Recorder recorder = TestEnvironment.NewUpdater("win v1.0.0.0 http://127.0.0.1/setup.exe\n");

            // No device was ever connected under this name, and the metadata has only a program
            // line, so there is no firmware to fetch; the status is keyed by the bare name as
            // passed.
            await recorder.Updater.SearchForNewUpdate("ttyU6");

            Assert.Equal(Status.StatusDownloadUpdateFailed, recorder.Status["ttyU6"]);
        }

        [Fact]
        public async Task UploadingSettingsToAnOlderDeviceInstallsTheUpdateFirst()
        {
            string port = TestEnvironment.Plug("ttyU3");
            Recorder recorder = TestEnvironment.NewUpdater("fw v1.2.2.0 file://" + TestEnvironment.PackageZip() + "\n");
            await recorder.Updater.OnUsbEvent(new List<string> { port });
            ConfigUIState state = recorder.UI[port];
            state.AutoPowerOffIntervalSelectedIndex = 0;

            await recorder.Updater.UploadConfig(port, state);

            Assert.Equal(Status.StatusUploadConfigComplete, recorder.Status[port]);
            Assert.Equal("v1.2.2.0", recorder.DeviceVersion[port]);
            Assert.Equal("01020200", File.ReadAllText(TestEnvironment.DeviceFile("ttyU3", "pkgid.txt")).Trim());
            Assert.Contains("<member name=\"auto_power_off_s\">0</member>", File.ReadAllText(TestEnvironment.DeviceFile("ttyU3", "nv.xml")));
        }

        [Fact]
        public async Task NewerProgramVersionRaisesTheNoticeWithItsLink()
        {
            using (var server = new UpdateServer("win v9.0.0.0 {url}setup.exe\n"))
            {
                // The URL points at the server itself rather than a metadata file, and
                // ResetConnections makes the next APIConnection read it.
                Environment.SetEnvironmentVariable("C4_UPDATE_URL", server.Url + "latest");
                TestEnvironment.ResetConnections();
                var recorder = new Recorder(new DeviceUpdater());
                // The gate opens only after the Recorder has subscribed, so the notice from the
                // check started by creating the DeviceUpdater cannot be missed.
                server.Gate.SetResult(true);

                // Polls for about 10 s at most, in 100 tries of 100 ms.
                for (int i = 0; i < 100 && recorder.Messages.IsEmpty; i++)
                {
                    await Task.Delay(100);
                }

                Assert.Equal(new[] { "newer software " + server.Url + "setup.exe" }, recorder.Messages);
            }
        }

        [Fact]
        public async Task ClosingDeletesTheDownloadedUpdate()
        {
            Recorder recorder = TestEnvironment.NewUpdater("fw v1.2.2.0 file://" + TestEnvironment.PackageZip() + "\n");
            // The downloaded file's local path comes back in Data.
            Utils.Result<string> download = await APIConnection.GetConnection().GetLatestUpdate("ttyU4");
            Assert.True(File.Exists(download.Data));

            // Dispose also stops later tool calls until ResetConnections, which the next
            // NewUpdater runs.
            recorder.Updater.Dispose();

            Assert.False(File.Exists(download.Data));
        }
    }
}
