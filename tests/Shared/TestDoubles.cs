using System.Diagnostics;
using System.Net;
using System.Text;

namespace SoldaLio.Tests;

/// <summary>Answers every request with what the test's function gives, counting the calls.</summary>
public sealed class AnswerHandler(Func<HttpRequestMessage, int, HttpResponseMessage> answer) : HttpMessageHandler
{
    public int Calls;
    public readonly List<HttpRequestMessage> Requests = new();
    public readonly List<string> Bodies = new();

    public AnswerHandler(Func<int, HttpResponseMessage> answer) : this((_, call) => answer(call)) { }

    public static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    public HttpClient Client() => new(this);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        Bodies.Add(request.Content?.ReadAsStringAsync(cancellationToken).Result ?? "");
        return Task.FromResult(answer(request, ++Calls));
    }
}

/// <summary>Collects reports on the caller's thread, unlike Progress&lt;T&gt;.</summary>
public sealed class Recorder<T>(Action<T>? onReport = null) : IProgress<T>
{
    public readonly List<T> Values = new();

    public void Report(T value)
    {
        Values.Add(value);
        onReport?.Invoke(value);
    }
}

/// <summary>
/// Envelopes in the signed format whose signature can never verify: no key is made for the real
/// one, so tests reach the signature check and stop there.
/// </summary>
public static class Envelopes
{
    public static string Unverifiable(string payloadJson) =>
        $$"""{"algorithm":"Ed25519","payloadBase64":"{{Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson))}}","signature":"{{Convert.ToBase64String(new byte[64])}}"}""";
}

/// <summary>
/// Test assemblies run side by side, and a process scan sees every process on the machine: a test
/// that starts a process some scan would match holds this lock for as long as it runs.
/// </summary>
public static class ProcessScans
{
    public static FileStream Exclusive()
    {
        while (true)
        {
            try
            {
                return new FileStream(Path.Combine(Path.GetTempPath(), "soldalio-tests-scan.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>Starts a copy of /bin/sleep named name in folder, running for 30 s.</summary>
    public static Process StartNamed(string folder, string name)
    {
        var copy = Path.Combine(folder, name);
        File.Copy("/bin/sleep", copy);
        File.SetUnixFileMode(copy, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        return Process.Start(copy, "30");
    }
}
