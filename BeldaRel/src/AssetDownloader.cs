/*
 * Queues and runs asset downloads for a user session. Callers either download directly through
 * FileTransfer, or add a request to a shared queue. A single background worker, started by the
 * constructor, drains that queue in batches of up to four parallel downloads. Each queued request
 * completes its own Task from the worker thread. The current UserSession supplies the access token
 * for token-authenticated downloads and can be replaced at any time. Dispose cancels the worker's
 * token source, which ends its loop.
 */
using Entities.Helper;
using Entities.Persistence.Serializer;
using GarmeDor;
using GarmeDor.models.auth;
using GarmeDorUtil;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BeldaRel
{
    public class AssetDownloader : IDisposable
    {
        private UserSession _userSession;
        private ILogger _logger;

        /// <summary>
        /// Cancelled only by Dispose; it stops the worker's wait, any batch still being scheduled,
        /// and every in-flight item through the linked tokens.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Starts unsignalled and is set on each enqueue. The worker sleeps on it whenever a batch
        /// is done and the queue looked empty.
        /// </summary>
        private readonly ManualResetEventSlim _resetEvent = new ManualResetEventSlim(false);
        private readonly ConcurrentQueue<DownloadItemEntry> _queue = new ConcurrentQueue<DownloadItemEntry>();

        public AssetDownloader(ILogger logger , UserSession userSession)
        {
            _logger = logger.ForContext<AssetDownloader>();
            _userSession = userSession;
            // The worker occupies a thread-pool thread for the instance's whole lifetime, because
            // between batches it blocks on the reset event rather than awaiting.
            ThreadPool.QueueUserWorkItem(DownloaderWorker, this);
        }

        public void Dispose()
        {
            // Cancelling first makes the worker's Wait or Parallel.ForEach throw
            // OperationCanceledException; the outer catch swallows it and the loop condition then
            // ends the worker.
            _cancellationTokenSource.Cancel();
            _resetEvent.Dispose();
            _cancellationTokenSource.Dispose();
        }

        /// <summary>
        /// Only later calls read the new session. Queued items keep the token string captured when
        /// they were enqueued.
        /// </summary>
        public void SetUserSession(UserSession userSession)
        {
            _userSession = userSession;
        }

        public Task<T> DownloadAssetWithSessionAccessTokenAsync<T>(string assetUrl) where T : class
        {
            // Downloads directly, not through the queue. It uses the session's access token and a
            // token source from the provider for the default CancellationTokenSourceTypes value,
            // then decodes the bytes into T with the shared LZ4 MessagePack serializer.
            return CancellationTokenSourceProvidersManager.RunAsyncActionWithCancellationToken(async tokenSource =>
            {
                byte[] assetBytes =
                    await FileTransfer.DownloadToBuffer(assetUrl, _userSession.accessToken, tokenSource.Token);
                return assetSerializer.Deserialize<T>(assetBytes);
            }, default(CancellationTokenSourceTypes));
        }

        public Task<byte[]> DownloadAssetAsync(string assetUrl)
        {
            // Routes through the worker queue, always with the session token, so these loads share
            // the worker's limit of four concurrent downloads.
            return CancellationTokenSourceProvidersManager.RunAsyncActionWithCancellationToken(tokenSource =>
                    EnqueueDownloadFileFromUrlAsync(assetUrl, tokenSource.Token, true),
                CancellationTokenSourceTypes.DownloadLibraryThumbnails);
        }

        public Task<byte[]> DownloadFileFromUrlAsync(string fileUrl, bool useSessionAccessToken = false) =>
            DownloadFileFromUrlAsync(fileUrl, CancellationToken.None, useSessionAccessToken);

        public Task<byte[]> DownloadFileFromUrlAsync(string fileUrl, CancellationToken cancellationToken,
            bool useSessionAccessToken = false)
        {
            // A null session is rejected synchronously, before any Task exists, so the caller sees
            // the exception at the call rather than on await.
            if (_userSession == null) throw new InvalidOperationException(nameof(_userSession));

            if (!WebUtilities.IsUrlValid(fileUrl))
                throw new ArgumentException($"URL for Library Thumbnail Download is not valid: {fileUrl}");

            // Without the session token an empty string is sent as the token.
            var accessToken = useSessionAccessToken ? _userSession.accessToken : "";
            return FileTransfer.DownloadToBuffer(fileUrl, accessToken, cancellationToken);
        }

        public Task<byte[]> EnqueueDownloadFileFromUrlAsync(string fileUrl, CancellationToken cancellationToken,
            bool useSessionAccessToken = false)
        {
            if (_userSession == null) throw new InvalidOperationException(nameof(_userSession));

            if (!WebUtilities.IsUrlValid(fileUrl))
                throw new ArgumentException($"URL for Library Thumbnail Download is not valid: {fileUrl}");

            var accessToken = useSessionAccessToken ? _userSession.accessToken : "";
            // The returned Task stays pending until the worker reaches this item in a later batch.
            return EnqueueDownloadToBuffer(fileUrl, accessToken, cancellationToken);
        }

        public Task DownloadAndSaveToFileAsync(string downloadUrl, string folderPath, string fileName,
            bool useAccessToken)
        {
            if (_userSession == null) 
                throw new InvalidOperationException(nameof(_userSession));

            var filePath = $"{folderPath}{Path.DirectorySeparatorChar}{fileName}";
            // The trailing separator stops a sibling folder from passing the prefix test. For
            // folder /tmp/out, a name resolving to /tmp/outside/a.fbx matches "/tmp/out" but not
            // "/tmp/out/", so it throws. A name like ../a.fbx also throws.
            var fullFolderPath = Path.GetFullPath(folderPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(filePath).StartsWith(fullFolderPath, StringComparison.Ordinal))
                throw new ArgumentException($"File name resolves outside of the target folder: {fileName}");

            // Runs only after the path check has passed; CreateDirectory leaves an existing folder
            // as it is.
            Directory.CreateDirectory(folderPath);
            return FileTransfer.Download(
                downloadUrl,
                filePath,
                useAccessToken ? _userSession.accessToken : "");
        }

        private Task<byte[]> EnqueueDownloadToBuffer(string url, string authenticationToken,
            CancellationToken cancellationToken)
        {
            var item = new DownloadItemEntry(url, authenticationToken, cancellationToken);
            // Enqueue comes before Set so that the woken worker finds the item when it drains.
            _queue.Enqueue(item);
            _resetEvent.Set();
            return item.Task;
        }

        private static void DownloaderWorker(object state)
        {
            var downloader = state as AssetDownloader;
            if (downloader is null) return;

            var cancellationToken = downloader._cancellationTokenSource.Token;
            
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Resetting before the drain means an enqueue arriving during the drain or the
                    // batch sets the event again, and the next Wait returns at once. Resetting
                    // after the drain could drop that wakeup until some later enqueue.
                    downloader._resetEvent.Reset();

                    var downloads = new List<DownloadItemEntry>();

                    // Takes a snapshot of the queue. Items enqueued after this loop wait for the
                    // next pass.
                    while (true)
                    {
                        if (!downloader._queue.TryDequeue(out var item)) break;
                        downloads.Add(item);
                    }

                    downloader._logger.Debug("Downloading {Items}", downloads.Count);

                    // At most four downloads run at once. Cancelling the worker token stops
                    // Parallel.ForEach from scheduling more items, and the
                    // OperationCanceledException it throws is caught by the outer handler.
                    var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancellationToken };
                    Parallel.ForEach(downloads, parallelOptions, data =>
                    {
                        try
                        {
                            downloader._logger.Debug("Downloading {ItemUrl}", data.Url);

                            // Linking lets either Dispose or the caller's own token abort this
                            // single item.
                            var itemCancellationTokenSource =
                                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,
                                    data.CancellationToken);

                            // The download is awaited synchronously, so each parallel slot holds
                            // its item until the transfer ends; this is what makes four the real
                            // concurrency limit.
                            data.SetResult(FileTransfer
                                .DownloadToBuffer(data.Url, data.AuthenticationToken, itemCancellationTokenSource.Token)
                                .GetAwaiter()
                                .GetResult());

                            downloader._logger.Debug("Item {ItemUrl} completed.", data.Url);
                        }
                        catch (OperationCanceledException oe)
                        {
                            // Only a cancel from the caller's own token produces a cancelled Task.
                            // A cancel coming from Dispose or from inside the transfer is handed
                            // to the caller as a faulted Task carrying the exception.
                            if (data.CancellationToken.IsCancellationRequested)
                            {
                                data.SetCanceled();
                                downloader._logger.Information("Item {ItemUrl} canceled.", data.Url);
                            }
                            else
                            {
                                data.SetException(oe);
                                downloader._logger.Error(oe, "Item {ItemUrl} failed.", data.Url);
                            }
                        }
                        catch (Exception e)
                        {
                            // Per-item catches keep one failed download from stopping the rest of
                            // the batch.
                            data.SetException(e);
                            downloader._logger.Error(e, "Item {ItemUrl} failed.", data.Url);
                        }
                    });

                    downloader._logger.Debug("Done Downloading ... Waiting.");
                    
                    // Blocks until the next enqueue; cancellation throws here, which exits the
                    // loop.
                    downloader._resetEvent.Wait(cancellationToken);

                }
                catch (OperationCanceledException)
                {
                    // ignored
                }
                catch (Exception e)
                {
                    downloader._logger.Error(e, "An error has occurred on AssetDownloader Worker thread");
                    // The one-second pause after an unexpected error stops a repeating failure
                    // from spinning the loop.
                    Thread.Sleep(TimeSpan.FromMilliseconds(1000));
                }
            }
        }

        /// <summary>
        /// Pairs a request with the TaskCompletionSource whose Task is handed to the caller at
        /// enqueue; the worker completes it once via SetResult, SetCanceled or SetException.
        /// </summary>
        private sealed class DownloadItemEntry
        {
            private readonly TaskCompletionSource<byte[]> _taskCompletionSource;
            public string Url { get; }
            public string AuthenticationToken { get; }
            public CancellationToken CancellationToken { get; }

            public Task<byte[]> Task
            {
                get => _taskCompletionSource.Task;
            }

            internal void SetResult(byte[] result)
            {
                _taskCompletionSource.SetResult(result);
            }

            internal void SetCanceled()
            {
                _taskCompletionSource.SetCanceled();
            }

            internal void SetException(Exception exception)
            {
                _taskCompletionSource.SetException(exception);
            }

            public DownloadItemEntry(string url, string authenticationToken, CancellationToken cancellationToken)
            {
                Url = url;
                AuthenticationToken = authenticationToken;
                CancellationToken = cancellationToken;
                _taskCompletionSource = new TaskCompletionSource<byte[]>();
            }
        }
        
        /// <summary>
        /// Static, so every instance shares one serializer.
        /// </summary>
        private static IDataSerializer assetSerializer { get; } = new HeaderLZ4MessagePackDataSerializer();
    }
}
