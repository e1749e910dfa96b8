// Stands in for the maker's GarmeDorUtil library (file transfer): HTTP downloads to a buffer or a
// file, and single or multipart uploads by PUT to the URLs the backend hands out.
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace GarmeDorUtil
{
    public static class FileTransfer
    {
        private static readonly HttpClient s_client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>
        /// A non-empty access token goes in the Authorization header. A non-success status throws.
        /// </summary>
        public static async Task<byte[]> DownloadToBuffer(string url, string accessToken, CancellationToken ct = default, IProgress<float> progress = null)
        {
            using var response = await GetAsync(url, accessToken, ct);
            using var output = new MemoryStream();
            await CopyWithProgress(response, output, progress, ct);
            return output.ToArray();
        }

        /// <summary>
        /// When path is an existing folder, the file is saved in it under the last segment of the
        /// URL's path; otherwise path is the file to write.
        /// </summary>
        public static async Task Download(string url, string path, string accessToken, CancellationToken ct = default, IProgress<float> progress = null)
        {
            using var response = await GetAsync(url, accessToken, ct);
            if (Directory.Exists(path))
                path = Path.Combine(path, Path.GetFileName(Uri.UnescapeDataString(new Uri(url).AbsolutePath)));
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            await using var output = File.Create(path);
            await CopyWithProgress(response, output, progress, ct);
        }

        public static async Task UploadAsync(string url, byte[] data, CancellationToken ct = default, IProgress<float> progress = null)
        {
            using var response = await PutAsync(url, new ByteArrayContent(data), ct);
            progress?.Report(1f);
        }

        /// <summary>
        /// Multipart upload of an UploadState (GarmeDor.models): the data is split into as many
        /// equal parts as urlData.multipart_urls holds, each part is PUT to its URL, and its ETag is
        /// written to completedPartETags at the same index. status goes Uploading, then Completed,
        /// or Failed when a part fails. With no part URLs, the whole data goes to
        /// urlData.temp_asset_url.
        /// </summary>
        public static async Task UploadAsync(dynamic uploadState, byte[] data, IProgress<float> progress = null)
        {
            SetStatus(uploadState, "Uploading");
            try
            {
                string[] urls = uploadState.urlData.multipart_urls;
                if (urls == null || urls.Length == 0)
                {
                    await UploadAsync((string)uploadState.urlData.temp_asset_url, data, default, progress);
                }
                else
                {
                    string[] eTags = uploadState.completedPartETags;
                    var partSize = (data.Length + urls.Length - 1) / urls.Length;
                    for (int i = 0; i < urls.Length; i++)
                    {
                        var offset = Math.Min(i * partSize, data.Length);
                        var count = Math.Min(partSize, data.Length - offset);
                        using var response = await PutAsync(urls[i], new ByteArrayContent(data, offset, count), default);
                        eTags[i] = response.Headers.ETag?.Tag;
                        progress?.Report((i + 1f) / urls.Length);
                    }
                }
                SetStatus(uploadState, "Completed");
            }
            catch (Exception)
            {
                SetStatus(uploadState, "Failed");
                throw;
            }
        }

        /// <summary>
        /// Uploads a file and hands back the response, which the caller disposes.
        /// </summary>
        public static async Task<HttpResponseMessage> UploadAsyncAndRead(string url, string filePath, CancellationToken ct = default, IProgress<float> progress = null)
        {
            var response = await PutAsync(url, new ByteArrayContent(await File.ReadAllBytesAsync(filePath, ct)), ct);
            progress?.Report(1f);
            return response;
        }

        private static void SetStatus(dynamic uploadState, string status)
        {
            object current = uploadState.status;
            uploadState.status = (dynamic)Enum.Parse(current.GetType(), status);
        }

        private static async Task<HttpResponseMessage> GetAsync(string url, string accessToken, CancellationToken ct)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(accessToken))
                request.Headers.TryAddWithoutValidation("Authorization", accessToken);
            var response = await s_client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
                throw new HttpRequestException($"Download of {url} failed with {(int)response.StatusCode}", null, response.StatusCode);
            }
            return response;
        }

        private static async Task<HttpResponseMessage> PutAsync(string url, ByteArrayContent content, CancellationToken ct)
        {
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            var response = await s_client.PutAsync(url, content, ct);
            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
                throw new HttpRequestException($"Upload to {url} failed with {(int)response.StatusCode}", null, response.StatusCode);
            }
            return response;
        }

        private static async Task CopyWithProgress(HttpResponseMessage response, Stream output, IProgress<float> progress, CancellationToken ct)
        {
            var total = response.Content.Headers.ContentLength;
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                if (total > 0) progress?.Report((float)done / total.Value);
            }
            progress?.Report(1f);
        }
    }
}
