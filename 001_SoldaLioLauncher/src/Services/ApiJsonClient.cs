/*
 * Sends an HTTP request through RequestBehavior.UnavailabilityAwareAsync under a per-request and
 * an overall timeout, reads the body into memory up to a byte limit, and wraps it in an
 * ApiJsonResponse for JSON reading. Failures surface as LauncherHttpException, whose message
 * ApiErrorPresenter builds from the phase, a failure kind and the status. With retryGet, up to
 * three attempts are made, each with a freshly built request and a growing delay. The body buffer
 * is zeroed when the ApiJsonResponse is disposed.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SoldaLio.Launcher.Services;

public sealed class LauncherHttpException(
    string phase,
    string kind,
    int? statusCode = null,
    TimeSpan? waitTime = null)
    : InvalidOperationException(ApiErrorPresenter.Message(phase, kind, statusCode))
{
    public string Kind { get; } = kind;
    public int? StatusCode { get; } = statusCode;
    public TimeSpan? WaitTime { get; } = waitTime;
}

/// <summary>
/// Owns the body buffer; only the first count bytes are data, because the array can be larger than
/// the body.
/// </summary>
public sealed class ApiJsonResponse(byte[] bytes, int count, HttpStatusCode status, string phase) : IDisposable
{
    public bool IsSuccess => (int)status is >= 200 and <= 299;
    public string Text => Encoding.UTF8.GetString(bytes, 0, count);
    public T Read<T>() where T : class
    {
        try
        {
            // JSON null and malformed text both become an "invalid" LauncherHttpException carrying
            // the status; property names match case-insensitively.
            return JsonSerializer.Deserialize<T>(
                       bytes.AsSpan(0, count),
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? throw new JsonException();
        }
        catch(JsonException)
        {
            throw new LauncherHttpException(phase, "invalid", (int)status);
        }
    }
    /// <summary>
    /// Zeroes the whole array, including unused capacity beyond count, so afterwards Text and Read
    /// see only zeros.
    /// </summary>
    public void Dispose() => CryptographicOperations.ZeroMemory(bytes);
}

public static class ApiJsonClient
{
    public static async Task<ApiJsonResponse> SendAsync(
        HttpClient client,
        Func<HttpRequestMessage> requestFactory,
        string phase,
        int limit,
        CancellationToken cancellation,
        bool retryGet = false,
        IProgress<TimeSpan>? waiting = null,
        bool allowForbiddenJson = false)
    {
        // Passes 15 seconds as the per-request timeout and 45 seconds as the budget for the whole
        // call, retries and delays included.
        return await SendWithTimeoutsAsync(
            client, requestFactory, phase, limit, cancellation, retryGet, waiting,
            allowForbiddenJson, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(45))
            .ConfigureAwait(false);
    }

    internal static async Task<ApiJsonResponse> SendWithTimeoutsAsync(
        HttpClient client,
        Func<HttpRequestMessage> requestFactory,
        string phase,
        int limit,
        CancellationToken cancellation,
        bool retryGet,
        IProgress<TimeSpan>? waiting,
        bool allowForbiddenJson,
        TimeSpan requestTimeout,
        TimeSpan totalTimeout)
    {
        // One token covers both caller cancellation and the total budget, so reads, delays and
        // retries all stop when either fires.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(totalTimeout);
        var attempts = retryGet ? 3 : 1;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            // An HttpRequestMessage can be sent only once, so every attempt builds a new one from
            // the factory.
            using var request = requestFactory();
            using var annotatedCancellation = new CancellationTokenSource();
            using var response = await RequestBehavior.UnavailabilityAwareAsync(
                (_, annotated) => {
                    if(attempt > 0)
                        RequestFactoryScope.MarkCurrentAttemptRetry(request);

                    // Completing at headers lets the body be streamed and cut off at limit instead
                    // of being buffered in full first.
                    return client.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        annotated);
                },
                requestTimeout,
                totalTimeout,
                timeout.Token,
                annotatedCancellation,
                allowForbiddenJson).ConfigureAwait(false);
            // Timeouts and transport errors inside this block are swallowed only while attempts
            // remain; on the final attempt they propagate unchanged.
            try
            {
                // With allowForbiddenJson, any non-2xx status other than 403 fails at once with
                // kind "http" and the Retry-After wait; this exception is not caught below, so it
                // is never retried. A 403 falls through so its JSON body is read, and without the
                // flag error bodies are read and returned like any other.
                if(!response.IsSuccessStatusCode && allowForbiddenJson &&
                   response.StatusCode != HttpStatusCode.Forbidden)
                    throw new LauncherHttpException(
                        phase, "http", (int)response.StatusCode,
                        RetryAfter.Get(response.Headers, DateTimeOffset.UtcNow));

                // A GET whose declared length already exceeds limit is not read: earlier attempts
                // wait 300 ms, then 600 ms, and retry, and the last one throws "unexpected";
                // continue skips the shared delay below, so the wait is not doubled.
                if(response.RequestMessage?.Method == HttpMethod.Get &&
                   response.Content.Headers.ContentLength.HasValue &&
                   response.Content.Headers.ContentLength.Value > limit)
                {
                    if(attempt + 1 == attempts)
                        throw new LauncherHttpException(phase, "unexpected");
                    waiting?.Report(TimeSpan.FromMilliseconds(300 * (attempt + 1)));
                    await Task.Delay(
                            TimeSpan.FromMilliseconds(300 * (attempt + 1)), timeout.Token)
                        .ConfigureAwait(false);
                    continue;
                }

                await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token)
                    .ConfigureAwait(false);
                var buffer = new byte[64 * 1024];
                // Capacity follows Content-Length but never exceeds limit; e.g. limit 1 MiB with
                // length 2000 gives 2000, and no length gives 64 KiB.
                var data = new MemoryStream(Math.Min(
                    limit,
                    response.Content.Headers.ContentLength is > 0 and { } length && length < int.MaxValue
                        ? (int)length
                        : 64 * 1024));
                var total = 0;

                while(true)
                {
                    var count = await stream.ReadAsync(buffer, timeout.Token).ConfigureAwait(false);
                    if(count == 0)
                        break;

                    // Catches bodies with no or understated length; on a non-final attempt the
                    // data is replaced by an empty stream, so the attempt counts as failed and is
                    // retried.
                    if(total + count > limit)
                    {
                        if(attempt + 1 == attempts)
                            throw new LauncherHttpException(phase, "unexpected");
                        data = new MemoryStream();
                        break;
                    }

                    await data.WriteAsync(buffer.AsMemory(0, count), timeout.Token)
                        .ConfigureAwait(false);
                    total += count;
                }

                // An empty body is never returned and leads to a retry. GetBuffer hands over the
                // backing array without copying, so the real length is passed separately.
                if(data.Length > 0)
                    return new ApiJsonResponse(data.GetBuffer(), (int)data.Length, response.StatusCode, phase);
            }
            catch(TaskCanceledException) when(attempt + 1 < attempts)
            {
            }
            catch(HttpRequestException) when(attempt + 1 < attempts)
            {
            }

            // The delay uses the overall token, so once the total timeout has fired the call ends
            // here with a cancellation exception instead of retrying.
            if(attempt + 1 < attempts)
            {
                waiting?.Report(TimeSpan.FromMilliseconds(300 * (attempt + 1)));
                await Task.Delay(TimeSpan.FromMilliseconds(300 * (attempt + 1)), timeout.Token)
                    .ConfigureAwait(false);
            }
        }

        // Reached only when the final attempt read an empty body; every other final outcome
        // returns or throws earlier.
        throw new LauncherHttpException(phase, "network");
    }
}
