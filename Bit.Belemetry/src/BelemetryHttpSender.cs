using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace Bit.Belemetry;

/// <summary>
/// Sends telemetry requests over HTTP or gRPC. It retries on a schedule, resends the items of a
/// partial success and reports what was delivered and what was rejected for good.
/// </summary>
internal sealed class BelemetryHttpSender : IDisposable
{
    /// <summary>
    /// HTTP statuses after which the very same request may succeed when it is sent again.
    /// </summary>
    private static readonly HashSet<int> _retryable = new()
    {
        (int)HttpStatusCode.RequestTimeout,              // 408
        (int)HttpStatusCode.TooManyRequests,             // 429
        439,
        (int)HttpStatusCode.InternalServerError,         // 500
        (int)HttpStatusCode.BadGateway,                  // 502
        (int)HttpStatusCode.ServiceUnavailable,          // 503
        (int)HttpStatusCode.GatewayTimeout,              // 504
    };

    /// <summary>
    /// The HTTP statuses the OpenTelemetry Protocol treats as retryable: 429 (Too Many Requests)
    /// and the gateway errors.
    /// </summary>
    private static readonly HashSet<int> _retryableOtlp = new() { 429, 502, 503, 504 };

    /// <summary>
    /// The grpc-status codes after which the call is sent again.
    /// </summary>
    private static readonly HashSet<int> _retryableGrpc = new() { 1, 4, 8, 10, 11, 14, 15 };

    /// <summary>
    /// The longest delay that is honored when the endpoint asks the caller to wait before sending
    /// again. A longer delay is capped to this value.
    /// </summary>
    private static readonly TimeSpan _maxRetryAfter = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The identification sent with every request, so whoever owns an endpoint can recognize the
    /// traffic while diagnosing a problem.
    /// </summary>
    internal static readonly string UserAgent = "Bit.Belemetry/" + BelemetrySettings.SdkVersion;

    /// <summary>
    /// The request option key the Blazor WebAssembly runtime reads its fetch options from.
    /// </summary>
    private static readonly HttpRequestOptionsKey<IDictionary<string, object?>> _fetchOptions = new("WebAssemblyFetchOptions");

    /// <summary>
    /// How long to wait before sending once more. The second attempt comes after one second and
    /// the third after three more seconds. In total, one attempt more than there are delays is made.
    /// </summary>
    internal TimeSpan[] Backoff { get; } = new[] { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3) };

    /// <summary>
    /// The <see cref="HttpClient"/> that sends requests which do not go over gRPC. Its timeout is
    /// infinite, because each attempt is bounded by a cancellation of its own.
    /// </summary>
    private readonly HttpClient _client;

    private readonly bool _ownsClient;

    private readonly Action<Exception?, string?> _diagnostic;
    private readonly Action<Exception?, string?> _warning;

    /// <summary>
    /// The <see cref="HttpClient"/> that sends gRPC requests. When a handler was supplied, it is
    /// <see cref="_client"/> itself. Otherwise it is a client of its own, created when the first
    /// gRPC request is sent.
    /// </summary>
    private HttpClient? _grpcClient;

    public BelemetryHttpSender(HttpMessageHandler? handler, Action<Exception?, string?> diagnostic, Action<Exception?, string?>? warning = null)
    {
        _diagnostic = diagnostic;
        _warning = warning ?? diagnostic;
        _ownsClient = true;
        // The client is built with disposeHandler set to false, so a supplied handler stays with
        // whoever passed it in and outlives this sender.
        _client = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);

        // Sending is bounded per attempt with a linked cancellation (see SendWithResultAsync), so the
        // client itself never times out.
        _client.Timeout = Timeout.InfiniteTimeSpan;

        // A supplied handler is used by a single client, which also sends the gRPC requests.
        if (handler is not null)
        {
            // Here the shared client also sends gRPC requests, so a supplied handler has to be
            // able to carry HTTP/2 for them.
            _grpcClient = _client;
        }
    }

    /// <summary>
    /// The <see cref="HttpClient"/> a request is sent with: gRPC requests apart from every other
    /// one, as explained on <see cref="_grpcClient"/>.
    /// </summary>
    private HttpClient Client(bool grpc)
    {
        if (!grpc)
        {
            return _client;
        }

        if (_grpcClient == null)
        {
            var grpcClient = new HttpClient(new SocketsHttpHandler(), disposeHandler: true)
            {
                Timeout = Timeout.InfiniteTimeSpan,
            };

            // Two concurrent first requests can each create a client. Only one of them is kept, and
            // the other one is disposed on the spot.
            _grpcClient = Interlocked.CompareExchange(ref _grpcClient, grpcClient, null) ?? grpcClient;
            if (!ReferenceEquals(grpcClient, _grpcClient))
            {
                grpcClient.Dispose();
            }
        }

        return _grpcClient;
    }

    /// <summary>
    /// Sends <paramref name="request"/> through <paramref name="exporter"/> without a consent mark.
    /// See the overload taking a <see cref="BelemetryConsentMark"/>.
    /// </summary>
    public Task<BelemetrySendResult> SendWithResultAsync(IBelemetryHttpExporter exporter, BelemetryHttpRequest request, bool retry, CancellationToken cancellationToken)
    {
        return SendWithResultAsync(exporter, request, retry, mark: default, cancellationToken);
    }

    /// <summary>
    /// Sends <paramref name="request"/>. When <paramref name="retry"/> is <c>false</c>, it is sent
    /// once. Otherwise it follows the <see cref="Backoff"/> schedule, and after a partial success
    /// (see <see cref="IBelemetryHttpExporter.GetRetryForPartialSuccess"/>) it sends only what
    /// remains. This method never throws. It returns the outcome, the request still to be sent and
    /// how many items were delivered and rejected for good.
    /// <paramref name="mark"/> is checked before every attempt and before every request is sent.
    /// When it reports that consent was withdrawn, the result is
    /// <see cref="BelemetrySendOutcome.Withdrawn"/>.
    /// </summary>
    public async Task<BelemetrySendResult> SendWithResultAsync(IBelemetryHttpExporter exporter, BelemetryHttpRequest request, bool retry, BelemetryConsentMark? mark, CancellationToken cancellationToken)
    {
        var attempts = retry ? Backoff.Length + 1 : 1;

        // A partial success that leaves items to send again on the last attempt gets one extra
        // attempt. This happens only once, and only when the remainder is smaller than what was sent.
        var extended = false;

        var grpc = IsGrpc(request);

        // Items delivered and rejected for good by the attempts so far, counted over the whole
        // request rather than over the remainder in hand.
        var delivered = 0;
        var rejected = 0;

        for (var attempt = 0; attempt < attempts; attempt++)
        {
            // No attempt is made once consent to the request was withdrawn.
            if (mark?.IsWithdrawn == true)
            {
                return new BelemetrySendResult(BelemetrySendOutcome.Withdrawn, request, delivered, rejected);
            }

            System.TimeSpan? retryAfter = null;

            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                // The longest a single attempt may take, both sending and reading the answer. This is
                // the exporter's timeout, or ten seconds when it sets none.
                timeout.CancelAfter(exporter.Timeout > TimeSpan.Zero ? exporter.Timeout : TimeSpan.FromSeconds(10));

                using var message = await CreateMessageAsync(exporter, request, timeout.Token);

                // Consent can be withdrawn while the message is being built.
                if (mark?.IsWithdrawn == true)
                {
                    return new BelemetrySendResult(BelemetrySendOutcome.Withdrawn, request, delivered, rejected);
                }

                using var response = await Client(grpc).SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token);

                var status = (int)response.StatusCode;

                // gRPC answers calls with 200 (OK) and reports their outcome in grpc-status, so the
                // HTTP status alone does not tell whether the call was delivered.
                if (grpc && status == 200)
                {
                    // The body is read before the status, because the trailing headers are only
                    // available once the body has been read to its end.
                    var gRpcBody = await ReadBodyAsync(response, timeout.Token);
                    var gRpcStatus = GetGrpcStatus(response);

                    // grpc-status 0 is a delivery. The answer may still report items it rejected.
                    if (gRpcStatus == 0)
                    {
                        var rejectedOk = ReportPartialSuccess(exporter, request, null, Unframe(gRpcBody));
                        // Items already counted by earlier partial successes are added to what
                        // this answer accounts for. The rejected count from the answer is
                        // subtracted from the remainder's size, floored at zero.
                        return new BelemetrySendResult(BelemetrySendOutcome.Delivered, request, delivered + Math.Max(0, request.Count - rejectedOk), rejected + rejectedOk);
                    }

                    // A missing status or a retryable one is tried again. Any other status rejects
                    // the request for good.
                    if (gRpcStatus is null || _retryableGrpc.Contains(gRpcStatus.Value))
                    {
                        _diagnostic(null, $"{exporter.Name}: {BelemetryUserInfo.Remove(request.Url)} answered grpc-status {gRpcStatus?.ToString(CultureInfo.InvariantCulture) ?? "(none)"}; will retry.");
                    }
                    else
                    {
                        _warning(null, $"{exporter.Name}: {BelemetryUserInfo.Remove(request.Url)} rejected the request with grpc-status {gRpcStatus} ({GetGrpcMessage(response)}); it is dropped.");
                        return new BelemetrySendResult(BelemetrySendOutcome.Rejected, request, delivered, rejected + request.Count);
                    }
                }
                else if (response.IsSuccessStatusCode)
                {
                    // Only a 200 (OK) or a 206 (PartialContent) can carry a partial success, so the
                    // body of any other success is left unread.
                    var body = status is 200 or 206 ? await ReadBodyAsync(response, timeout.Token) : null;
                    var mediaType = response.Content.Headers.ContentType?.MediaType;

                    // Protocol Buffers is kept as the bytes it arrived in. Anything else is read as text.
                    var responseText = body is not null && !IsProtobuf(mediaType) ? DecodeText(body, response.Content.Headers.ContentType?.CharSet) : null;

                    // The exporter decides what of a success is to be sent again.
                    var retryRequest = exporter.GetRetryForPartialSuccess(request, status, responseText, out var rejectedParts);
                    // The count is kept between zero and the request's item count, so a hook
                    // reporting more or fewer items cannot push the totals out of range. A request
                    // whose count is zero or less is not capped from above.
                    var rejectedItems = Math.Clamp(rejectedParts, 0, request.Count > 0 ? request.Count : int.MaxValue);

                    // Items rejected for good are warned about, whether or not the rest is sent again.
                    if (rejectedItems > 0)
                    {
                        _warning(null, $"{exporter.Name}: {BelemetryUserInfo.Remove(request.Url)} accepted the request but rejected {rejectedItems.ToString(CultureInfo.InvariantCulture)} of its items for good; they are dropped.");
                    }

                    if (retryRequest is not null)
                    {
                        _diagnostic(null, $"{exporter.Name}: partial success ({status}); retrying the rejected items.");

                        // The rejected items still get an attempt when the schedule would otherwise
                        // have ended just now.
                        if (attempt + 1 >= attempts && retryRequest.Body.Length < request.Body.Length && !extended)
                        {
                            attempts++;
                            extended = true;
                        }

                        // What this attempt delivered and rejected for good is counted before the
                        // remainder is sent.
                        delivered += Math.Max(0, request.Count - retryRequest.Count - rejectedItems);
                        rejected += rejectedItems;

                        // From here on, the remainder is what is sent, logged and returned, and
                        // its Count is what later results are measured against.
                        request = retryRequest;

                        // The partial success counts as an attempt, so the remainder waits out the
                        // same delay as a failure before it is sent.
                    }
                    else
                    {
                        // Rejections described in the body are added to those reported by the
                        // exporter's retry hook, before the delivered count is derived from them.
                        rejectedItems += ReportPartialSuccess(exporter, request, mediaType, body);

                        return new BelemetrySendResult(BelemetrySendOutcome.Delivered, request, delivered + Math.Max(0, request.Count - rejectedItems), rejected + rejectedItems);
                    }
                }
                // Sending the data again would meet the same answer, so it is dropped rather than
                // retried.
                else if (!exporter.IsRetryable(status))
                {
                    _warning(null, $"{exporter.Name}: {BelemetryUserInfo.Remove(request.Url)} rejected the request with {status}; it is dropped.");
                    return new BelemetrySendResult(BelemetrySendOutcome.Rejected, request, delivered, rejected + request.Count);
                }
                else
                {
                    retryAfter = GetRetryAfter(response);

                    _diagnostic(null, $"{exporter.Name}: {BelemetryUserInfo.Remove(request.Url)} answered {status}; will retry.");
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return new BelemetrySendResult(BelemetrySendOutcome.Failed, request, delivered, rejected);
            }
            catch (Exception ex)
            {
                _diagnostic(ex, exporter.Name + ": sending to " + BelemetryUserInfo.Remove(request.Url) + " failed.");
            }

            // No wait follows the last attempt of the schedule.
            if (attempt + 1 < attempts)
            {
                // A Retry-After from the endpoint takes precedence over the schedule. Attempts
                // past the end of the schedule reuse its last delay, and an empty schedule never
                // waits.
                var delay = retryAfter ?? (Backoff.Length > 0 ? Backoff[Math.Min(attempt, Backoff.Length - 1)] : TimeSpan.Zero);

                // A delay the endpoint asks for is capped, for instance the retry after value of a
                // 429 (Too Many Requests) answer.
                if (retryAfter.HasValue && delay > _maxRetryAfter)
                {
                    delay = _maxRetryAfter;
                }

                try
                {
                    // With a consent mark the wait goes through the mark, so it can react to
                    // consent being withdrawn as well as to cancellation.
                    await (mark?.DelayAsync(delay, cancellationToken) ?? Task.Delay(delay, cancellationToken));
                }
                catch (OperationCanceledException)
                {
                    return new BelemetrySendResult(BelemetrySendOutcome.Failed, request, delivered, rejected);
                }
            }
        }

        return new BelemetrySendResult(BelemetrySendOutcome.Failed, request, delivered, rejected);
    }

    /// <summary>
    /// Builds the message sent for a request. Gzip is applied here, gRPC bodies are framed, and
    /// the headers of the exporter and of the request are added.
    /// </summary>
    static async Task<HttpRequestMessage> CreateMessageAsync(IBelemetryHttpExporter exporter, BelemetryHttpRequest request, CancellationToken cancellationToken)
    {
        var body = request.Body;
        var encoding = request.ContentEncoding;
        var grpc = IsGrpc(request);

        if (string.Equals(encoding, "gzip", StringComparison.OrdinalIgnoreCase))
        {
            body = Gzip(body);
        }

        // The five byte prefix is part of the body a gRPC frame carries, the compression applies
        // to the message and not to the prefix, and its compressed flag tells the endpoint how to
        // read the message back.
        if (grpc)
        {
            // The compressed flag is set for any content encoding, not only for gzip.
            body = Frame(body, compressed: encoding is not null);
        }

        var content = new ByteArrayContent(body);
        content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);

        // gRPC names the encoding it applied through its own header, named after the standard one.
        if (encoding is not null && !grpc)
        {
            content.Headers.ContentEncoding.Add(encoding);
        }

        var message = new HttpRequestMessage(HttpMethod.Post, request.Url) { Content = content };

        if (grpc)
        {
            // gRPC runs over HTTP/2 only, so the request asks for exactly that version.
            message.Version = HttpVersion.Version20;
            message.VersionPolicy = HttpVersionPolicy.RequestVersionExact;

            // "te: trailers" is required of every gRPC request.
            message.Headers.TryAddWithoutValidation("te", "trailers");

            if (encoding is not null)
            {
                message.Headers.TryAddWithoutValidation("grpc-encoding", encoding);
            }
        }

        // The request's own headers are merged over the exporter's. A header that belongs to the
        // content rather than to the message is added to the content.
        var headers = request.Headers is { Count: > 0 } ? request.WithHeaders(exporter.Headers).Headers : exporter.Headers;

        foreach (var (name, value) in headers)
        {
            // TryAddWithoutValidation fails for content headers such as Content-Type on the
            // message's header collection. Such headers are then placed on the content.
            if (!message.Headers.TryAddWithoutValidation(name, value))
            {
                content.Headers.TryAddWithoutValidation(name, value);
            }
        }

        // The version of the SDK is sent with every request so, whoever owns an endpoint, can
        // recognize this traffic while diagnosing a problem.
        if (message.Headers.UserAgent.Count == 0)
        {
            message.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
        }

        // The exporter prepares the message last, once it is in its final state.
        await exporter.PrepareAsync(message, cancellationToken);
        return message;
    }

    /// <summary>
    /// Whether <paramref name="request"/> carries a gRPC call, which is sent framed over HTTP/2.
    /// </summary>
    internal static bool IsGrpc(BelemetryHttpRequest request)
    {
        return string.Equals(request.ContentType, "application/grpc", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Wraps <paramref name="body"/> in the five byte prefix every gRPC message carries. One byte
    /// tells whether the message is compressed and four big endian bytes give its length.
    /// </summary>
    internal static byte[] Frame(byte[] body, bool compressed)
    {
        var framed = new byte[body.Length + 5];
        framed[0] = compressed ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32BigEndian(framed.AsSpan(1, 4), (uint)body.Length);
        body.CopyTo(framed, 5);
        return framed;
    }

    /// <summary>
    /// The grpc-status a gRPC answer carries, read from the trailing headers and otherwise from the
    /// headers. <c>null</c> when neither carries it.
    /// </summary>
    private static int? GetGrpcStatus(HttpResponseMessage response)
    {
        if (TryGetHeader(response.TrailingHeaders, "grpc-status", out var trailing) && int.TryParse(trailing, NumberStyles.Integer, CultureInfo.InvariantCulture, out var status))
        {
            return status;
        }

        if (TryGetHeader(response.Headers, "grpc-status", out var header) && int.TryParse(header, NumberStyles.Integer, CultureInfo.InvariantCulture, out status))
        {
            return status;
        }

        return null;
    }

    /// <summary>
    /// The human readable cause the collector gives with its verdict. It arrives percent encoded
    /// and is unescaped so the warning is readable. Empty when neither the trailing headers nor the
    /// headers carry it.
    /// </summary>
    private static string GetGrpcMessage(HttpResponseMessage response)
    {
        if (TryGetHeader(response.TrailingHeaders, "grpc-message", out var trailing))
        {
            return Uri.UnescapeDataString(trailing);
        }

        if (TryGetHeader(response.Headers, "grpc-message", out var header))
        {
            return Uri.UnescapeDataString(header);
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads a header. When it has several values, the first one represents it.
    /// </summary>
    private static bool TryGetHeader(HttpHeaders headers, string name, out string value)
    {
        if (headers.TryGetValues(name, out var values))
        {
            var first = values.FirstOrDefault();
            if (first is not null)
            {
                value = first;
                return true;
            }
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Compresses <paramref name="body"/> with gzip at the fastest compression level.
    /// </summary>
    private static byte[] Gzip(byte[] body)
    {
        using var buffer = new MemoryStream();
        using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
        {
            gzip.Write(body);
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Reads a response body of at most 4 MiB whole. This method never throws. It returns
    /// <c>null</c> when the body is empty, is declared or turns out too long, or cannot be read.
    /// </summary>
    private static async Task<byte[]?> ReadBodyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // A body declared as too long is not read at all: it would be completely allocated
            // before the limit could be checked while copying it.
            if (response.Content.Headers.ContentLength is > 4 * 1024 * 1024 or 0)
            {
                return null;
            }

            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var body = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int read;

            // A body whose length is not declared is checked while it is copied.
            while ((read = await stream.ReadAsync(chunk, cancellationToken)) > 0)
            {
                // The body is checked before each chunk is written, so the buffer never grows past
                // 4 MiB.
                if (body.Length + read > 4 * 1024 * 1024)
                {
                    return null;
                }

                body.Write(chunk, 0, read);
            }

            return body.Length == 0 ? null : body.ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The text of a body. It is read as UTF-8 unless the response names another charset, and a
    /// byte order mark takes precedence over both.
    /// </summary>
    internal static string DecodeText(byte[] body, string? charset)
    {
        var encoding = Encoding.UTF8;

        if (!string.IsNullOrWhiteSpace(charset))
        {
            try
            {
                // Some servers quote the charset value, so whitespace and double quotes are
                // stripped before the lookup.
                encoding = Encoding.GetEncoding(charset.Trim().Trim('"'));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            {
                // An unknown charset falls back to UTF-8.
            }
        }

        using var reader = new StreamReader(new MemoryStream(body), encoding, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Whether a media type is Protocol Buffers, whose body has to be kept as bytes rather than
    /// read as text.
    /// </summary>
    private static bool IsProtobuf(string? mediaType)
    {
        return mediaType is not null && mediaType.Contains("protobuf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The first message of a gRPC body, without its five byte prefix. Returns <c>null</c> when
    /// the body is too short, when the message is compressed or when the declared length exceeds
    /// the body.
    /// </summary>
    internal static byte[]? Unframe(byte[]? body)
    {
        // A compressed message, flagged by a first byte other than 0, is returned as null rather
        // than decoded.
        if (body is not { Length: >= 5 } || body[0] != 0)
        {
            return null;
        }

        var length = BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(1, 4));
        // The comparison is made in unsigned arithmetic, and it keeps the later cast to int in
        // range.
        if (length > body.Length - 5)
        {
            return null;
        }

        return body.AsSpan(5, (int)length).ToArray();
    }

    /// <summary>
    /// Calls the exporter's <see cref="IBelemetryHttpExporter.DescribePartialSuccess"/>. When it
    /// describes a partial success, this warns about it and returns how many items were rejected,
    /// clamped to the size of the request. Otherwise, or when the hook fails, it returns 0.
    /// </summary>
    private int ReportPartialSuccess(IBelemetryHttpExporter exporter, BelemetryHttpRequest request, string? mediaType, byte[]? body)
    {
        try
        {
            if (body is null)
            {
                return 0;
            }

            var rejected = exporter.DescribePartialSuccess(mediaType, body, out var count);

            if (rejected is null)
            {
                return 0;
            }

            _warning(null, $"{exporter.Name}: {BelemetryUserInfo.Remove(request.Url)} accepted the request but {rejected}.");

            // The hook's count may be wider than int, so it is clamped before the cast.
            return (int)Math.Clamp(count, 0, request.Count > 0 ? request.Count : int.MaxValue);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// The delay the endpoint asks for with a Retry-After header: a delay in seconds or a date in
    /// the future. <c>null</c> when the header is missing or could not be parsed.
    /// </summary>
    private static TimeSpan? GetRetryAfter(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;

        if (retryAfter?.Delta is { } delta)
        {
            return delta;
        }

        if (retryAfter?.Date is { } date)
        {
            // A date already in the past means sending again without waiting.
            var delay = date - DateTimeOffset.UtcNow;
            return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
        }

        return null;
    }

    public void Dispose()
    {
        if (_ownsClient)
        {
            _client.Dispose();
        }

        // A gRPC client that is the same instance as the main client was already disposed above,
        // so it is not disposed twice.
        if (_grpcClient is not null && !ReferenceEquals(_grpcClient, _client))
        {
            _grpcClient.Dispose();
        }
    }

    /// <summary>
    /// Whether the very same request can succeed when it is sent again after this HTTP status.
    /// An exporter can impose its own rule through <see cref="IBelemetryHttpExporter.IsRetryable"/>.
    /// </summary>
    internal static bool IsRetryable(HttpStatusCode status)
    {
        return _retryable.Contains((int)status);
    }

    /// <summary>
    /// Whether the OpenTelemetry Protocol treats this HTTP status as retryable: 429
    /// (Too Many Requests) or one of the gateway errors.
    /// </summary>
    internal static bool IsOtlpRetryable(int status)
    {
        return _retryableOtlp.Contains(status);
    }
}
