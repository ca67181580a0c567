/*
 * Builds HttpClient instances that retry a request when sending fails before the request is
 * delivered. The returned client wraps a recovering handler, which keeps a pool of inner clients
 * built from the network handler factory. On each send, the handler buffers the request once. For
 * each attempt, it rents a lease, rebuilds a fresh message and sends it. Failures that the
 * recovery policy accepts are recorded in diagnostics, the pool is rotated and a delay runs before
 * the next attempt. When the last attempt fails, an HttpRequestException is thrown with that
 * failure as its inner exception.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;

namespace MelreVo;

public static class ResilientApiHttpClientFactory
{
    private static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(3);

    public static HttpClient Create(TimeSpan requestTimeout) =>
        Create(requestTimeout, CreateNetworkHandler);

    public static HttpClient Create(
        TimeSpan requestTimeout,
        Func<HttpMessageHandler> networkHandlerFactory)
    {
        // A zero or negative timeout is rejected, but Timeout.InfiniteTimeSpan is allowed even
        // though it is negative. For example, TimeSpan.Zero throws here.
        if (requestTimeout <= TimeSpan.Zero && requestTimeout != Timeout.InfiniteTimeSpan)
        {
            throw new ArgumentOutOfRangeException(nameof(requestTimeout));
        }

        ArgumentNullException.ThrowIfNull(networkHandlerFactory);

        // Because of disposeHandler, disposing the returned client also disposes the recovering
        // handler and, through it, the whole client pool.
        var httpClient = new HttpClient(
            new RecoveringApiHttpMessageHandler(networkHandlerFactory),
            disposeHandler: true);
        // This timeout covers the entire SendAsync call, including every retry and delay, because
        // the inner clients have no timeout of their own.
        httpClient.Timeout = requestTimeout;
        return httpClient;
    }

    /// <summary>
    /// ConnectTimeout limits how long each connection attempt can take before it fails.
    /// PooledConnectionLifetime forces connections to be re-created after five minutes.
    /// </summary>
    private static HttpMessageHandler CreateNetworkHandler() =>
        new SocketsHttpHandler
        {
            ConnectTimeout = DefaultConnectTimeout,
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            MaxConnectionsPerServer = 8
        };

    private sealed class RecoveringApiHttpMessageHandler : HttpMessageHandler
    {
        private readonly RotatingHttpClientPool pool;

        public RecoveringApiHttpMessageHandler(Func<HttpMessageHandler> networkHandlerFactory)
        {
            // Each pooled client owns a new network handler from the factory. Its timeout is
            // infinite so that only the outer client's timeout and token end a request.
            pool = new RotatingHttpClientPool(() =>
            {
                var client = new HttpClient(networkHandlerFactory(), disposeHandler: true);
                client.Timeout = Timeout.InfiniteTimeSpan;
                return client;
            });
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // The request is copied into a buffer because a HttpRequestMessage cannot be sent
            // twice. Each attempt builds a new message from this buffer.
            var bufferedRequest = await BufferedHttpRequest
                .CreateAsync(request, cancellationToken)
                .ConfigureAwait(true);
            Exception? lastConnectionFailure = null;
            // An empty diagnosticId means no failure has been recorded yet, which decides between
            // Begin and CaptureFailure below.
            var diagnosticId = string.Empty;
            var diagnosticTimer = Stopwatch.StartNew();
            var failureKinds = new List<string>();
            var endpoint = SafeEndpoint(request.RequestUri);

            for (var attempt = 1; attempt <= TransientConnectionRecoveryPolicy.MaximumAttempts; attempt++)
            {
                // Both the lease and the per-attempt message are disposed at the end of each loop
                // iteration, whether the attempt succeeds or throws.
                using var lease = pool.Rent();
                using var attemptRequest = bufferedRequest.CreateRequest();

                try
                {
                    var response = await lease.Client
                        .SendAsync(attemptRequest, cancellationToken)
                        .ConfigureAwait(true);
                    // A recovery is logged only when an earlier attempt failed. A success on the
                    // first attempt creates no diagnostics.
                    if (attempt > 1)
                    {
                        ConnectionFailureDiagnostics.Complete(
                            diagnosticId,
                            endpoint,
                            request.RequestUri,
                            "recovered",
                            attempt,
                            diagnosticTimer.ElapsedMilliseconds,
                            failureKinds);
                        FileLogger.Info(
                            $"API connection recovered on fresh HTTPS client {attempt}/3. " +
                            $"Endpoint={endpoint}; Diagnostic={diagnosticId}");
                    }

                    return response;
                }
                catch (Exception exception)
                    when (TransientConnectionRecoveryPolicy.IsRecoverablePreDeliveryFailure(
                        exception,
                        cancellationToken.IsCancellationRequested))
                {
                    // The filter gets the exception and whether the caller's token is cancelled.
                    // Any exception that the filter rejects propagates at once, with no further
                    // attempts.
                    lastConnectionFailure = exception;
                    var failureKind = TransientConnectionRecoveryPolicy.DescribeFailureKind(exception);
                    failureKinds.Add(failureKind);
                    if (diagnosticId.Length == 0)
                    {
                        diagnosticId = ConnectionFailureDiagnostics.Begin(
                            request.RequestUri,
                            endpoint,
                            attempt,
                            TransientConnectionRecoveryPolicy.MaximumAttempts,
                            exception);
                    }
                    else
                    {
                        ConnectionFailureDiagnostics.CaptureFailure(
                            diagnosticId,
                            request.RequestUri,
                            endpoint,
                            attempt,
                            TransientConnectionRecoveryPolicy.MaximumAttempts,
                            exception);
                    }

                    // The pool is rotated using the failed lease's generation before the loop
                    // checks for the last attempt, so rotation also happens after the final
                    // failure.
                    pool.Rotate(lease.Generation);

                    if (attempt == TransientConnectionRecoveryPolicy.MaximumAttempts)
                    {
                        ConnectionFailureDiagnostics.Complete(
                            diagnosticId,
                            endpoint,
                            request.RequestUri,
                            "exhausted",
                            attempt,
                            diagnosticTimer.ElapsedMilliseconds,
                            failureKinds);
                        break;
                    }

                    FileLogger.Info(
                        $"API connection establishment failed before request delivery. Retired the HTTPS client and " +
                        $"retrying {attempt + 1}/3. " +
                        $"Endpoint={endpoint}; Diagnostic={diagnosticId}");
                    // If the token is cancelled during this delay, the delay throws out of the
                    // loop, and the wrapped exception below is never created.
                    await Task.Delay(
                        TransientConnectionRecoveryPolicy.DelayBeforeAttempt(attempt + 1),
                        cancellationToken).ConfigureAwait(true);
                }
            }

            // This line is reached only through the break after the last attempt. A success
            // returns earlier, and non-recoverable failures have already propagated.
            throw new HttpRequestException(
                $"API connection failed before request delivery after 3 " +
                $"fresh HTTPS clients. Diagnostic={diagnosticId}.",
                lastConnectionFailure);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                pool.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns the decoded value of the first query parameter whose name matches "action",
        /// ignoring case. For example, "?id=5&amp;Action=get%20list" gives "get list". A null URI
        /// or a missing parameter gives "unknown", and a bare "action" with no "=" gives an empty
        /// string.
        /// </summary>
        private static string SafeEndpoint(Uri? uri)
        {
            if (uri is null)
            {
                return "unknown";
            }

            foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = pair.IndexOf('=');
                var name = separator < 0 ? pair : pair[..separator];
                if (name.Equals("action", StringComparison.OrdinalIgnoreCase))
                {
                    var value = separator < 0 ? string.Empty : pair[(separator + 1)..];
                    // The '+' is replaced before unescaping because UnescapeDataString leaves plus
                    // signs unchanged.
                    return Uri.UnescapeDataString(value.Replace('+', ' '));
                }
            }

            return "unknown";
        }
    }

    /// <summary>
    /// Holds a snapshot of a request so it can be rebuilt for each attempt. Header values are
    /// copied into arrays when the snapshot is taken.
    /// </summary>
    private sealed record BufferedHttpRequest(
        HttpMethod Method,
        Uri? RequestUri,
        Version Version,
        HttpVersionPolicy VersionPolicy,
        IReadOnlyList<KeyValuePair<string, string[]>> Headers,
        byte[]? Content,
        IReadOnlyList<KeyValuePair<string, string[]>> ContentHeaders,
        IReadOnlyList<KeyValuePair<string, object?>> Options)
    {
        public static async Task<BufferedHttpRequest> CreateAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // Reading the content into a byte array consumes the original content. A request
            // without content keeps a null Content and gets an empty content header list.
            var content = request.Content is null
                ? null
                : await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(true);
            return new BufferedHttpRequest(
                request.Method,
                request.RequestUri,
                request.Version,
                request.VersionPolicy,
                request.Headers
                    .Select(header => new KeyValuePair<string, string[]>(header.Key, header.Value.ToArray()))
                    .ToArray(),
                content,
                request.Content?.Headers
                    .Select(header => new KeyValuePair<string, string[]>(header.Key, header.Value.ToArray()))
                    .ToArray() ?? Array.Empty<KeyValuePair<string, string[]>>(),
                request.Options
                    .Select(option => new KeyValuePair<string, object?>(option.Key, option.Value))
                    .ToArray());
        }

        public HttpRequestMessage CreateRequest()
        {
            var request = new HttpRequestMessage(Method, RequestUri)
            {
                Version = Version,
                VersionPolicy = VersionPolicy
            };

            foreach (var header in Headers)
            {
                // Headers are re-added without validation so the captured values are restored as
                // they were, without being parsed again.
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            foreach (var option in Options)
            {
                request.Options.Set(new HttpRequestOptionsKey<object?>(option.Key), option.Value);
            }

            if (Content is null)
            {
                return request;
            }

            // Each attempt gets a new ByteArrayContent over the same buffer. Content headers are
            // added afterwards because this content starts with its own header collection.
            request.Content = new ByteArrayContent(Content);
            foreach (var header in ContentHeaders)
            {
                request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            return request;
        }
    }
}
