/*
 * Keeps a Discord rich-presence activity updated over the local Discord IPC named pipe. Start
 * launches one background loop that connects to the first responding discord-ipc-N pipe and
 * performs a handshake. It then repeatedly asks the supplied callback for an activity, sends it as
 * a SET_ACTIVITY frame, waits for the matching reply, and sleeps 15 seconds. Any failure drops the
 * connection, is logged once per run of failures, and is retried after 15 seconds. DisposeAsync
 * cancels the shared token and waits for the loop to end.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace SoldaLio.Launcher.Services;

public sealed class DiscordPresenceService : IAsyncDisposable
{
    public const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";

    /// <summary>
    /// Cap on a frame body in both directions: larger outgoing bodies throw, and larger incoming
    /// lengths are rejected before any buffer is allocated.
    /// </summary>
    private const int MaxFrameBytes = 64 * 1024;
    /// <summary>
    /// Called once per update cycle on the worker. Exceptions it throws take the same reconnect
    /// path as pipe errors.
    /// </summary>
    private readonly Func<CancellationToken, Task<DiscordActivity>> _getActivity;
    private readonly Action<string> _log;
    /// <summary>
    /// Cancelled only by DisposeAsync. Every wait, connect and read in the loop observes this
    /// token.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private Task? _worker;

    public DiscordPresenceService(Func<CancellationToken, Task<DiscordActivity>> getActivity, Action<string> log)
    {
        _getActivity = getActivity;
        _log = log;
    }

    public void Start()
    {
        // The ??= means a second call reuses the running task instead of starting another loop.
        _worker ??= Task.Run(RunAsync);
    }

    /// <summary>
    /// Skips control and format runes and keeps whole runes until the next one would exceed
    /// maxBytes of UTF-8, then trims. For example, "Ñandú" with maxBytes 4 keeps Ñ (2 bytes), a and
    /// n (4 in total), stops at d, and returns "Ñan". Null gives an empty string.
    /// </summary>
    public static string CleanText(string? text, int maxBytes = 120)
    {
        var builder = new StringBuilder();
        var used = 0;
        foreach (var rune in (text ?? string.Empty).EnumerateRunes())
        {
            if (Rune.IsControl(rune) || Rune.GetUnicodeCategory(rune) == System.Globalization.UnicodeCategory.Format)
                continue;
            if (used + rune.Utf8SequenceLength > maxBytes)
                break;
            builder.Append(rune);
            used += rune.Utf8SequenceLength;
        }
        return builder.ToString().Trim();
    }

    public static DiscordActivity CreateActivity(bool gameRunning, bool freshAuthorizedCharacter,
        bool characterOnline, string? name, string? className, int level)
    {
        if (!gameRunning)
            return new("SoldaLio", "En el launcher");

        var cleanName = CleanText(name, 60);
        var cleanClass = CleanText(className, 24);
        // The name is tested after cleaning, so a name made only of spaces or control characters
        // also falls back to the generic line.
        if (!freshAuthorizedCharacter || !characterOnline || cleanName.Length == 0)
            return new("Cielo [Server]", "Jugando SoldaLio");

        // For example, name "Ana", class "Mago" and level 300 give "Ana - Mago Lv. 255". The outer
        // CleanText caps the whole line at the default 120 bytes.
        return new("Cielo [Server]", CleanText($"{cleanName} - {cleanClass} Lv. {Math.Clamp(level, 1, 255)}"));
    }

    /// <summary>
    /// The anonymous type's property names become the JSON keys as written. The nonce is echoed by
    /// the reply, which lets ReadResponseAsync match it to this request.
    /// </summary>
    public static byte[] CreateActivityPayload(DiscordActivity activity, string nonce)
    {
        var payload = new
        {
            cmd = "SET_ACTIVITY",
            args = new
            {
                pid = Environment.ProcessId,
                activity = new
                {
                    details = CleanText(activity.Details),
                    state = CleanText(activity.State),
                    instance = false,
                    buttons = new[]
                    {
                        new { label = "Web", url = "https://game.example/" },
                        new { label = "Discord", url = "https://discord.gg/example" }
                    }
                }
            },
            nonce
        };
        return JsonSerializer.SerializeToUtf8Bytes(payload);
    }

    private async Task RunAsync()
    {
        // Limits the failure log to once until a connection succeeds again.
        var failureReported = false;
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = await ConnectAsync(_stop.Token).ConfigureAwait(false);
                _log("Discord Presence: conectado.");
                failureReported = false;
                while (!_stop.IsCancellationRequested)
                {
                    var activity = await _getActivity(_stop.Token).ConfigureAwait(false);
                    var nonce = Guid.NewGuid().ToString("N");
                    // One 5-second budget covers both the send and the wait for the reply. The
                    // 15-second pause afterward uses only the stop token.
                    using (var writeToken = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
                    {
                        writeToken.CancelAfter(TimeSpan.FromSeconds(5));
                        await SendFrameAsync(pipe, 1, CreateActivityPayload(activity, nonce), writeToken.Token)
                            .ConfigureAwait(false);
                        // The reply is only checked for acceptance and then disposed at once.
                        using var response = await ReadResponseAsync(pipe, nonce, writeToken.Token)
                            .ConfigureAwait(false);
                        await Task.Delay(TimeSpan.FromSeconds(15), _stop.Token).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception)
            {
                if (!failureReported)
                {
                    _log("Discord Presence: no disponible; se reintentara sin afectar al juego.");
                    failureReported = true;
                }
            }
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(15), _stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private static async Task<NamedPipeClientStream> ConnectAsync(CancellationToken token)
    {
        // Tries pipes discord-ipc-0 through discord-ipc-9 in order. Each attempt gets 2 seconds
        // overall and 150 ms to connect.
        for (var index = 0; index < 10; index++)
        {
            token.ThrowIfCancellationRequested();
            var pipe = new NamedPipeClientStream(".", $"discord-ipc-{index}", PipeDirection.InOut,
                PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Anonymous);
            try
            {
                using var connectToken = CancellationTokenSource.CreateLinkedTokenSource(token);
                connectToken.CancelAfter(TimeSpan.FromSeconds(2));
                await pipe.ConnectAsync(150, connectToken.Token).ConfigureAwait(false);
                // The handshake is an opcode-0 frame, which must be answered by a READY event
                // before the pipe is returned.
                await SendFrameAsync(pipe, 0, JsonSerializer.SerializeToUtf8Bytes(new
                {
                    v = 1,
                    client_id = ApplicationId
                }), connectToken.Token).ConfigureAwait(false);
                using var ready = await ReadResponseAsync(pipe, null, connectToken.Token).ConfigureAwait(false);
                return pipe;
            }
            catch when (!token.IsCancellationRequested)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }
        throw new IOException("Discord IPC unavailable.");
    }

    internal static async Task SendFrameAsync(Stream stream, int opcode, byte[] body, CancellationToken token)
    {
        if (body.Length > MaxFrameBytes)
            throw new IOException("IPC frame too large.");
        var header = new byte[8];
        // For example, opcode 1 with a 200-byte body gives the header bytes 01 00 00 00 C8 00 00
        // 00.
        BinaryPrimitives.WriteInt32LittleEndian(header, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), body.Length);
        await stream.WriteAsync(header, token).ConfigureAwait(false);
        await stream.WriteAsync(body, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads up to 16 frames. Opcode-3 bodies are sent back unchanged as opcode 4 and skipped, and
    /// any other opcode except 1 throws. JSON frames that do not match are disposed and skipped.
    /// The caller owns and must dispose the returned document.
    /// </summary>
    internal static async Task<JsonDocument> ReadResponseAsync(Stream stream, string? nonce, CancellationToken token)
    {
        for (var ignored = 0; ignored < 16; ignored++)
        {
            var header = new byte[8];
            await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
            var opcode = BinaryPrimitives.ReadInt32LittleEndian(header);
            var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
            // Negative or oversized lengths are rejected before allocating the body.
            if (length is < 0 or > MaxFrameBytes)
                throw new IOException("Invalid IPC length.");
            var body = new byte[length];
            await stream.ReadExactlyAsync(body, token).ConfigureAwait(false);
            if (opcode == 3)
            {
                await SendFrameAsync(stream, 4, body, token).ConfigureAwait(false);
                continue;
            }
            if (opcode != 1)
                throw new IOException("Unexpected IPC opcode.");

            // A malformed body throws here, before the try, so there is no document to dispose.
            var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 16 });
            try
            {
                var root = document.RootElement;
                // An ERROR event fails the exchange even if its nonce belongs to another request.
                if (root.TryGetProperty("evt", out var evt) && evt.GetString() == "ERROR")
                    throw new IOException("Discord rejected activity.");
                // A null nonce means the handshake, which waits for READY. Otherwise both the
                // nonce and the command must match.
                var accepted = nonce is null
                    ? root.TryGetProperty("evt", out var ready) && ready.GetString() == "READY"
                    : root.TryGetProperty("nonce", out var responseNonce) && responseNonce.GetString() == nonce &&
                      root.TryGetProperty("cmd", out var command) && command.GetString() == "SET_ACTIVITY";
                if (accepted)
                    return document;
            }
            catch
            {
                document.Dispose();
                throw;
            }
            document.Dispose();
        }
        throw new IOException("Too many unexpected IPC frames.");
    }

    public async ValueTask DisposeAsync()
    {
        // The worker is awaited before the token source is disposed, so the loop never touches a
        // disposed source.
        _stop.Cancel();
        if (_worker is not null)
            await _worker.ConfigureAwait(false);
        _stop.Dispose();
    }
}
