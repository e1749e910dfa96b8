/*
 * Hands out cancellation token sources grouped by a CancellationTokenSourceTypes value, so each
 * group can be cancelled on its own or all groups at once. The manager maps each type to one
 * provider, created on first use. RunAsyncActionWithCancellationToken takes a source from that
 * provider and runs the action with it. It turns cancellation into a null result, then cancels,
 * disposes and forgets the source. A group cancel works on a snapshot of the live sources, so a
 * source still in use sees cancellation, and its own cleanup later finds it already disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Entities.Abstractions.Helper;
using Serilog;

namespace GarmeDor
{
    /// <summary>
    /// Tracks every token source it hands out so a whole group can be cancelled at once. The set is
    /// guarded by a lock, so concurrent callers can share it.
    /// </summary>
    public class CancellationTokenSourceProvider
    {
        /// <summary>
        /// Holds each source from creation until RemoveReferenceToCancellationTokenSource. The set
        /// is also the lock object for every access to it.
        /// </summary>
        private readonly HashSet<CancellationTokenSource> cancellationTokenSources = new HashSet<CancellationTokenSource>();

        public CancellationTokenSource GetCancellationTokenSource()
        {
            var newTokenSource = new CancellationTokenSource();
            lock (cancellationTokenSources) cancellationTokenSources.Add(newTokenSource);
            return newTokenSource;
        }
        
        /// <summary>
        /// Cancels before disposing so anything still awaiting the token stops. If the source was
        /// already disposed, Cancel throws ObjectDisposedException, which is swallowed, and the
        /// removal from the set still runs. Calling this twice for one source is therefore
        /// harmless.
        /// </summary>
        public void RemoveReferenceToCancellationTokenSource(CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
            }
            catch (ObjectDisposedException)
            { }

            lock (cancellationTokenSources) cancellationTokenSources.Remove(cancellationTokenSource);
        }
        
        public void CancelDisposeAndRemoveCancellationTokenSources()
        {
            List<CancellationTokenSource> snapshot;
            // Copies under the lock and cancels outside it, because
            // RemoveReferenceToCancellationTokenSource takes the same lock and edits the set, and
            // iterating the live set while it changes would throw. Sources added after the copy
            // are not cancelled.
            lock (cancellationTokenSources) snapshot = cancellationTokenSources.ToList();
            foreach (var cancellationTokenSource in snapshot)
            {
                RemoveReferenceToCancellationTokenSource(cancellationTokenSource);
            }
        }
    }

    public static class CancellationTokenSourceProvidersManager
    {
        private static readonly ILogger s_logger = Logger.GetLogger().ForContext(typeof(CancellationTokenSourceProvidersManager));
        
        /// <summary>
        /// We want the different cancellation token source types to be
        /// independent from each other.
        /// </summary>
        private static readonly Dictionary<CancellationTokenSourceTypes, CancellationTokenSourceProvider> cancellationTokenSourceProviders = new Dictionary<CancellationTokenSourceTypes, CancellationTokenSourceProvider>();

        public static void CancelAndDisposeAll()
        {
            // Walks every value the enum defines. A type whose provider was never created is
            // skipped inside CancelAndDispose.
            foreach (CancellationTokenSourceTypes cancellationTokenSourceType in Enum.GetValues(typeof(CancellationTokenSourceTypes)))
            {
                CancelAndDispose(cancellationTokenSourceType);
            }
        }

        public static void CancelAndDispose(CancellationTokenSourceTypes tokenSourceType)
        {
            CancellationTokenSourceProvider cancellationTokenSourceProvider;
            // Only the lookup holds the dictionary lock. The provider's cancel loop runs after the
            // lock is released.
            lock (cancellationTokenSourceProviders)
            {
                if (!cancellationTokenSourceProviders.TryGetValue(tokenSourceType, out cancellationTokenSourceProvider))
                    return;
            }
            
            s_logger.Debug("Cancelling {TokenSourceType}", tokenSourceType);
            cancellationTokenSourceProvider.CancelDisposeAndRemoveCancellationTokenSources();
        }
        
        internal static CancellationTokenSourceProvider GetCancellationTokenSourceProviderOfType(CancellationTokenSourceTypes cancellationTokenSourceType)
        {
            // Creates the provider lazily on first use; the dictionary is guarded by a lock as well.
            lock (cancellationTokenSourceProviders)
            {
                if (!cancellationTokenSourceProviders.ContainsKey(cancellationTokenSourceType))
                {
                    cancellationTokenSourceProviders.Add(cancellationTokenSourceType, new CancellationTokenSourceProvider());
                }

                return cancellationTokenSourceProviders[cancellationTokenSourceType];
            }
        }
        
        public static async Task<ReturnType> RunAsyncActionWithCancellationToken<ReturnType>(
            Func<CancellationTokenSource, Task<ReturnType>> action)
            where ReturnType : class
        {
            // Uses the CancelOnRuntimeDispose group when the caller names none.
            return await RunAsyncActionWithCancellationToken(action, CancellationTokenSourceTypes.CancelOnRuntimeDispose);
        }
        
        public static async Task<ReturnType> RunAsyncActionWithCancellationToken<ReturnType>(
            Func<CancellationTokenSource, Task<ReturnType>> action,
            CancellationTokenSourceTypes cancellationTokenSourceType)
            where ReturnType : class
        {
            var cancellationTokenSourceProvider = GetCancellationTokenSourceProviderOfType(cancellationTokenSourceType);

            // The using disposes the source again after the finally block; a second Dispose of a
            // CancellationTokenSource does nothing.
            using (var cancellationTokenSource = cancellationTokenSourceProvider.GetCancellationTokenSource())
            {
                try
                {
                    return await action(cancellationTokenSource);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled action, including one stopped by a group cancel, gives the
                    // caller null instead of an exception. This is why ReturnType is limited to
                    // classes. Other exceptions propagate.
                    return null;
                }
                finally
                {
                    // Runs on success, cancellation and failure alike, so the provider's set does
                    // not keep a finished source.
                    cancellationTokenSourceProvider.RemoveReferenceToCancellationTokenSource(cancellationTokenSource);
                }
            }
        }
    }
}
