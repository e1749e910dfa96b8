/*
 * Checks two rules of the backend client without the shared fixture. The first is the asset
 * downloader's limit on downloads in flight, measured against a local HttpListener that holds each
 * request for 150 ms. The second is the preview cache keeping the first value stored under a key.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BeldaRel;
using BeldaRel.models;
using GarmeDor.models.auth;
using Xunit;

namespace Program.Tests.BeldaRel
{
    public class BeldaRelRulesTests
    {
        [Fact]
        public async Task AssetDownloader_RunsAtMostFourQueuedDownloadsAtOnce()
        {
            var port = Loopback.FreePort(SocketType.Stream);
            using var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            // running counts the requests being served right now, and most keeps its peak; the
            // peak is updated under a lock because each request is served on its own task.
            int running = 0, most = 0;
            _ = Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    var context = await http.GetContextAsync();
                    // Each request is served on its own task so the loop can accept the next one
                    // while this one waits; serving inline would let only one request run at a
                    // time.
                    _ = Task.Run(async () =>
                    {
                        var now = Interlocked.Increment(ref running);
                        lock (http) most = Math.Max(most, now);
                        await Task.Delay(150);
                        Interlocked.Decrement(ref running);
                        context.Response.OutputStream.Write(new byte[] { 9 });
                        context.Response.Close();
                    });
                }
            });

            using var downloader = new AssetDownloader(Serilog.Log.Logger, new UserSession());
            var downloads = Enumerable.Range(0, 10).Select(i => downloader.EnqueueDownloadFileFromUrlAsync($"http://127.0.0.1:{port}/{i}", CancellationToken.None)).ToList();
            var results = await Task.WhenAll(downloads);

            Assert.All(results, r => Assert.Equal(new byte[] { 9 }, r));
            // With ten queued downloads and 150 ms per reply, the peak must be at least two to
            // show the downloads overlap, and at most four by the downloader's limit.
            Assert.InRange(most, 2, 4);
        }

        [Fact]
        public async Task PreviewAssetCache_KeepsTheFirstValueStoredForAKey()
        {
            var cache = new PreviewAssetCache<string>();
            Assert.Equal("first", await cache.GetOrAdd("k", () => Task.FromResult("first")));
            Assert.Equal("first", await cache.GetOrAdd("k", () => Task.FromResult("second")));
            Assert.Equal(1, cache.Count);
            // Add on a key already present throws instead of replacing the value, whereas GetOrAdd
            // returned the stored value and ignored the second factory.
            Assert.Throws<ArgumentException>(() => cache.Add("k", "third"));
        }
    }
}
