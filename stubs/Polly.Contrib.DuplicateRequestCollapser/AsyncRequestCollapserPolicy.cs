// Stands in for Polly.Contrib.DuplicateRequestCollapser: concurrent executions that share a
// context OperationKey run the delegate once and all receive its outcome.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Polly.Contrib.DuplicateRequestCollapser
{
    public class AsyncRequestCollapserPolicy : AsyncPolicy
    {
        private readonly ConcurrentDictionary<string, Lazy<Task<object>>> _inFlight = new ConcurrentDictionary<string, Lazy<Task<object>>>();

        private AsyncRequestCollapserPolicy() { }

        public static AsyncRequestCollapserPolicy Create() => new AsyncRequestCollapserPolicy();

        /// <summary>
        /// Executions without an OperationKey are never collapsed. The key is released when the
        /// shared execution ends, so a later call runs the delegate again.
        /// </summary>
        protected override async Task<TResult> ImplementationAsync<TResult>(Func<Context, CancellationToken, Task<TResult>> action, Context context,
            CancellationToken cancellationToken, bool continueOnCapturedContext)
        {
            var key = context.OperationKey;
            if (key == null)
                return await action(context, cancellationToken).ConfigureAwait(continueOnCapturedContext);

            var shared = _inFlight.GetOrAdd(key, k => new Lazy<Task<object>>(async () =>
            {
                try
                {
                    return await action(context, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    _inFlight.TryRemove(key, out _);
                }
            }));
            return (TResult)await shared.Value.ConfigureAwait(continueOnCapturedContext);
        }
    }
}
