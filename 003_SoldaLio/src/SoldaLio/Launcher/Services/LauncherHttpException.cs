/*
 * Wraps HTTP calls that return small JSON bodies with a size cap, a per-request timeout, a total
 * timeout and optional retries. SendCoreAsync reads at most limit bytes into a new buffer and
 * wraps it in an ApiJsonResponse, which deserializes on demand and zeroes the buffer on Dispose.
 * Every failure surfaces as a LauncherHttpException whose Kind names its class (size, status,
 * timeout, cancelled, connection or invalid).
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SoldaLio.Launcher.Services;

public sealed class LauncherHttpException : InvalidOperationException
{
    /// <summary>
    /// Message example: phase "Manifest", kind "status" and code 503 give "Manifest: status (HTTP
    /// 503)."; without a code the parenthesis is left out.
    /// </summary>
    public LauncherHttpException(string phase, string kind, int? statusCode = null)
        : base(statusCode is null ? $"{phase}: {kind}." : $"{phase}: {kind} (HTTP {statusCode}).")
    {
        Kind = kind;
        StatusCode = statusCode;
    }

    public string Kind { get; }
    public int? StatusCode { get; }
}

public sealed class ApiJsonResponse : IDisposable
{
    /// <summary>
    /// bytes can be longer than count; only the first count bytes are the body.
    /// </summary>
    private byte[] bytes; private int count; private HttpStatusCode status; private string phase;
    public ApiJsonResponse(byte[] bytes,int count,HttpStatusCode status,string phase){this.bytes=bytes;this.count=count;this.status=status;this.phase=phase;}
    public bool IsSuccess => (int)status is >=200 and <=299;
    public string Text => System.Text.Encoding.UTF8.GetString(bytes,0,count);
    /// <summary>
    /// Property names match case-insensitively; a malformed body or a JSON null becomes kind
    /// invalid, carrying the response status.
    /// </summary>
    public T Read<T>() where T : class { try { return System.Text.Json.JsonSerializer.Deserialize<T>(bytes.AsSpan(0,count),new System.Text.Json.JsonSerializerOptions{PropertyNameCaseInsensitive=true})??throw new System.Text.Json.JsonException(); } catch(System.Text.Json.JsonException){ throw new LauncherHttpException(phase,"invalid",(int)status); } }
    /// <summary>
    /// Clears the body in place, so Text and Read return zeroed content after disposal.
    /// </summary>
    public void Dispose(){ System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);}
}

public static class ApiJsonClient
{
    /// <summary>
    /// Public entry with a 15-second per-request timeout and a 45-second total budget shared by all
    /// attempts.
    /// </summary>
    public static async Task<ApiJsonResponse> SendAsync(HttpClient client, Func<HttpRequestMessage> requestFactory, string phase, int limit, CancellationToken cancellation, bool retryGet = false, IProgress<TimeSpan>? waiting = null, bool allowForbiddenJson = false) =>
        await SendCoreAsync(client,requestFactory,phase,limit,cancellation,retryGet,waiting,allowForbiddenJson,TimeSpan.FromSeconds(15),TimeSpan.FromSeconds(45)).ConfigureAwait(false);
    /// <summary>
    /// With retryGet there are up to three attempts with 300 ms then 1000 ms pauses, all inside the
    /// total budget; waiting, if given, gets a fixed 12-second value before each attempt. The
    /// buffer is limit+1 bytes, so one extra byte proves oversize: with limit 1024, reading 1025
    /// bytes throws kind size, and that is rethrown, not retried. A 403 is returned as a response
    /// when allowForbiddenJson is set. A cancellation carrying the total budget's linked token
    /// becomes timeout; other exceptions are retried when allowed, then classed by which token
    /// fired: the caller's gives cancelled, the budget's timeout, else connection.
    /// </summary>
    internal static async Task<ApiJsonResponse> SendCoreAsync(HttpClient client, Func<HttpRequestMessage> requestFactory, string phase, int limit, CancellationToken cancellation, bool retryGet, IProgress<TimeSpan>? waiting, bool allowForbiddenJson, TimeSpan requestTimeout, TimeSpan totalTimeout)
    { using var budget=new CancellationTokenSource(); budget.CancelAfter(totalTimeout); using var cancel=CancellationTokenSource.CreateLinkedTokenSource(cancellation,budget.Token); for(int attempt=1;attempt<=(retryGet?3:1);attempt++){ HttpResponseMessage? response=null; try{ if(waiting!=null) waiting.Report(TimeSpan.FromSeconds(12)); using var request=requestFactory(); using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancel.Token)){timeout.CancelAfter(requestTimeout); response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false);} var status=response.StatusCode; using var source=await response.Content.ReadAsStreamAsync(cancel.Token).ConfigureAwait(false); var buffer=new byte[limit+1]; int total=0; while(total<buffer.Length){ int part=await source.ReadAsync(buffer.AsMemory(total,buffer.Length-total),cancel.Token).ConfigureAwait(false); if(part==0) break; total+=part; } if(total>limit) throw new LauncherHttpException(phase,"size"); var ok=response.IsSuccessStatusCode; response.Dispose(); response=null; if(!ok){ if(allowForbiddenJson&&status==HttpStatusCode.Forbidden) return new ApiJsonResponse(buffer,total,status,phase); if(retryGet&&attempt<3){await Task.Delay(attempt==1?300:1000,cancel.Token).ConfigureAwait(false);continue;} throw new LauncherHttpException(phase,"status",(int)status);} return new ApiJsonResponse(buffer,total,status,phase);} catch(OperationCanceledException ex)when(ex.CancellationToken==cancel.Token&&cancel.IsCancellationRequested&&!cancellation.IsCancellationRequested){throw new LauncherHttpException(phase,"timeout");} catch(LauncherHttpException){throw;} catch(Exception){ response?.Dispose(); if(retryGet&&attempt<3){try{await Task.Delay(attempt==1?300:1000,cancel.Token).ConfigureAwait(false);continue;}catch(OperationCanceledException){}} throw new LauncherHttpException(phase,cancellation.IsCancellationRequested?"cancelled":cancel.IsCancellationRequested?"timeout":"connection");}} throw new LauncherHttpException(phase,"connection"); }
}
