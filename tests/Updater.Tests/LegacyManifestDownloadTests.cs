/*
 * Tests the legacy manifest download and the JSON HTTP client against an AnswerHandler that picks
 * each answer from the call count, so no test reaches a real server. One test feeds busy answers
 * and then an envelope that must fail its signature check, and counts the fetches and retry log
 * lines. The others check the body size limit, a 403 returned as a body when allowed, and how many
 * times a failing GET is retried.
 */
using System.Net;
using SoldaLio.Launcher.Services;
using SoldaLio.Runtime;

namespace Updater.Tests;

public sealed class LegacyManifestDownloadTests
{
    [Fact]
    public async Task AnEnvelopeWhoseSignatureFailsIsRefusedAfterRetriedFetches()
    {
        var envelope = Envelopes.Unverifiable("{\"launcher\":{}}");
        // Early calls answer 503 "busy" and later calls return the envelope, so the download has
        // to retry before it sees a signature to check; the assertions below pin the number of
        // fetches and retry lines this produces.
        var handler = new AnswerHandler(call => call < 3 ? AnswerHandler.Json(HttpStatusCode.ServiceUnavailable, "busy") : AnswerHandler.Json(HttpStatusCode.OK, envelope));
        var log = new List<string>();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            LegacyManifestDownload.FetchAsync(new HttpClient(handler), log.Add, CancellationToken.None));

        // The refusal surfaces as an InvalidOperationException carrying the signature message, not
        // as an HTTP error.
        Assert.Equal("La firma del manifiesto no es valida.", error.Message);
        Assert.Equal(3, handler.Calls);
        Assert.Equal(3, log.Count(line => line == "Legacy manifest: retry in 12 seconds."));
        // With no log line containing "verified", the envelope was refused without ever being
        // reported as checked.
        Assert.DoesNotContain(log, line => line.Contains("verified"));
    }

    [Fact]
    public async Task ABodyOverTheLimitFailsWithKindSize()
    {
        // The body is 65 characters of 'x', one more than the limit of 64 passed below, so it just
        // crosses the limit.
        var client = new HttpClient(new AnswerHandler(_ => AnswerHandler.Json(HttpStatusCode.OK, new string('x', 65))));

        var error = await Assert.ThrowsAsync<LauncherHttpException>(() =>
            ApiJsonClient.SendAsync(client, () => new HttpRequestMessage(HttpMethod.Get, "https://api.test/a"), "Prueba", 64, CancellationToken.None));

        Assert.Equal("size", error.Kind);
    }

    [Fact]
    public async Task AForbiddenAnswerIsReturnedAsABodyWhenAllowed()
    {
        var client = new HttpClient(new AnswerHandler(_ => AnswerHandler.Json(HttpStatusCode.Forbidden, "{\"ok\":true}")));

        // With allowForbiddenJson the 403 comes back as a response whose text can be read, instead
        // of a thrown error, while IsSuccess still reports the failure.
        using var response = await ApiJsonClient.SendAsync(client, () => new HttpRequestMessage(HttpMethod.Post, "https://api.test/a"), "Prueba", 1024, CancellationToken.None, allowForbiddenJson: true);

        Assert.False(response.IsSuccess);
        Assert.Equal("{\"ok\":true}", response.Text);
    }

    [Fact]
    public async Task ARetriedGetThatKeepsFailingIsTriedThreeTimes()
    {
        // Every call answers 500, so retryGet uses up its attempts, and the final error keeps the
        // kind "status" and the last status code.
        var handler = new AnswerHandler(_ => AnswerHandler.Json(HttpStatusCode.InternalServerError, "down"));

        var error = await Assert.ThrowsAsync<LauncherHttpException>(() =>
            ApiJsonClient.SendAsync(new HttpClient(handler), () => new HttpRequestMessage(HttpMethod.Get, "https://api.test/a"), "Prueba", 1024, CancellationToken.None, retryGet: true));

        Assert.Equal(3, handler.Calls);
        Assert.Equal("status", error.Kind);
        Assert.Equal(500, error.StatusCode);
    }
}
