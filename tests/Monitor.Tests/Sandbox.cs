/*
 * Shared fixtures for the Monitor tests. Sandbox gives each test a temporary root and application
 * folder laid out as the Monitor expects, plus factories for a launcher, a queue and a credential
 * bound to them. It also has helpers that read a queued report's zip, and RecordingHandler stands
 * in for the crash service. Everything lives under Dir, which Dispose deletes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using EvraNex.CrashReporting;

namespace Monitor.Tests;

/// <summary>
/// A temporary Monitor root and application folder. The application is a copy of /bin/sh named
/// like the real one, so every script runs with -c.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    public const string Origin = "https://crash.test/";
    public const string Token = "tok-5f2a9c";
    /// <summary>
    /// A fresh device id for each sandbox. Launcher hands it over through a delegate, and
    /// Credential carries the same id so the two agree.
    /// </summary>
    public readonly string DeviceId = Guid.NewGuid().ToString("N");
    public readonly string Dir = Directory.CreateTempSubdirectory("monitor-tests").FullName;
    public string Root => Path.Combine(Dir, "root");
    public string AppDir => Path.Combine(Dir, "app");
    public string App => Path.Combine(AppDir, WindowsLauncher.AppFileName);
    public string Sessions => Path.Combine(Root, "Sessions");
    public string Pending => Path.Combine(Root, "Pending");
    public string Log => File.ReadAllText(Path.Combine(Root, "Monitor.log"));
    /// <summary>
    /// Only folders named by an N-format GUID count as reports, so &lt;id&gt;.writing staging
    /// folders are left out.
    /// </summary>
    public string[] Reports => Directory.GetDirectories(Pending).Where(path => Guid.TryParseExact(Path.GetFileName(path), "N", out _)).ToArray();

    public Sandbox(bool withApp = true)
    {
        Directory.CreateDirectory(AppDir);
        if (withApp) File.Copy("/bin/sh", App);
    }

    public CrashCredential Credential(string user = "alice", string api = Origin) => new()
    { Token = Token, CredentialId = "credential-1", DeviceId = DeviceId, UserId = user, ApiBaseUrl = api, ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) };

    /// <summary>
    /// An HttpClient factory is supplied only when a handler is given. It passes disposeHandler
    /// false, so a RecordingHandler outlives each client and keeps its Requests.
    /// </summary>
    public WindowsLauncher Launcher(CrashCredential? credential = null, HttpMessageHandler? handler = null) =>
        new(Root, AppDir, () => credential, () => DeviceId, false, handler is null ? null : () => new HttpClient(handler, false), Origin);

    public Task RunAsync(params string[] args) => Launcher().RunCoreAsync(args);

    public Process StartApp(string script) => Process.Start(App, ["-c", script]);

    /// <summary>
    /// The queue gets a delegate that ignores its argument.
    /// </summary>
    public CrashQueue Queue() => new(Root, _ => { });

    public static Dictionary<string, string> Entries(string report)
    {
        using var zip = ZipFile.OpenRead(Path.Combine(report, "report.zip"));
        // Maps each entry's name to its whole text; two entries with the same name would make
        // ToDictionary throw.
        return zip.Entries.ToDictionary(entry => entry.Name, entry => new StreamReader(entry.Open()).ReadToEnd());
    }

    public static JsonElement Summary(string report) => JsonDocument.Parse(Entries(report)["Summary.json"]).RootElement;

    public void Dispose() => Directory.Delete(Dir, true);
}

/// <summary>
/// Answers every request with one status and records what the Monitor sent.
/// </summary>
internal sealed class RecordingHandler(HttpStatusCode status) : HttpMessageHandler
{
    public readonly List<(Uri? Uri, string? Authorization, string[] Parts)> Requests = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // Describes each multipart part as name:filename:content type with quotes trimmed, for
        // example metadata:metadata.json:application/json. The cast means a request without
        // multipart content would throw.
        var parts = ((MultipartFormDataContent)request.Content!).Select(part =>
            $"{part.Headers.ContentDisposition!.Name?.Trim('"')}:{part.Headers.ContentDisposition.FileName?.Trim('"')}:{part.Headers.ContentType}").ToArray();
        Requests.Add((request.RequestUri, request.Headers.Authorization?.ToString(), parts));
        return Task.FromResult(new HttpResponseMessage(status));
    }
}
