using System.IO.Pipes;
using System.Net.Http;
using System.Text.Json;
using SoldaLio.Runtime;
using Microsoft.Win32;

namespace SoldaLio.Watchdog;

/// <summary>
/// Calls expired exactly once when no send is accepted within Grace, unless stopped first.
/// </summary>
internal sealed class HeartbeatLease : IAsyncDisposable
{
    internal static readonly TimeSpan Grace = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    private readonly CancellationTokenSource _shutdown = new();

    internal Task Completion { get; }

    internal HeartbeatLease(
        Func<string, CancellationToken, Task<bool>> send,
        Action expired,
        TimeProvider? clock = null)
    {
        // The loop starts immediately; callers observe faults and expiry through Completion.
        Completion = RunAsync(send, expired, clock ?? TimeProvider.System);
    }

    private async Task RunAsync(
        Func<string, CancellationToken, Task<bool>> send,
        Action expired,
        TimeProvider clock)
    {
        var lastAccepted = clock.GetTimestamp();
        // First send reports "started"; after the first acceptance every send is "heartbeat".
        var eventName = "started";
        try
        {
            while (true)
            {
                _shutdown.Token.ThrowIfCancellationRequested();
                var remaining = Grace - clock.GetElapsedTime(lastAccepted);
                if (remaining <= TimeSpan.Zero)
                    break;

                var accepted = false;
                // Request timeout never exceeds what is left of Grace, so a slow send cannot push
                // expiry past 60 s.
                using (var requestTimeout = new CancellationTokenSource(Min(RequestTimeout, remaining), clock))
                using (var request = CancellationTokenSource.CreateLinkedTokenSource(
                    _shutdown.Token, requestTimeout.Token))
                {
                    try
                    {
                        // WaitAsync bounds the wait even if send ignores its token.
                        accepted = await send(eventName, request.Token)
                            .WaitAsync(request.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!_shutdown.IsCancellationRequested)
                    {
                        // Local timeout: still bounded by Grace.
                    }
                    catch (HttpRequestException)
                    {
                        // Server offline, overload, or network interruption: same bounded budget.
                    }
                }

                _shutdown.Token.ThrowIfCancellationRequested();
                // Rechecked after the send, since a late acceptance that arrives past Grace must
                // not renew the lease.
                if (clock.GetElapsedTime(lastAccepted) >= Grace)
                    break;

                if (accepted)
                {
                    lastAccepted = clock.GetTimestamp();
                    eventName = "heartbeat";
                }

                remaining = Grace - clock.GetElapsedTime(lastAccepted);
                if (remaining <= TimeSpan.Zero)
                    break;
                // Sleep is capped by remaining so expiry is detected on time, e.g. 4 s left gives
                // a 4 s delay, not 10.
                await Task.Delay(Min(Interval, remaining), clock, _shutdown.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
            return;
        }
        catch
        {
            // Any unexpected failure from send also counts as expiry before rethrowing.
            expired();
            throw;
        }

        // Reached only by breaking out on Grace; a stop requested during the loop exits silently.
        if (!_shutdown.IsCancellationRequested)
            expired();
    }

    private static TimeSpan Min(TimeSpan left, TimeSpan right)
        => left <= right ? left : right;

    internal async Task StopAsync()
    {
        _shutdown.Cancel();
        await Completion.ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await StopAsync().ConfigureAwait(false);
        }
        finally
        {
            // Disposed only after the loop has finished using the token.
            _shutdown.Dispose();
        }
    }
}
