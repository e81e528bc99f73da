using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net;

namespace Common
{
    class APIConnection
    {
        /// <summary>
        /// Created on the first GetConnection call and returned by every later call.
        /// </summary>
        private static APIConnection? _instance;

        private const string updateUrl = "https://landevia.gitlab.io/downloads/ceecoachplus/latest-v2";

        private HttpClient httpClient;

        /// <summary>
        /// INVALID_VERSION and null mean nothing has been parsed yet, which is what makes the
        /// getters request the list again.
        /// </summary>
        private string newestFirmwareUpdateURL;
        private string newestSoftwareUpdateURL;
        private ulong newestFirmwareUpdateVersion = Utils.INVALID_VERSION;
        private ulong newestSoftwareUpdateVersion = Utils.INVALID_VERSION;

        /// <summary>
        /// Stays null until GetLatestUpdate succeeds; Dispose deletes this file, and
        /// GetLatestUpdate deletes it once a newer download or copy replaces it.
        /// </summary>
        private string? downloadedFirmwareUpdatePath;
        private ulong downloadedFirmwareUpdateVersion = Utils.INVALID_VERSION;

        /// <summary>
        /// Both handlers carry the id passed to GetLatestUpdate, so listeners can tell concurrent
        /// downloads apart.
        /// </summary>
        public delegate void ProgressChangedHandler(string id, int percentage);
        public delegate void FileCompleteHandler(string id, bool success, HttpStatusCode statusCode, bool IsSuccessStatusCode);

        /* Event is raised when download progress changes */
        public event ProgressChangedHandler DownloadProgressChanged = delegate(string a, int b) {};
        /* Event is raised when download completes */
        public event FileCompleteHandler DownloadFileCompleted =  delegate (string a, bool b, HttpStatusCode c, bool d) { };

        private Logger logger;

        private APIConnection()
        {
            logger = Logger.GetLogger();

            var clientHandler = new HttpClientHandler();
            httpClient = new HttpClient(clientHandler);
            // This timeout applies to the update-list request; the firmware download goes through
            // its own HttpClientDownloadWithProgress.
            httpClient.Timeout = TimeSpan.FromSeconds(5);
        }

        public static APIConnection GetConnection() {
            if (_instance == null) {
                _instance = new APIConnection();
            }

            return _instance;
        }

        public void Dispose() {
            httpClient.Dispose();

            if (downloadedFirmwareUpdatePath != null) {
                File.Delete(downloadedFirmwareUpdatePath);
            }
        }

        /// <summary>
        /// Keeps only lines of exactly three fields whose first field starts with "win" and whose
        /// second parses as a version, retaining the highest; given "win A urlA" then "win B urlB"
        /// with B above A, B and urlB are kept.
        /// </summary>
        private void getSWMetadata(string response)
        {
            var lines = response.Split(new[] { "\r\n", "\n" },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines) {
                // A null separator splits on any whitespace but keeps empty entries, so a double
                // space yields four fields and the line is skipped.
                var splits = line.Split((char[])null);
                // should be: win <version> <url>
                if (splits.Length != 3) {
                    continue;
                }
                var version = Utils.VersionFromString(splits[1]);
                var url = splits[2];
                if (version == Utils.INVALID_VERSION) {
                    continue;
                }
                if (splits[0].StartsWith("win") == false) {
                    continue;
                }

                if (newestSoftwareUpdateVersion == Utils.INVALID_VERSION || newestSoftwareUpdateVersion < version) {
                    newestSoftwareUpdateVersion = version;
                    newestSoftwareUpdateURL = url;
                }
            }
            // Also logs when the request failed, since the URL then stays null.
            if (newestSoftwareUpdateURL == null)
                logger.Print("No newer software update found", true);
        }

        private void getFWMetadata(string response) {
            var lines = response.Split(new[] { "\r\n", "\n" },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines) {
                var splits = line.Split((char[])null);
                // fw is optional.
                // either fw <version> <url>
                // or     <version> <url>
                var foundFW = splits.Length == 2 ? 0 : 1;
                var version = Utils.VersionFromString(splits[foundFW]);

                if (version == Utils.INVALID_VERSION) {
                    continue;
                }
                // Three-field lines such as "win ..." parse a version too, but fail this prefix
                // check and are ignored.
                if (foundFW == 0 || splits[0].StartsWith("fw")) {
                    if (newestFirmwareUpdateVersion == Utils.INVALID_VERSION || newestFirmwareUpdateVersion < version) {
                        newestFirmwareUpdateVersion = version;
                        newestFirmwareUpdateURL = splits[foundFW + 1];
                    }
                }
            }
            if (newestFirmwareUpdateURL == null)
                logger.Print("No newer firmware update found", true);
        }

        private class GitlabEntry
        {
            public string id { get; set; }
            public string name { get; set; }
            public string type { get; set; }
            public string path { get; set; }
            public string mode { get; set; }
            public ulong version;
        }

        private async Task requestEndpoint()
        {
            string response = null;

            // The setting C4_UPDATE_URL, when set, points at another server or file.
            string url = Environment.GetEnvironmentVariable("C4_UPDATE_URL") ?? updateUrl;
            try
            {
                if (url.Trim().StartsWith("file://")) {
                    string? fpath = url.Replace("file://", "");
                    response = File.ReadAllText(fpath);
                }
                else
                {
                    var result = await httpClient.GetAsync(url);
                    // Throws on a non-success status, which the catch below absorbs, leaving the
                    // cached values untouched.
                    result.EnsureSuccessStatusCode();
                    response = await result.Content.ReadAsStringAsync();
                }
                getSWMetadata(response);
                getFWMetadata(response);
            }
            catch {
                // nothing to do.
            }
        }

        /// <summary>
        /// Unlike the getters, this always fetches the list; because the parsers keep the maximum,
        /// cached versions can rise but never fall.
        /// </summary>
        public async Task CheckAPI() {
            await requestEndpoint();
        }

        /// <summary>
        /// The list is fetched only while the cached version is unset; the other getters follow the
        /// same pattern for their own field.
        /// </summary>
        public async Task<ulong> GetFWVersion() {
            if (newestFirmwareUpdateVersion == Utils.INVALID_VERSION) {
                await requestEndpoint();
            }

            return newestFirmwareUpdateVersion;
        }

        public async Task<string> GetFWLink() {
            if (newestFirmwareUpdateURL == null)
            {
                await requestEndpoint();
            }

            return newestFirmwareUpdateURL;
        }

        public async Task<ulong> GetSWVersion() {
            if (newestSoftwareUpdateVersion == Utils.INVALID_VERSION) {
                await requestEndpoint();
            }

            return newestSoftwareUpdateVersion;
        }

        public async Task<string> GetSWLink() {
            if (newestSoftwareUpdateURL == null)
            {
                await requestEndpoint();
            }

            return newestSoftwareUpdateURL;
        }

        /// <summary>
        /// Fails until a download or file copy has succeeded.
        /// </summary>
        public async Task<Utils.Result<ulong>> GetDownloadedVersion() {
            if (downloadedFirmwareUpdatePath == null) {
                return Utils.Result<ulong>.Fail("No downloaded update found.");
            }

            return Utils.Result<ulong>.Ok(downloadedFirmwareUpdateVersion);
        }

        public async Task<Utils.Result<string>> GetLatestUpdate(string Id) {
            // Skips downloading when the listed firmware is not newer than the downloaded one,
            // e.g. equal versions return the existing path.
            if (downloadedFirmwareUpdateVersion != Utils.INVALID_VERSION && (await GetFWVersion()) <= downloadedFirmwareUpdateVersion)
            {
                return Utils.Result<string>.Ok(downloadedFirmwareUpdatePath);
            }

            // Saved so a failed download can restore the earlier file and version.
            var previousDownloadVersion = downloadedFirmwareUpdateVersion;
            var previousDownloadPath = downloadedFirmwareUpdatePath;

            bool downloadSuccessful = false;

            string requestUrl = await GetFWLink();
            if (requestUrl == null) {
                return Utils.Result<string>.Fail("No firmware update found");
            }
            // Recorded before the download starts and rolled back below if it fails.
            downloadedFirmwareUpdateVersion = await GetFWVersion();

            // GetTempFileName creates an empty file, which the copy or download then fills.
            downloadedFirmwareUpdatePath = System.IO.Path.GetTempFileName();

            // A local source is copied directly and no progress or completion events are raised.
            if (requestUrl.Trim().StartsWith("file://")) {
                string? fpath = requestUrl.Replace("file://", "");
                File.WriteAllBytes(downloadedFirmwareUpdatePath, File.ReadAllBytes(fpath));
                if (previousDownloadPath != null) {
                    File.Delete(previousDownloadPath);
                }
                return Utils.Result<string>.Ok(downloadedFirmwareUpdatePath);
            }

            using (var client = new HttpClientDownloadWithProgress(requestUrl, downloadedFirmwareUpdatePath))
            {
                // These local functions add the caller's Id to the download client's events before
                // passing them on.
                void proxy_ProgressChanged(int percentage)
                {
                    DownloadProgressChanged(Id, percentage);
                }
                void proxy_FileCompleted(bool success, HttpStatusCode statusCode, bool IsSuccessStatusCode)
                {
                    DownloadFileCompleted(Id, success, statusCode, IsSuccessStatusCode);
                }
                client.DownloadProgressChanged += proxy_ProgressChanged;
                client.DownloadFileCompleted += proxy_FileCompleted;
                downloadSuccessful = await client.StartDownload();
            }

            // Deletes the new temporary file and restores the previous path and version, so an
            // earlier download stays usable.
            if (!downloadSuccessful) {
                File.Delete(downloadedFirmwareUpdatePath);
                downloadedFirmwareUpdateVersion = previousDownloadVersion;
                downloadedFirmwareUpdatePath = previousDownloadPath;
                logger.Print("Failure during download of the latest update", true);
                return Utils.Result<string>.Fail("Failure during download of the latest update");
            }
            // The old file is deleted only now, after the new one has been fully written.
            if (previousDownloadPath != null) {
                File.Delete(previousDownloadPath);
            }

            return Utils.Result<string>.Ok(downloadedFirmwareUpdatePath);
        }
    }
}
