/*
 * Exercises CrashQueue directly on a Sandbox root. The tests cover promotion of staging folders
 * named <id>.writing into queued reports, eviction by age and by count, redaction of captured
 * entries, and replay outcomes against a RecordingHandler. Staging builds a half-committed report
 * and Queued builds a committed one, so each test lays out Pending by hand before calling
 * Maintain, RunAsync, Capture or ReplayAsync.
 */
using System.IO.Compression;
using System.Net;

namespace Monitor.Tests;

public class QueueTests
{
    /// <summary>
    /// Builds a report left mid-commit inside &lt;id&gt;.writing. It holds metadata.json and,
    /// unless withZip is false, a zip with one empty Summary.json entry.
    /// </summary>
    static string Staging(Sandbox box, bool withZip = true)
    {
        var id = Guid.NewGuid().ToString("N");
        var staging = Directory.CreateDirectory(Path.Combine(box.Pending, id + ".writing")).FullName;
        DurableFile.WriteJson(Path.Combine(staging, "metadata.json"), new QueuedReport { ReportId = id });
        if (withZip) using (var zip = ZipFile.Open(Path.Combine(staging, "report.zip"), ZipArchiveMode.Create)) zip.CreateEntry("Summary.json");
        return id;
    }

    /// <summary>
    /// Writes a committed report folder named by the report's own ReportId. It holds only
    /// metadata.json, carrying the given capture time.
    /// </summary>
    static string Queued(Sandbox box, DateTimeOffset capturedAt)
    {
        var report = new QueuedReport { CapturedAt = capturedAt };
        var directory = Directory.CreateDirectory(Path.Combine(box.Pending, report.ReportId)).FullName;
        DurableFile.WriteJson(Path.Combine(directory, "metadata.json"), report);
        return report.ReportId;
    }

    [Fact]
    public async Task StartPromotesInterruptedCommitAndEvictsExpiredReports()
    {
        using var box = new Sandbox();
        Directory.CreateDirectory(box.Pending);
        var interrupted = Staging(box);
        // A report 31 days old is evicted and one 29 days old is kept, so the age limit lies
        // between the two. The complete interrupted commit is promoted under its id, and its
        // .writing folder is removed.
        var expired = Queued(box, DateTimeOffset.UtcNow.AddDays(-31));
        var recent = Queued(box, DateTimeOffset.UtcNow.AddDays(-29));

        await box.RunAsync("-c", "exit 0");

        Assert.Equal(new[] { interrupted, recent }.Order(), box.Reports.Select(Path.GetFileName).Order());
        Assert.False(Directory.Exists(Path.Combine(box.Pending, interrupted + ".writing")));
    }

    [Fact]
    public void HalfWrittenOrOversizedCommitIsNotPromoted()
    {
        using var box = new Sandbox();
        Directory.CreateDirectory(box.Pending);
        var missingZip = Staging(box, withZip: false);
        var truncated = Staging(box);
        var zipPath = Path.Combine(box.Pending, truncated + ".writing", "report.zip");
        // Cuts the last ten bytes of the zip, truncating the archive's trailing record.
        File.WriteAllBytes(zipPath, File.ReadAllBytes(zipPath)[..^10]);
        var oversized = Staging(box);
        // Adds an uncompressed entry of MaxZipBytes zeros, so the zip on disk is larger than that
        // limit.
        using (var zip = ZipFile.Open(Path.Combine(box.Pending, oversized + ".writing", "report.zip"), ZipArchiveMode.Update))
        using (var entry = zip.CreateEntry("large.bin", CompressionLevel.NoCompression).Open())
            entry.Write(new byte[CrashQueue.MaxZipBytes]);

        box.Queue().Maintain();

        Assert.Empty(box.Reports);
        // All three staging folders stay where they are, neither promoted nor removed.
        foreach (var id in new[] { missingZip, truncated, oversized }) Assert.True(Directory.Exists(Path.Combine(box.Pending, id + ".writing")));
    }

    [Fact]
    public void EvictionOfOversizedQueueStopsOnceItFits()
    {
        using var box = new Sandbox();
        Directory.CreateDirectory(box.Pending);
        // Creates 102 reports aged 0 to 101 minutes. Maintain drops only the two oldest and keeps
        // the 100 newest, so eviction goes oldest first down to 100.
        var ids = Enumerable.Range(0, 102).Select(age => Queued(box, DateTimeOffset.UtcNow.AddMinutes(-age))).ToList();

        box.Queue().Maintain();

        Assert.Equal(ids.Take(100).Order(), box.Reports.Select(Path.GetFileName).Order());
    }

    [Fact]
    public void CapturedEntriesAreRedacted()
    {
        using var box = new Sandbox();
        // The token passed as the last argument is replaced wherever it appears, and a whole
        // Authorization header line becomes [REDACTED HEADER].
        box.Queue().Capture(new QueuedReport(), new Dictionary<string, string>
        {
            ["ProcessCrashReport.txt"] = $"request with {Sandbox.Token} failed",
            ["Monitor.log"] = "Authorization: Basic dXNlcjpwYXNz\nok",
        }, Sandbox.Token);

        var entries = Sandbox.Entries(Assert.Single(box.Reports));
        Assert.Equal("request with [REDACTED] failed", entries["ProcessCrashReport.txt"]);
        Assert.Equal("[REDACTED HEADER]\nok", entries["Monitor.log"]);
    }

    /// <summary>
    /// Each row covers one secret shape. Header lines are replaced whole, whatever their case and
    /// even inside JSON. A bearer value keeps a "Bearer" prefix written with a capital B. In
    /// key=value and key: value pairs the key and separator are kept, and the value, quoted or not,
    /// becomes [REDACTED].
    /// </summary>
    [Theory]
    [InlineData("Cookie: sid=abc123", "[REDACTED HEADER]")]
    [InlineData("\"authorization\": \"Bearer x\"", "[REDACTED HEADER]")]
    [InlineData("retry with bearer eyJhbGciOi.x-y_z then", "retry with Bearer [REDACTED] then")]
    [InlineData("url?api_token=abc&x=1", "url?api_token=[REDACTED]&x=1")]
    [InlineData("{\"password\": \"p a s s\", \"user\": \"bob\"}", "{\"password\": [REDACTED], \"user\": \"bob\"}")]
    [InlineData("secret=s3cr3t; api-key: k1,session=9", "secret=[REDACTED]; api-key: [REDACTED],session=[REDACTED]")]
    [InlineData("nothing to hide", "nothing to hide")]
    public void RedactReplacesEachSecretKind(string text, string expected) => Assert.Equal(expected, CrashQueue.Redact(text));

    /// <summary>
    /// A 401 yields Deferred and a 500 yields TransientFailure; in both cases the captured report
    /// stays in Pending.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "Deferred")]
    [InlineData(HttpStatusCode.InternalServerError, "TransientFailure")]
    public async Task RefusedOrFailedUploadKeepsReport(HttpStatusCode status, string expected)
    {
        using var box = new Sandbox();
        var queue = box.Queue();
        queue.Capture(new QueuedReport { OwnerUserId = "alice", ApiBaseUrl = Sandbox.Origin }, new Dictionary<string, string>(), null);

        var outcome = await queue.ReplayAsync(box.Credential(), new HttpClient(new RecordingHandler(status)), CancellationToken.None);

        Assert.Equal(expected, outcome.ToString());
        Assert.Single(box.Reports);
    }

    [Fact]
    public async Task ReportsOfAnotherOwnerOrServiceStayQueued()
    {
        using var box = new Sandbox();
        var queue = box.Queue();
        // Alice's credential at Origin uploads only the ownerless report at Origin. Bob's report
        // and the report for another service stay queued, and replay still reports Completed.
        queue.Capture(new QueuedReport { OwnerUserId = "bob", ApiBaseUrl = Sandbox.Origin }, new Dictionary<string, string>(), null);
        queue.Capture(new QueuedReport { OwnerUserId = "alice", ApiBaseUrl = "https://other.test/" }, new Dictionary<string, string>(), null);
        queue.Capture(new QueuedReport { OwnerUserId = null, ApiBaseUrl = Sandbox.Origin }, new Dictionary<string, string>(), null);
        var service = new RecordingHandler(HttpStatusCode.OK);

        var outcome = await queue.ReplayAsync(box.Credential(), new HttpClient(service), CancellationToken.None);

        Assert.Equal(ReplayOutcome.Completed, outcome);
        Assert.Single(service.Requests);
        Assert.Equal(2, box.Reports.Length);
    }
}
