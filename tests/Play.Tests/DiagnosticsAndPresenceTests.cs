/*
 * Tests how the display log is filtered, how expiry dates and the local version are parsed, how
 * the presence activity text is built, and how presence frames are exchanged over IPC. The log
 * test writes through the shared Logger, reads the shown text and then clears it. The IPC test
 * connects a named pipe server and client inside the process. The server end plays the peer: it
 * reads frames with ReadFrameAsync and writes replies with WriteJsonAsync, while the service's own
 * methods drive the client end.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using SoldaLio.Launcher.Services;

namespace Play.Tests;

public sealed class DiagnosticsAndPresenceTests : GameRoot
{
    [Fact]
    public void TheShownLogDropsManifestLinesAndHidesUrlsUntilCleared()
    {
        Logger.Info("Fetching manifest from https://game-launcher.example/api/launcher/manifest.php");
        Logger.Info("Manifest verified.");
        Logger.Warn("Download from https://patch.example/p.zip failed (timeout)");

        // The shown text is read before clearing, because ClearCurrentLog empties both the shown
        // log and the file at Paths.CurrentLogPath, as the last two asserts check.
        var shown = Logger.ReadDisplayLog();
        Logger.ClearCurrentLog();

        // The URL in a warning is replaced by a placeholder, and the two info lines about the
        // manifest are left out entirely.
        Assert.EndsWith("[WARN] Download from [servidor] failed (timeout)", shown);
        // "anifest" matches both "Manifest" and "manifest", so no trace of the dropped lines may
        // remain in either casing.
        Assert.DoesNotContain("anifest", shown);
        Assert.Equal("", Logger.ReadDisplayLog());
        Assert.Equal("", File.ReadAllText(Paths.CurrentLogPath));
    }

    [Fact]
    public void AccountExpiryReadsUtcAndVersionReadsWholeNumbersOnly()
    {
        Assert.True(AccountExpiry.TryParseUtc("2030-01-01T00:00:00", out var plain));
        Assert.True(AccountExpiry.TryParseUtc("2030-01-01T02:00:00+02:00", out var offset));
        // This one tuple checks two things. A value with no offset is read with a zero offset. A
        // value carrying +02:00 equals it as an instant, since 02:00 at +02:00 is midnight UTC and
        // DateTimeOffset equality compares UTC instants.
        Assert.Equal((TimeSpan.Zero, plain), (plain.Offset, offset));
        Assert.False(AccountExpiry.TryParseUtc("", out _));

        var version = new VersionService(Paths);
        // When version.dat does not exist, the version reads as 0.
        Assert.Equal(0, version.GetLocalVersion());
        // Surrounding whitespace and a trailing newline are accepted, so this gives 1042, while a
        // leading letter makes the whole value read as 0.
        Write("version.dat", " 1042\n");
        Assert.Equal(1042, version.GetLocalVersion());
        Write("version.dat", "v1042");
        Assert.Equal(0, version.GetLocalVersion());
    }

    [Fact]
    public void ActivitiesShowTheCharacterOnlyWhenFreshAndOnline()
    {
        // When the first flag is false, only the launcher state is shown. When the second flag is
        // false, the generic playing text appears without the character.
        Assert.Equal(new DiscordActivity("SoldaLio", "En el launcher"), DiscordPresenceService.CreateActivity(false, true, true, "Neo", "Trojan", 130));
        Assert.Equal(new DiscordActivity("Cielo [Server]", "Jugando SoldaLio"), DiscordPresenceService.CreateActivity(true, false, true, "Neo", "Trojan", 130));
        // A name made only of a control character cleans to nothing, so the generic text is used
        // even with both flags true.
        Assert.Equal(new DiscordActivity("Cielo [Server]", "Jugando SoldaLio"), DiscordPresenceService.CreateActivity(true, true, true, "\u0007", "Trojan", 130));
        // The zero-width space is removed, leaving "Neo", and a level of 0 is shown as Lv. 1.
        Assert.Equal(new DiscordActivity("Cielo [Server]", "Neo - Trojan Lv. 1"), DiscordPresenceService.CreateActivity(true, true, true, "Ne\u200Bo", "Trojan", 0));
        // The newline is dropped. The limit of 3 then counts UTF-8 bytes: "a" (1) plus "é" (2)
        // reaches 3, and "€" would add 3 more, so it is cut.
        Assert.Equal("aé", DiscordPresenceService.CleanText("a\né€", 3));
    }

    /// <summary>
    /// Reads one frame: an 8-byte header holding the little-endian opcode and the body length, then
    /// exactly that many body bytes. ReadExactlyAsync throws if the pipe ends early.
    /// </summary>
    private static async Task<(int Opcode, byte[] Body)> ReadFrameAsync(Stream stream)
    {
        var header = new byte[8];
        await stream.ReadExactlyAsync(header);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await stream.ReadExactlyAsync(body);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), body);
    }

    /// <summary>
    /// JSON is sent as an opcode 1 frame, the same opcode the client uses when it sends
    /// SET_ACTIVITY.
    /// </summary>
    private static Task WriteJsonAsync(Stream stream, string json) =>
        DiscordPresenceService.SendFrameAsync(stream, 1, Encoding.UTF8.GetBytes(json), CancellationToken.None);

    [Fact]
    public async Task PresenceFramesFollowTheIpcHandshakeAndReplies()
    {
        // A fresh GUID in the pipe name keeps concurrent runs on one machine from opening the same
        // pipe.
        var name = "soldalio-ipc-" + Guid.NewGuid().ToString("N");
        await using var peer = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // WaitForConnectionAsync does not finish until the client connects, so both sides are
        // awaited together.
        await Task.WhenAll(peer.WaitForConnectionAsync(), client.ConnectAsync());

        // Handshake: a ping first, then READY.
        await DiscordPresenceService.SendFrameAsync(peer, 3, "ping"u8.ToArray(), CancellationToken.None);
        await WriteJsonAsync(peer, """{"evt":"READY"}""");
        // With a null nonce, reading stops at READY. On the way, the ping is answered with opcode
        // 4 echoing its body, which the next lines read back. The returned value is only disposed.
        using (await DiscordPresenceService.ReadResponseAsync(client, null, CancellationToken.None)) { }
        var pong = await ReadFrameAsync(peer);
        Assert.Equal((4, "ping"), (pong.Opcode, Encoding.UTF8.GetString(pong.Body)));

        // The nonce "n-1" sent here is the one the replies below are matched against.
        await DiscordPresenceService.SendFrameAsync(client, 1, DiscordPresenceService.CreateActivityPayload(new DiscordActivity("Cielo [Server]", "Jugando"), "n-1"), CancellationToken.None);
        var sent = await ReadFrameAsync(peer);
        using var payload = JsonDocument.Parse(sent.Body);
        Assert.Equal((1, "SET_ACTIVITY", "n-1", "Jugando"), (sent.Opcode, payload.RootElement.GetProperty("cmd").GetString(), payload.RootElement.GetProperty("nonce").GetString(),
            payload.RootElement.GetProperty("args").GetProperty("activity").GetProperty("state").GetString()));

        // A reply for another nonce is skipped; the one for this nonce is taken.
        await WriteJsonAsync(peer, """{"cmd":"SET_ACTIVITY","nonce":"other"}""");
        await WriteJsonAsync(peer, """{"cmd":"SET_ACTIVITY","nonce":"n-1"}""");
        // The "other" reply is passed over, and the call returns on the reply for "n-1".
        using (await DiscordPresenceService.ReadResponseAsync(client, "n-1", CancellationToken.None)) { }

        await WriteJsonAsync(peer, """{"cmd":"SET_ACTIVITY","nonce":"n-2","evt":"ERROR"}""");
        // A reply for the awaited nonce that carries evt ERROR makes ReadResponseAsync throw
        // IOException instead of returning.
        await Assert.ThrowsAsync<IOException>(() => DiscordPresenceService.ReadResponseAsync(client, "n-2", CancellationToken.None));
    }
}
