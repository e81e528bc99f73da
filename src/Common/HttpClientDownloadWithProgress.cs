/*
 * Downloads one URL into one file with an HttpClient owned by the instance. StartDownload reads
 * the headers first, then copies the body in 81920-byte chunks, raising a percentage after each
 * chunk whenever the length is known. It then raises the completion event once with the success
 * flag, the status code and whether that status counts as success, and returns the same success
 * flag. HTTP, I/O and cancellation failures are logged and reported as failure; any other
 * exception propagates without the completion event. Dispose releases the client.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Common
{
    /// <summary>
    /// Streams a download into a file and reports its progress in percent.
    /// </summary>
    class HttpClientDownloadWithProgress : IDisposable
    {
        private readonly string url;
        private readonly string destinationPath;
        private readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check.
        /// </summary>
        public event Action<int> DownloadProgressChanged = percentage => { };
        public event Action<bool, HttpStatusCode, bool> DownloadFileCompleted = (success, statusCode, isSuccessStatusCode) => { };

        public HttpClientDownloadWithProgress(string url, string destinationPath)
        {
            this.url = url;
            this.destinationPath = destinationPath;
        }

        /// <summary>
        /// Returns whether the whole body was written to the destination file.
        /// </summary>
        public async Task<bool> StartDownload()
        {
            // Stays 0 when the request fails before any response arrives.
            HttpStatusCode statusCode = 0;
            bool isSuccessStatusCode = false;
            bool success = false;
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                // rather than buffered in memory.
                using (HttpResponseMessage response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    statusCode = response.StatusCode;
                    isSuccessStatusCode = response.IsSuccessStatusCode;
                    if (isSuccessStatusCode)
                    {
                        long? totalBytes = response.Content.Headers.ContentLength;
                        using (Stream source = await response.Content.ReadAsStreamAsync())
                        using (FileStream destination = File.Create(destinationPath))
                        {
                            byte[] buffer = new byte[81920];
                            long readBytes = 0;
                            int read;
                            while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await destination.WriteAsync(buffer, 0, read);
                                readBytes += read;
                                // The comparison is false for a missing length, which also rules
                                // out dividing by zero. For example, 40000 of 160000 bytes gives
                                // 25.
                                if (totalBytes > 0)
                                {
                                    DownloadProgressChanged((int)(readBytes * 100 / totalBytes.Value));
                                }
                            }
                        }
                        // Reached only after the file has been fully written and closed without an
                        // exception.
                        success = true;
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is TaskCanceledException)
            {
                Logger.GetLogger().Print("Download of " + url + " failed: " + ex.Message, true);
            }
            // Reached on success, on a non-success status and on a caught failure alike.
            DownloadFileCompleted(success, statusCode, isSuccessStatusCode);
            return success;
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }
    }
}
