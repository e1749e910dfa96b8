/*
 * Wraps a GraphQL HTTP client for AppSync endpoints, turning queries and mutations into typed
 * responses and real-time subscriptions into callbacks. Every response passes through
 * ProcessErrors, which turns GraphQL error messages into ApiException results; each entry point
 * then either rethrows or logs and returns null, depending on throwOnError. Queries use either a
 * local in-memory cache or, when the feature flag is on and a ResiliencePolicy was given, the
 * policy with a Polly context keyed by GetRequestKey. Mutations record their result payload with a
 * timestamp in a shared map, and subscription handlers consult it to drop echoes of this client's
 * own writes. The auth setters update the HTTP headers and, when a realtime API id is set, rebuild
 * the websocket endpoint and the subscription start payload.
 */
using GraphQL;
using GraphQL.Client.Abstractions.Websocket;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using Polly.Caching;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;

namespace GarmeDor
{
    /// <summary>
    /// Query, Mutation, Subscribe and SetApiKeyHeader are protected, so only derived classes can
    /// issue requests or set an API key.
    /// </summary>
    public class AppSyncClient : IDisposable
    {
        protected readonly GraphQLHttpClient graphQLclient;
        /// <summary>
        /// When false, mutations record their payloads and subscription messages matching a recent
        /// one are dropped; setting it true turns both off.
        /// </summary>
        public bool ProcessSubscriptionsFromSelf { get; set; } = false;
        private const int DEFAULT_TIMEOUT_SEC = 30;
        /// <summary>
        /// Maps the compact JSON of a mutation's first non-boolean result value to the Unix second
        /// it was recorded; Mutation fills it and subscription handlers remove entries as they
        /// match.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _mutationResponses;
        /// <summary>
        /// Active subscription handles keyed by the query text passed to Subscribe, which is also
        /// the key Unsubscribe expects.
        /// </summary>
        private readonly ConcurrentDictionary<string, IDisposable> _subscriptions;
        /// <summary>
        /// Holds boxed GraphQLResponse&lt;T&gt; values keyed by GetRequestKey; the cast on read
        /// means a given query and variables pair must always be requested with the same T. Nothing
        /// in this class evicts entries or applies a TTL to them.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _queryCache;
        private readonly ILogger _logger;
        private readonly string _realtimeApiId;
        /// <summary>
        /// Last auth object given to ConfigRealTimeAuth; PreprocessSubscriptionStartPayload reads
        /// it for every subscription start message.
        /// </summary>
        private object _realtimeAuth;
        private readonly ResiliencePolicy _policy;
        
        public AppSyncClient(ILogger logger, string endPoint, string realtimeApiId = null, ResiliencePolicy policy = null)
        {
            var serializer = new NewtonsoftJsonSerializer();
            // Ignoring nulls means null properties in request variables are left out of the
            // serialized JSON rather than sent as null.
            serializer.JsonSerializerSettings.NullValueHandling = NullValueHandling.Ignore;
            var options = new GraphQLHttpClientOptions
            {
                EndPoint = new Uri(endPoint)
            };

            // Must run before the client is built, since it edits the handler held in options; it
            // throws if that handler is not an HttpClientHandler.
            ApplyWorkAroundForIllegalByteSequenceError(options);
            graphQLclient = new GraphQLHttpClient(options, serializer);
            // This is the HttpClient-wide limit of 30 seconds; the per-call timeout arguments are
            // passed to the send methods as well.
            graphQLclient.HttpClient.Timeout = TimeSpan.FromSeconds(DEFAULT_TIMEOUT_SEC);
            _mutationResponses = new ConcurrentDictionary<string, long>();
            _subscriptions = new ConcurrentDictionary<string, IDisposable>();
            _queryCache = new ConcurrentDictionary<string, object>();
            _logger = logger;
            _realtimeApiId = realtimeApiId;
            _policy = policy;
        }
        /// <summary>
        /// Without a policy, Query always takes the local cache path.
        /// </summary>
        public AppSyncClient(ILogger logger, string endPoint, string realtimeApiId = null): this(logger, endPoint, realtimeApiId, null)
        {
        }

        /// <summary>
        /// With the addition of a UseCookies flag later on in the .net framework to the default HTTP
        /// handler for AppSync, this meant that calls were made with cookie values that then by virtue
        /// of the duplicate response collapsing also caused duplicate value errors when an ASCII encoded
        /// cookie value set by API gateway that contained a zero byte sequence (from the 2500 bytes of
        /// random data). To work around this we turn off the use of cookies as we don't need them
        /// for any state management with API gateway.
        /// </summary>
        private static void ApplyWorkAroundForIllegalByteSequenceError(GraphQLHttpClientOptions options)
        {
            if (options.HttpMessageHandler is HttpClientHandler handler)
            {
                handler.UseCookies = false;
            }
            else
            {
                throw new InvalidOperationException($"{nameof(options)}.{nameof(options.HttpMessageHandler)} is not of type {nameof(HttpClientHandler)}, check {nameof(GraphQLHttpClientOptions)} for the default value.");
            }
        }

        public void SetCognitoHeader(string accessToken)
        {
            // Removing first lets repeated calls replace the token, and a null or empty token
            // leaves no Authorization header at all.
            graphQLclient.HttpClient.DefaultRequestHeaders.Remove("Authorization");
            if (!string.IsNullOrEmpty(accessToken))
                graphQLclient.HttpClient.DefaultRequestHeaders.Add("Authorization", accessToken);

            // Subscriptions get their auth from ConfigRealTimeAuth, so with a realtime API id one
            // of the header setters needs to run before Subscribe.
            if (!string.IsNullOrEmpty(_realtimeApiId))
            {
                ConfigRealTimeAuth(new { host = _realtimeApiId + ".appsync-api.us-east-1.amazonaws.com", Authorization = accessToken });
            }
        }

        protected void SetApiKeyHeader(string apiKey)
        {
            graphQLclient.HttpClient.DefaultRequestHeaders.Add("x-api-key", apiKey);

            if (!string.IsNullOrEmpty(_realtimeApiId))
            {
                ConfigRealTimeAuth(new { host = _realtimeApiId + ".appsync-api.us-east-1.amazonaws.com", x_api_key = apiKey });
            }
        }

        protected async Task<GraphQLResponse<T>> Query<T>(string query, object variables = null, TimeSpan? timeout = null, bool useCache = false, bool throwOnError = false, TimeSpan? cacheTtl = null,
            TimeSpan? cacheExpiration = null, bool cache = false, TimeSpan? lifetimeInMemory = null, bool useLongTermCaching = false, TimeSpan? cacheLifetime = null)
        {
            // The callers' names for the cache flag and the per-call TTL; there is no long-term store.
            useCache |= cache;
            // The first non-null value wins: with cacheTtl and cacheExpiration null and
            // lifetimeInMemory at 5 minutes, the TTL becomes 5 minutes. Only the policy path uses
            // the TTL; the local cache below ignores it.
            cacheTtl ??= cacheExpiration ?? lifetimeInMemory ?? cacheLifetime;
            // If the feature to always throw exceptions from this library is true, then override whatever the caller specified
            throwOnError = throwOnError || Entities.Helper.FeatureFlags.EntitiesResilience.AlwaysThrowFromAppsync;

            var request = new GraphQLRequest
            {
                Query = query
            };
            if (variables != null) request.Variables = variables;
            
            // When both conditions hold, useCache is ignored and caching is left to the policy,
            // keyed by the request key in the Polly context.
            if (Entities.Helper.FeatureFlags.EntitiesResilience.UseAppsyncLevelPolicies && _policy != null)
            {
                return await Query<T>(request, timeout, throwOnError, cacheTtl);
            }
            
            try
            {
                string cacheKey = null;
                if (useCache)
                {
                    // The key combines the query with the serialized variables, so the same query
                    // with different variables gets its own entry; a hit returns without a network
                    // call.
                    cacheKey = GetRequestKey(query, variables);
                    if (_queryCache.ContainsKey(cacheKey))
                    {
                        return (GraphQLResponse<T>)_queryCache[cacheKey];
                    }
                }

                var response = await graphQLclient.SendQueryAsync<T>(request, timeout);
                // Throws ApiException on any GraphQL error or on null data, so failed responses
                // never reach the cache below.
                ProcessErrors(response);

                // Cache the response if caching enabled    
                if (cacheKey != null)
                {
                    _queryCache[cacheKey] = response;
                }

                return response;
            }
            catch (ApiException aex)
            {
                // The ApiException is rebuilt with the same Result so callers can still branch on
                // it while the message names the failed query; without throwOnError the caller
                // gets null and must check for it.
                if (throwOnError)
                    throw new ApiException(aex.Result, FailedQueryMessage(request), aex);
                _logger.Error(aex, FailedQueryMessage(request));
                return null;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a network error, is wrapped in a plain Exception
                // carrying the query text.
                if (throwOnError)
                    throw new Exception(FailedQueryMessage(request), ex);
                _logger.Error(ex, FailedQueryMessage(request));
                return null;
            }
        }

        /// <summary>
        /// Runs the request through the policy, using the request key as the Polly context's
        /// operation key; RemoveCacheEntry takes a key in the same form.
        /// </summary>
        private async Task<GraphQLResponse<T>> Query<T>(GraphQLRequest request, TimeSpan? timeout = null, bool throwOnError = false, TimeSpan? cacheTtl = null)
        {
            var context = new Polly.Context(GetRequestKey(request));
            if (cacheTtl != null)
            {
                // ContextualTtl reads this entry, which lets each call set its own cache lifetime.
                context[ContextualTtl.TimeSpanKey] = cacheTtl;
            }
            
            var stopwatch = Entities.Helper.FeatureFlags.EntitiesResilience.LogRequestTimes ? Stopwatch.StartNew() : null;
            // ExecuteAndCaptureAsync returns failures in the PolicyResult instead of throwing, so
            // the outcome is checked below.
            PolicyResult<GraphQLResponse<T>> polResult = await _policy.AsyncPolicy.ExecuteAndCaptureAsync(_ => graphQLclient.SendQueryAsync<T>(request, timeout), context);
            if (Entities.Helper.FeatureFlags.EntitiesResilience.LogRequestTimes)
            {
                // Logs only the first 80 characters of the query text; shorter queries are logged
                // whole.
                _logger.Debug($"Executed {request.Query[..Math.Min(request.Query.Length, 80)]}. " + $"Time spent: {stopwatch.ElapsedMilliseconds} ms");
            }
            if (polResult.Outcome != OutcomeType.Successful)
            {
                if (throwOnError)
                    throw new Exception(FailedQueryMessage(request), polResult.FinalException);
                _logger.Error(polResult.FinalException, FailedQueryMessage(request));
                return null;
            }

            try
            {
                // GraphQL errors are checked only after the policy has returned, so the policy
                // sees exceptions from sending but not errors carried inside a returned response.
                ProcessErrors(polResult.Result);
            }
            catch (ApiException aex)
            {
                if (throwOnError)
                    throw new ApiException(aex.Result, FailedQueryMessage(request), aex);
                _logger.Error(aex, FailedQueryMessage(request));
                return null;
            }

            return polResult.Result;
        }
        
        protected async Task<GraphQLResponse<T>> Mutation<T>(string query, object variables = null, TimeSpan? timeout = null, bool throwOnError = false)
        {
            var request = new GraphQLRequest
            {
                Query = query
            };
            if (variables != null) request.Variables = variables;

            try
            {
                var response = await graphQLclient.SendMutationAsync<T>(request, timeout);
                ProcessErrors(response);

                // Recording is skipped when echoes are wanted or when no subscription exists to
                // deliver one.
                if (!ProcessSubscriptionsFromSelf && _subscriptions.Count > 0)
                {
                    // The stored key is the first non-boolean field's value, not its name, so a
                    // subscription field with a different name but the same payload still matches.
                    var responseStr = GetResponse(response.Data);
                    if (!string.IsNullOrEmpty(responseStr))
                        _mutationResponses[responseStr] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                }
                
                return response;
            }
            catch (ApiException aex)
            {
                if (throwOnError)
                    throw new ApiException(aex.Result, FailedMutationMessage(request), aex);

                _logger.Error(aex, FailedMutationMessage(request));
                return null;
            }
            catch (Exception ex)
            {

                if (throwOnError)
                    throw new Exception(FailedMutationMessage(request), ex);

                _logger.Error(ex, FailedMutationMessage(request));
                return null;
            }
        }

        /// <summary>
        /// The returned task completes only when the stream ends: true on completion, false when a
        /// message carries GraphQL errors, and a wrapped exception when the stream fails, so
        /// awaiting it blocks the caller for the life of the subscription.
        /// </summary>
        protected async Task<bool> Subscribe<T>(string query, Action<GraphQLResponse<T>> onMessage, bool forceBroadcast = false)
        {
            var request = new GraphQLRequest
            {
                Query = query
            };

            var tcs = new TaskCompletionSource<bool>();
            try
            {
                // Both callbacks settle tcs; TrySet is used throughout because several paths can
                // race to complete it, and only the first counts.
                var subscriptionStream = graphQLclient.CreateSubscriptionStream<T>(request, (exception) =>
                {
                    tcs.TrySetException(exception);
                }, () =>
                {
                    tcs.TrySetResult(true);
                });

                var subscription = subscriptionStream.Subscribe(next =>
                {
                    var errors = next.Errors;
                    if ((errors?.Length ?? 0) == 0)
                    {
                        // forceBroadcast turns off echo suppression for this subscription only.
                        if (!ProcessSubscriptionsFromSelf && _mutationResponses.Count > 0 && !forceBroadcast)
                        {
                            // Check if the subscription data originated from a mutation that we sent
                            var response = GetResponse(next.Data);
                            // Example: a mutation recorded at second 100 and a matching message at
                            // 103 give a delta of 3, so the message is dropped; at 106 the delta
                            // is 6 and it is delivered. The entry is removed either way, so a
                            // second identical message is delivered.
                            if (!string.IsNullOrEmpty(response) && _mutationResponses.ContainsKey(response))
                            {
                                // The subscription response is matching a mutation we sent so skip this and return
                                var timeSeconds = _mutationResponses[response];
                                _mutationResponses.TryRemove(response, out var _);
                                var timeDeltaSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timeSeconds;
                                if (timeDeltaSec < 5)
                                {
                                    return;
                                }
                            }
                        }

                        onMessage(next);
                    }
                    else
                    {
                        _logger.Error("Error on subscriptionStream for query: '{query}' with error(s): {@errors}", query, next.Errors);
                        
                        // A message with errors ends the wait with false, although the
                        // subscription handle stays registered until it is unsubscribed.
                        tcs.TrySetResult(false);
                    }
                }, (exception) =>
                {
                    // Exceptions recognized by ExceptionHelper are logged at debug level to keep
                    // them out of error logs.
                    if (ExceptionHelper.IsKnownException(exception))
                        _logger.Debug(exception, "Error on subscriptionStream for query: '{query}'", query);
                    else
                        _logger.Error(exception, "Error on subscriptionStream for query: '{query}'", query);

                    tcs.TrySetException(exception);
                }, () =>
                {
                    tcs.TrySetResult(true);
                });

                // Stored before awaiting so Unsubscribe and StopAllSubscriptions can reach it
                // while the task is pending; a later Subscribe with the same query text replaces
                // the stored handle.
                _subscriptions[query] = subscription;
                return await tcs.Task;
            }
            catch (Exception ex)
            {
                // Exceptions set on tcs surface here too, so stream failures reach the caller
                // wrapped with the query text.
                throw new Exception("Failed to create subscription for query: '" + query + "'", ex);
            }
        }

        protected void Unsubscribe(string subscription)
        {
            // Unknown keys are ignored, so repeated calls do nothing.
            if (!_subscriptions.ContainsKey(subscription))
                return;

            _subscriptions[subscription].Dispose();
            _subscriptions.TryRemove(subscription, out var _);
        }

        public void StopAllSubscriptions()
        {
            foreach (var kvp in _subscriptions)
            {
                try
                {
                    // Each disposal is guarded so one failing subscription does not stop the rest
                    // from being disposed before the dictionary is cleared.
                    kvp.Value.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Warning(e, "Failed to dispose subscription '{subscription}'", kvp.Key);
                }
            }
            _subscriptions.Clear();
        }

        /// <summary>
        /// Affects only the policy's cache; the local query cache is untouched, and without a
        /// policy this does nothing.
        /// </summary>
        protected void RemoveCacheEntry(string requestKey)
        {
            _policy?.RemoveCacheEntry(requestKey);
        }

        public void Dispose()
        {
            // Subscriptions are stopped before the client that owns their connection is disposed.
            StopAllSubscriptions();
            graphQLclient.Dispose();
        }

        /// <summary>
        /// Any non-null Errors array throws, even an empty one, which yields UNKNOWN_ERROR with a
        /// null message. Only the first error's message is inspected and the checks run in order,
        /// so the first match decides the result; unmatched messages become UNKNOWN_ERROR carrying
        /// the text.
        /// </summary>
        private void ProcessErrors<T>(GraphQLResponse<T> res)
        {
            if (res.Errors != null)
            {
                var message = res.Errors.Length > 0 ? res.Errors[0].Message : null;
                if (!string.IsNullOrEmpty(message))
                {
                    // Not Authorized
                    if (message.StartsWith("Not Authorized"))
                        throw new ApiException(ApiException.ApiResult.NOT_AUTHORIZED);
                    // Internal error
                    if (message.Contains("000.001"))
                        throw new ApiException(ApiException.ApiResult.INTERNAL_SERVER_ERROR);
                    if (message.Contains("300.001"))
                        throw new ApiException(ApiException.ApiResult.TEAM_NOT_FOUND);
                    if (message.Contains("300.002"))
                        throw new ApiException(ApiException.ApiResult.USER_NOT_FOUND);
                    if (message.Contains("300.003"))
                        throw new ApiException(ApiException.ApiResult.PROJECT_NOT_FOUND);
                    if (message.Contains("300.004"))
                        throw new ApiException(ApiException.ApiResult.SCENE_NOT_FOUND);
                    if (message.Contains("300.005"))
                        throw new ApiException(ApiException.ApiResult.ASSET_NOT_FOUND);
                    if (message.Contains("300.006"))
                        throw new ApiException(ApiException.ApiResult.COLLECTION_NOT_FOUND);
                    if (message.Contains("300.009"))
                        throw new ApiException(ApiException.ApiResult.INVOKE_DEVICE_FAILED_CONDITION);
                    if (message.Contains("300.015"))
                        throw new ApiException(ApiException.ApiResult.DEVICE_ACCESS_NOT_FOUND);
                    if (message.Contains("300.016"))
                        throw new ApiException(ApiException.ApiResult.DEVICE_NOT_FOUND_FOR_TEAM);
                }
                throw new ApiException(ApiException.ApiResult.UNKNOWN_ERROR, message);
            }
            // A response without errors still fails when Data is null.
            if (res.Data == null)
                throw new ApiException(ApiException.ApiResult.RESPONSE_PARSING_ERROR);
        }

        private void ConfigRealTimeAuth(object auth)
        {
            _realtimeAuth = auth;

            // Serialized compactly, then base64 encoded for the header query parameter of the
            // websocket URL.
            var authStr = JsonConvert.SerializeObject(auth, Formatting.None);
            // Restores the hyphenated header name, which an anonymous type's property name cannot
            // contain.
            authStr = authStr.Replace("x_api_key", "x-api-key");
            var authBytes = Encoding.UTF8.GetBytes(authStr);
            var strHeader64 = Convert.ToBase64String(authBytes);

            var host = JalvorixUrls.Local("wss://" + _realtimeApiId + ".appsync-realtime-api.us-east-1.amazonaws.com/graphql");
            var header = "?header=" + strHeader64;
            var payload = "&payload=e30=";
            graphQLclient.Options.WebSocketEndPoint = new Uri(host + header + payload);

            // The hook set here adds _realtimeAuth to each subscription start message, so the URL
            // and the payload carry the same auth.
            graphQLclient.Options.PreprocessSubscriptionStartPayload = PreprocessSubscriptionStartPayload;
        }

        private object PreprocessSubscriptionStartPayload(GraphQLHttpRequest request, GraphQLHttpClient client)
        {
            var jsonReqest = client.JsonSerializer.SerializeToString(request);

            // Adding the authentication header is based on the AppSync real-time protocol:
            // https://docs.aws.amazon.com/appsync/latest/devguide/real-time-websocket.html#websocket-subscription-endpoint
            return new
            {
                data = jsonReqest,
                extensions = new
                {
                    authorization = _realtimeAuth
                }
            };
        }

        /// <summary>
        /// Example: data serializing to {"flag":true,"updateItem":{"id":"1"}} yields {"id":"1"},
        /// because boolean values are skipped. Any failure, including null data, returns null,
        /// which callers treat as no match.
        /// </summary>
        private string GetResponse(object data)
        {
            try
            {
                var jdata = JObject.FromObject(data);
                foreach (var obj in jdata)
                {
                    if (obj.Value != null && obj.Value.Type != JTokenType.Boolean)
                    {
                        return obj.Value.ToString(Formatting.None);
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Example: query "query { item(id: $id) }" with variables new { id = "a" } gives
        /// query{item(id:$id)}{"id":"a"}. Spaces are stripped from the serialized variables as
        /// well.
        /// </summary>
        protected string GetRequestKey(string query, object variables = null)
        {
            string sVars = "";
            if (variables != null)
                sVars = JsonConvert.SerializeObject(variables);
            
            return (query + sVars).Replace(" ", "");
        }
        
        protected string GetRequestKey(GraphQLRequest request) => GetRequestKey(request.Query, request.Variables);

        private string FailedQueryMessage(GraphQLRequest request) => "Failed to execute query: " + request.Query;

        private string FailedMutationMessage(GraphQLRequest request) => "Failed to execute mutation: " + request.Query;
    }
}
