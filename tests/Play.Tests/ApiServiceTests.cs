using System.Net;
using SoldaLio.Launcher.Models;
using SoldaLio.Launcher.Services;

namespace Play.Tests;

/// <summary>
/// The services that talk to the launcher API, answered by the test's own handler; the base URL
/// stays the fixed one.
/// </summary>
public sealed class ApiServiceTests : GameRoot
{
    private const string Api = "https://game-launcher.example/api/launcher";

    private static AnswerHandler Answers(params (HttpStatusCode Status, string Body)[] answers) =>
        new(call => AnswerHandler.Json(answers[Math.Min(call, answers.Length) - 1].Status, answers[Math.Min(call, answers.Length) - 1].Body));

    private static Func<HttpRequestMessage> Get() => () => new HttpRequestMessage(HttpMethod.Get, Api + "/x.php");

    [Fact]
    public async Task StatusGivesTheCountsOfAnOkAnswerAndNullOtherwise()
    {
        var handler = Answers(
            (HttpStatusCode.OK, """{"ok":true,"onlinePlayers":12,"registeredAccounts":300}"""),
            (HttpStatusCode.OK, """{"ok":false,"message":"Servidor en mantenimiento"}"""),
            (HttpStatusCode.InternalServerError, "down"));
        var service = new StatusService(handler.Client(), Logger);

        var status = await service.FetchAsync(CancellationToken.None);
        var notOk = await service.FetchAsync(CancellationToken.None);
        var failed = await service.FetchAsync(CancellationToken.None);

        Assert.Equal((12, 300), (status!.OnlinePlayers, status.RegisteredAccounts));
        Assert.Equal(Api + "/status.php", handler.Requests[0].RequestUri!.ToString());
        Assert.Null(notOk);
        Assert.Null(failed);
        Assert.Contains("[WARN] Servidor en mantenimiento", Logger.Text);
        Assert.Contains("[WARN] Launcher status unavailable: Estado del servidor: el servidor respondió con datos inválidos.", Logger.Text);
    }

    [Fact]
    public async Task WebLoginPostsTheDeviceHashAndReadsTheAnswers()
    {
        var handler = Answers(
            (HttpStatusCode.OK, """{"ok":true,"requestToken":"rt-1","authUrl":"https://portal.test/auth","expiresIn":120}"""),
            (HttpStatusCode.OK, """{"ok":true,"status":"authorized","authToken":"tok","expiresAt":"2030-01-01T00:00:00Z","account":{"username":"neo","maxClients":3,"character":{"name":"Trinity","level":130}}}"""));
        var service = new LauncherAuthService(handler.Client(), Logger);

        var start = await service.StartAsync("HWID", CancellationToken.None);
        var status = await service.CheckStatusAsync(start.RequestToken, "HWID", CancellationToken.None);

        Assert.Equal(("rt-1", "https://portal.test/auth"), (start.RequestToken, start.AuthUrl));
        Assert.Equal(Api + "/auth-start.php", handler.Requests[0].RequestUri!.ToString());
        Assert.Contains("\"hwidHash\":\"HWID\"", handler.Bodies[0]);
        Assert.Equal(Api + "/auth-status.php", handler.Requests[1].RequestUri!.ToString());
        Assert.Contains("\"requestToken\":\"rt-1\"", handler.Bodies[1]);
        Assert.Equal(("authorized", "tok", "neo", 3, "Trinity"), (status.Status, status.AuthToken, status.Account.Username, status.Account.MaxClients, status.Account.Character!.Name));
    }

    [Fact]
    public async Task ARefusedWebLoginThrowsTheServerMessageOrAFixedText()
    {
        var handler = Answers(
            (HttpStatusCode.OK, """{"ok":false,"message":"Código vencido"}"""),
            (HttpStatusCode.OK, """{"ok":false,"message":""}"""));
        var service = new LauncherAuthService(handler.Client(), Logger);

        var withMessage = await Assert.ThrowsAsync<InvalidOperationException>(() => service.StartAsync("HWID", CancellationToken.None));
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => service.CheckStatusAsync("rt", "HWID", CancellationToken.None));

        Assert.Equal("Código vencido", withMessage.Message);
        Assert.Equal("Launcher auth status failed.", empty.Message);
    }

    [Fact]
    public async Task TheDeviceCheckReturnsAllowedOrABlockAndThrowsOnOtherFailures()
    {
        var handler = Answers(
            (HttpStatusCode.OK, """{"ok":true,"allowed":true}"""),
            (HttpStatusCode.Forbidden, """{"ok":true,"allowed":false,"reason":"hwid","message":"Equipo bloqueado","expiresAt":"2030-01-01"}"""),
            (HttpStatusCode.InternalServerError, """{"ok":false}"""));
        var service = new SecurityService(handler.Client(), Logger);

        var allowed = await service.CheckDeviceAsync("HWID", 7, CancellationToken.None);
        var blocked = await service.CheckDeviceAsync("HWID", 7, CancellationToken.None);
        var failure = await Assert.ThrowsAsync<LauncherHttpException>(() => service.CheckDeviceAsync("HWID", 7, CancellationToken.None));

        Assert.True(allowed.Allowed);
        Assert.Contains("\"hwid_hash\":\"HWID\"", handler.Bodies[0]);
        Assert.Equal((false, "hwid", "Equipo bloqueado"), (blocked.Allowed, blocked.Reason, blocked.Message));
        Assert.Equal(500, failure.StatusCode);
    }

    [Fact]
    public async Task ProcessRulesAreReturnedOrEmptyOnFailure()
    {
        var handler = Answers(
            (HttpStatusCode.OK, """{"ok":true,"rules":[{"name":"speedhack","match":"contains"}]}"""),
            (HttpStatusCode.OK, "not json"));
        var service = new SecurityService(handler.Client(), Logger);

        var rules = await service.FetchProcessRulesAsync(CancellationToken.None);
        var failed = await service.FetchProcessRulesAsync(CancellationToken.None);

        Assert.Equal(("speedhack", "contains", "block"), (rules.Single().Name, rules.Single().Match, rules.Single().Action));
        Assert.Empty(failed);
    }

    [Fact]
    public async Task ASessionWithoutAManifestReturnsItsToken()
    {
        var handler = Answers((HttpStatusCode.OK, """{"ok":true,"token":"session-1","expiresIn":300,"maxClients":2}"""));

        using var session = await new SessionService(handler.Client(), Logger).CreateSessionAsync(5, 6, "HWID", true, "auth", CancellationToken.None);

        Assert.Equal(("session-1", 300, 2), (session.Token, session.ExpiresIn, session.MaxClients));
        Assert.Contains("\"auth_token\":\"auth\"", handler.Bodies[0]);
        Assert.Null(session.AssetContext);
    }

    [Fact]
    public async Task KeysWithoutAVerifiedManifestOrAZeroExpiryRefuseTheSession()
    {
        var handler = Answers(
            (HttpStatusCode.OK, """{"ok":true,"token":"session-1","expiresIn":300,"assetKeys":{"manifestSha256":"AA","keys":[]}}"""),
            (HttpStatusCode.OK, """{"ok":true,"token":"session-2","expiresIn":0}"""));
        var service = new SessionService(handler.Client(), Logger);

        var keys = await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateSessionAsync(5, 6, "HWID", true, "auth", CancellationToken.None));
        var expired = await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateSessionAsync(5, 6, "HWID", true, "auth", CancellationToken.None));

        Assert.Equal("Claves recibidas sin manifiesto verificado.", keys.Message);
        Assert.Equal("No se pudo autorizar la sesion del launcher.", expired.Message);
    }

    [Fact]
    public async Task ApiJsonClientRefusesOversizedInvalidAndEmptyBodiesAndPassesAllowedForbidden()
    {
        var oversized = Answers((HttpStatusCode.OK, new string('x', 100))).Client();
        var invalid = Answers((HttpStatusCode.OK, "not json")).Client();
        var empty = Answers((HttpStatusCode.OK, "")).Client();
        var forbidden = Answers((HttpStatusCode.Forbidden, """{"ok":true}""")).Client();

        var tooBig = await Assert.ThrowsAsync<LauncherHttpException>(() => ApiJsonClient.SendAsync(oversized, Get(), "Prueba", 64, CancellationToken.None));
        using var invalidResponse = await ApiJsonClient.SendAsync(invalid, Get(), "Prueba", 64, CancellationToken.None);
        var unreadable = Assert.Throws<LauncherHttpException>(() => invalidResponse.Read<LauncherStatusResponse>());
        var nothing = await Assert.ThrowsAsync<LauncherHttpException>(() => ApiJsonClient.SendAsync(empty, Get(), "Prueba", 64, CancellationToken.None));
        using var allowed = await ApiJsonClient.SendAsync(forbidden, Get(), "Prueba", 64, CancellationToken.None, allowForbiddenJson: true);

        Assert.Equal("unexpected", tooBig.Kind);
        Assert.Equal(("invalid", "Prueba: el servidor respondió con datos inválidos."), (unreadable.Kind, unreadable.Message));
        Assert.Equal("network", nothing.Kind);
        Assert.False(allowed.IsSuccess);
        Assert.True(allowed.Read<LauncherStatusResponse>().Ok);
    }

    [Fact]
    public async Task ApiJsonClientRetriesAnUnreachableServerIntoTheNetworkErrorButLetsTheCallerCancel()
    {
        var refused = new AnswerHandler(_ => throw new HttpRequestException("Connection refused"));
        var stalling = new Stalling();
        var waits = new Recorder<TimeSpan>();

        var unreachable = await Assert.ThrowsAsync<LauncherHttpException>(() => ApiJsonClient.SendAsync(refused.Client(), Get(), "Manifest", 64, CancellationToken.None, retryGet: true, waiting: waits));
        var timedOut = await Assert.ThrowsAsync<LauncherHttpException>(() => ApiJsonClient.SendWithTimeoutsAsync(new HttpClient(stalling), Get(), "Manifest", 64, CancellationToken.None, true, null, false, TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(30)));
        var stalledCalls = stalling.Calls;
        using var caller = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ApiJsonClient.SendWithTimeoutsAsync(new HttpClient(stalling), Get(), "Manifest", 64, caller.Token, false, null, false, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30)));

        Assert.Equal(("network", 3), (unreachable.Kind, refused.Calls));
        Assert.Equal([TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(600)], waits.Values);
        Assert.Equal(("network", 3), (timedOut.Kind, stalledCalls));
    }

    /// <summary>Never answers: waits until the request is cancelled.</summary>
    private sealed class Stalling : HttpMessageHandler
    {
        public int Calls;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            await Task.Delay(Timeout.Infinite, cancellationToken);
            throw new InvalidOperationException();
        }
    }
}
