/*
 * Keeps crash reports in a Pending folder on disk until they can be uploaded. Maintain, Capture
 * and ReplayAsync each take an exclusive lock file first: Capture waits for it, and the other two
 * give up when it is busy. Capture builds a report in an '<id>.writing' staging folder and commits
 * it by renaming the folder to '<id>'. Recover promotes staging folders that an interrupted commit
 * left complete. ReplayAsync posts matching reports and deletes each one that succeeds, while
 * EnforceLimits evicts reports by age, count and size.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using EvraNex.CrashReporting;
using Monitor.Models.Constants;
namespace Monitor;

internal sealed class CrashQueue
{
    internal const long MaxZipBytes = 16 * 1024 * 1024;
    private readonly string root;
    private readonly Action<string> log;
    internal CrashQueue(string root, Action<string> log) { this.root = root; this.log = log; }
    private string Pending => Path.Combine(root, "Pending");

    internal void Maintain()
    {
        // A busy queue makes this pass a no-op instead of waiting.
        using var gate = TryAcquire();
        if (gate is null) return;
        Recover();
        EnforceLimits();
    }

    /// <summary>
    /// Masks secrets in a fixed order: the known token verbatim, then whole header lines, then
    /// Bearer values, then key/value pairs. Each regex times out after one second with
    /// RegexMatchTimeoutException instead of returning.
    /// </summary>
    internal static string Redact(string text, string? knownToken = null)
    {
        if (!string.IsNullOrEmpty(knownToken)) text = text.Replace(knownToken, "[REDACTED]", StringComparison.Ordinal);
        // Replaces everything from the header name to the end of the line, so 'Authorization:
        // Basic abc' becomes '[REDACTED HEADER]'.
        text = Regex.Replace(text, @"(?im)[""']?\b(?:authorization|cookie|set-cookie)[""']?\s*[:=][^\r\n]*", "[REDACTED HEADER]",
            RegexOptions.None, TimeSpan.FromSeconds(1));
        text = Regex.Replace(text, @"(?i)\bBearer\s+[A-Za-z0-9._~+/\-=]+", "Bearer [REDACTED]",
            RegexOptions.None, TimeSpan.FromSeconds(1));
        // Group 1 keeps the key and separator. The value is either a quoted string or runs up to
        // whitespace, comma, semicolon, ampersand or brace, so 'password=abc;x' becomes
        // 'password=[REDACTED];x'. Any key ending in 'token' also matches.
        return Regex.Replace(
            text, @"(?i)([""']?(?:[\w-]*token|password|passwd|secret|session|cookie|api[_-]?key)[""']?\s*[:=]\s*)(?:""[^""]*""|'[^']*'|[^\s,;&}]+)", "$1[REDACTED]",
            RegexOptions.None, TimeSpan.FromSeconds(1));
    }

    internal void Capture(QueuedReport report, IReadOnlyDictionary<string, string> entries, string? token)
    {
        // Blocks rather than skipping so that a capture is not lost, and Recover settles older
        // interrupted commits first.
        using var gate = Acquire();
        Recover();
        // ReportDirectories lists only bare GUID names, so the report stays out of replay until
        // the move below.
        string staging = Path.Combine(Pending, report.ReportId + ".writing");
        Directory.CreateDirectory(staging);
        DurableFile.WriteJson(Path.Combine(staging, "metadata.json"), report);
        string zip = Path.Combine(staging, "report.zip");
        using (var stream = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            // Disposing the archive writes its central directory. leaveOpen keeps the stream alive
            // so that Flush(true) can then put the complete zip on disk.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
                foreach (var entry in entries)
                {
                    using var output = new StreamWriter(archive.CreateEntry(entry.Key, CompressionLevel.Optimal).Open(), Encoding.UTF8);
                    output.Write(Redact(entry.Value, token));
                }
            stream.Flush(true);
        }
        // The compressed size is only known after writing. A rejected staging folder remains, and
        // Recover skips it for the same limit.
        if (new FileInfo(zip).Length > MaxZipBytes) throw new IOException("Crash archive exceeds 16 MiB.");
        // This move is the commit point: ReplayAsync sees the report only after it.
        DurableFile.MoveDirectory(staging, Path.Combine(Pending, report.ReportId), log);
        log("Report durably queued: " + report.ReportId);
        EnforceLimits();
    }

    /// <summary>
    /// One upload pass over the queue under the queue lock; when another helper holds it, the
    /// pass is a TransientFailure. Only reports for the credential's service whose owner is unset
    /// or the credential's user are sent; the others stay queued. An uploaded report leaves the
    /// queue. A rejected credential defers the rest, and any other failure keeps the queue.
    /// </summary>
    internal async Task<ReplayOutcome> ReplayAsync(CrashCredential credential, HttpClient client, CancellationToken token)
    {
        using var gate = TryAcquire();
        if (gate is null) return ReplayOutcome.TransientFailure;
        // ToList snapshots the list because successful uploads delete folders inside the loop. The
        // order is ordinal by report ID, not by capture time.
        foreach (string directory in ReportDirectories().ToList())
        {
            QueuedReport report;
            try { report = ReadMetadata(directory); }
            catch (Exception ex) when (ex is IOException or JsonException) { log("Queue metadata unreadable; report skipped: " + ex.GetType().Name); continue; }
            // A missing base URL becomes '', which never parses as absolute, so such reports match
            // no credential.
            if (!SameService(report.ApiBaseUrl ?? "", credential.ApiBaseUrl) || (report.OwnerUserId is not null && report.OwnerUserId != credential.UserId)) continue;
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(credential.ApiBaseUrl), "crash-reports"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.Token);
            var metadata = new ByteArrayContent(File.ReadAllBytes(Path.Combine(directory, "metadata.json")));
            metadata.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            var zip = new ByteArrayContent(File.ReadAllBytes(Path.Combine(directory, "report.zip")));
            zip.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            request.Content = new MultipartFormDataContent { { metadata, "metadata", "metadata.json" }, { zip, "report", "report.zip" } };
            int status;
            // Only HttpRequestException is caught here. Cancellation or the client timeout throws
            // TaskCanceledException out of the method, and the lock is still released.
            try { using var response = await client.SendAsync(request, token); status = (int)response.StatusCode; }
            catch (HttpRequestException ex) { log("Upload failed; queue retained: " + ex.GetType().Name); return ReplayOutcome.TransientFailure; }
            if (status == ServiceConstant.SuccessCode)
            {
                DurableFile.DeleteDirectory(directory, log);
                log("Report uploaded: " + report.ReportId);
            }
            else if (status is ServiceConstant.AuthenticationFailed or ServiceConstant.NotPermissions)
            { log("Upload refused for this credential (" + status + "); deferred until it changes."); return ReplayOutcome.Deferred; }
            else { log("Upload failed (" + status + "); queue retained."); return ReplayOutcome.TransientFailure; }
        }
        return ReplayOutcome.Completed;
    }

    /// <summary>
    /// With redirects off, a 3xx reply reaches ReplayAsync as a non-success status, which keeps the
    /// queue. The timeout bounds each upload at 30 seconds.
    /// </summary>
    internal static HttpClient CreateHttpClient()
    {
        var client = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });
        client.Timeout = TimeSpan.FromSeconds(30);
        return client;
    }

    internal static bool SameService(string left, string right) =>
        Uri.TryCreate(left, UriKind.Absolute, out var a) && Uri.TryCreate(right, UriKind.Absolute, out var b) &&
        Uri.Compare(a, b, UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;

    /// <summary>
    /// The open FileStream is the lock itself. FileShare.None makes other opens fail with
    /// IOException, and disposing the stream releases the lock.
    /// </summary>
    private FileStream? TryAcquire()
    {
        Directory.CreateDirectory(Pending);
        try { return new FileStream(Path.Combine(Pending, "queue.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
    }

    private FileStream Acquire()
    {
        // Makes 1401 tries with 25 ms sleeps between them, about 35 seconds, before giving up.
        for (int attempt = 0; ; attempt++)
        {
            var stream = TryAcquire();
            if (stream is not null) return stream;
            if (attempt >= 1400) throw new IOException("Crash queue is busy.");
            Thread.Sleep(25);
        }
    }

    private IEnumerable<string> ReportDirectories() =>
        Directory.EnumerateDirectories(Pending).Where(path => Guid.TryParseExact(Path.GetFileName(path), "N", out _)).OrderBy(path => path, StringComparer.Ordinal);

    /// <summary>
    /// Refuses metadata over 16 KiB before reading it. An ID that differs from its folder name or
    /// is not an N-format GUID is reported as JsonException, so callers handle it like unreadable
    /// JSON.
    /// </summary>
    private static QueuedReport ReadMetadata(string directory)
    {
        string path = Path.Combine(directory, "metadata.json");
        if (new FileInfo(path).Length > 16 * 1024) throw new IOException("Oversized metadata.");
        var report = JsonSerializer.Deserialize<QueuedReport>(File.ReadAllBytes(path)) ?? throw new JsonException();
        if (report.ReportId != Path.GetFileName(directory) || !Guid.TryParseExact(report.ReportId, "N", out _)) throw new JsonException("Invalid report ID.");
        return report;
    }

    /// <summary>
    /// A staging folder is promoted only when both files exist, the zip's index reads and the zip
    /// fits MaxZipBytes. Otherwise it stays as it is and is retried on the next call.
    /// </summary>
    private void Recover()
    {
        foreach (string staging in Directory.EnumerateDirectories(Pending, "*.writing"))
        {
            string id = Path.GetFileName(staging).Substring(0, Path.GetFileName(staging).Length - ".writing".Length);
            if (!Guid.TryParseExact(id, "N", out _)) continue;
            try
            {
                if (!File.Exists(Path.Combine(staging, "metadata.json")) || !File.Exists(Path.Combine(staging, "report.zip"))) continue;
                // Reading Entries makes ZipFile parse the central directory, which throws
                // InvalidDataException for a truncated archive.
                using (var archive = ZipFile.OpenRead(Path.Combine(staging, "report.zip"))) _ = archive.Entries.Count;
                if (new FileInfo(Path.Combine(staging, "report.zip")).Length > MaxZipBytes) continue;
                DurableFile.MoveDirectory(staging, Path.Combine(Pending, id), log);
                log("Recovered interrupted queue commit: " + id);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException) { log("Incomplete queue transaction retained: " + ex.GetType().Name); }
        }
    }

    /// <summary>
    /// Visits every folder in Pending, staging ones included, oldest CapturedAt first, falling back
    /// to creation time when metadata is unreadable. It deletes each folder while that folder is
    /// over 30 days old or the queue exceeds 100 folders or 256 MiB. Example: with 102 recent
    /// folders the two oldest go, as the count falls from 102 to 101 to 100. Only top-level files
    /// count toward size.
    /// </summary>
    private void EnforceLimits()
    {
        var sizes = new List<(string Path, DateTimeOffset At, long Size)>();
        foreach (string directory in Directory.EnumerateDirectories(Pending))
        {
            var info = new DirectoryInfo(directory);
            long size = Directory.EnumerateFiles(directory).Sum(path => new FileInfo(path).Length);
            DateTimeOffset at = info.CreationTimeUtc;
            try { at = ReadMetadata(directory).CapturedAt; }
            catch (Exception ex) when (ex is IOException or JsonException) { log("Queue metadata unreadable; applying retention/capacity policy: " + ex.GetType().Name); }
            sizes.Add((directory, at, size));
        }
        long total = sizes.Sum(report => report.Size); int count = sizes.Count;
        foreach (var report in sizes.OrderBy(report => report.At))
        {
            if (report.At >= DateTimeOffset.UtcNow.AddDays(-30) && count <= 100 && total <= 256L * 1024 * 1024) continue;
            DurableFile.DeleteDirectory(report.Path, log); count--; total -= report.Size;
            log("Queue report evicted by retention/capacity policy: " + Path.GetFileName(report.Path));
        }
    }
}
