/*
 * Runs the Monitor's launcher end to end against a Sandbox whose application is a copy of /bin/sh,
 * so each test scripts the watched process with -c. The tests check which exits queue a report: an
 * unclean exit, a missing application and a dead orphan session. They check which exits queue
 * nothing: exit 0, a clean marker, and live or locked sessions. They also cover how
 * --wait-for-exit and --attach behave and refuse bad input, that a signed-in user's crash is
 * uploaded instead of queued, and how Monitor.log is timestamped and rolled.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;

namespace Monitor.Tests;

public class LauncherTests
{
    [Fact]
    public async Task UncleanExitQueuesCrashReportWithProcessReport()
    {
        using var box = new Sandbox();
        // The script copies EVRANEX_MONITOR_PROCESS_ID into the crash text marker. Because the
        // launcher runs inside this test process, the text expected in ProcessCrashReport.txt is
        // this process's own id.
        await box.RunAsync("-c", $"echo \"$EVRANEX_MONITOR_PROCESS_ID\" > \"{box.Sessions}/$EVRANEX_MONITOR_SESSION.crash.txt\"; exit 3");

        var report = Assert.Single(box.Reports);
        var entries = Sandbox.Entries(report);
        Assert.Equal(Environment.ProcessId.ToString(CultureInfo.InvariantCulture), entries["ProcessCrashReport.txt"].Trim());
        Assert.Contains("exited (3)", entries["Monitor.log"]);
        var summary = Sandbox.Summary(report);
        Assert.Equal("UnexpectedExit", summary.GetProperty("ErrorType").GetString());
        Assert.Equal("Verified", summary.GetProperty("Confidence").GetString());
        Assert.Equal(3, summary.GetProperty("ExitCode").GetInt32());
        // Once the report is queued, no session JSON is left in Sessions.
        Assert.Empty(Directory.GetFiles(box.Sessions, "*.json"));
    }

    /// <summary>
    /// A report is not queued for exit 0, nor for a nonzero exit such as 5 when the script first
    /// writes the .clean marker. Sessions must end up entirely empty.
    /// </summary>
    [Theory]
    [InlineData("exit 0")]
    [InlineData("touch \"$SESSIONS/$EVRANEX_MONITOR_SESSION.clean\"; exit 5")]
    public async Task CleanMarkerOrExitZeroQueuesNothing(string script)
    {
        using var box = new Sandbox();
        await box.RunAsync("-c", script.Replace("$SESSIONS", box.Sessions));

        Assert.Empty(box.Reports);
        Assert.Empty(Directory.GetFiles(box.Sessions));
    }

    [Fact]
    public async Task MissingApplicationQueuesStartupFailure()
    {
        // Without the copied shell at App the launch itself fails, and this is summarised as
        // StartupFailure rather than as an exit.
        using var box = new Sandbox(withApp: false);
        await box.RunAsync();

        var summary = Sandbox.Summary(Assert.Single(box.Reports));
        Assert.Equal("StartupFailure", summary.GetProperty("ErrorType").GetString());
        Assert.Empty(Directory.GetFiles(box.Sessions, "*.json"));
    }

    [Fact]
    public async Task RestartWaitsForPreviousInstanceThenLaunches()
    {
        using var box = new Sandbox();
        // The previous instance lives for about one second. --wait-for-exit with its pid must
        // block until it has ended before running the new script, which creates the launched file.
        using var previous = box.StartApp("sleep 1");
        await box.RunAsync("--wait-for-exit", previous.Id.ToString(CultureInfo.InvariantCulture), "-c", $"touch \"{box.Dir}/launched\"");

        Assert.True(previous.HasExited);
        Assert.True(File.Exists(Path.Combine(box.Dir, "launched")));
    }

    [Fact]
    public async Task AttachWatchesApplicationStartedElsewhere()
    {
        using var box = new Sandbox();
        var session = Guid.NewGuid().ToString("N");
        using var application = box.StartApp("sleep 1; exit 7");
        // --attach takes a pid and an N-format session id, and it watches a process that the
        // Monitor did not start.
        await box.RunAsync("--attach", application.Id.ToString(CultureInfo.InvariantCulture), session);

        // Off Windows the exit code of a process that is not the Monitor's child can't be read: the
        // session stays on disk and the next start captures it.
        Assert.True(application.HasExited);
        Assert.True(File.Exists(Path.Combine(box.Sessions, session + ".json")));
        // The next ordinary run recovers the left-over session and queues it under the same
        // session id and the attached pid.
        await box.RunAsync("-c", "exit 0");
        var summary = Sandbox.Summary(Assert.Single(box.Reports));
        Assert.Equal(session, summary.GetProperty("SessionId").GetString());
        Assert.Equal(application.Id, summary.GetProperty("ProcessId").GetInt32());
    }

    [Fact]
    public async Task BadWaitAttachAndLegacyArgumentsAreRefusedWithoutLaunch()
    {
        // A live sleep process that is not the application; cases that use its pid must still be
        // refused. It is killed in finally.
        using var other = Process.Start("sleep", "10");
        // A single Base64 JSON argument, the legacy form.
        var legacy = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"ProcessId\":1234}"));
        var session = Guid.NewGuid().ToString("N");
        // Every case is invalid. For --wait-for-exit: the Monitor's own pid, a non-numeric pid, or
        // a pid that is not the application. For --attach: a non-numeric pid, a session id not in
        // N format, or a non-application pid. The last case is the legacy argument.
        string[][] cases =
        [
            ["--wait-for-exit", Environment.ProcessId.ToString(CultureInfo.InvariantCulture)],
            ["--wait-for-exit", "abc"],
            ["--wait-for-exit", other.Id.ToString(CultureInfo.InvariantCulture)],
            ["--attach", "abc", session],
            ["--attach", other.Id.ToString(CultureInfo.InvariantCulture), "not-a-session"],
            ["--attach", other.Id.ToString(CultureInfo.InvariantCulture), session],
            [legacy],
        ];
        try
        {
            foreach (var arguments in cases)
            {
                using var box = new Sandbox();
                // A launch would run the copied shell on the legacy argument and fail; it must not start.
                await box.RunAsync(arguments);
                // Each refusal is logged as an ArgumentException with durable state kept, and
                // nothing is written to Sessions or queued.
                Assert.Contains("Monitor operation failed; durable state retained: ArgumentException", box.Log);
                Assert.Empty(Directory.GetFiles(box.Sessions));
                Assert.Empty(box.Reports);
            }
        }
        finally { other.Kill(); }
    }

    [Fact]
    public async Task OrphanSessionOfDeadProcessIsRecovered()
    {
        using var box = new Sandbox();
        // This process has already exited, so its pid no longer runs. The orphan session written
        // for it claims Running and must still be turned into a report.
        using var dead = box.StartApp("exit 9");
        dead.WaitForExit();
        Directory.CreateDirectory(box.Sessions);
        // SessionId and ReportId are not set here, so they take LaunchSession's own defaults. The
        // queued report must reuse that ReportId as its folder name.
        var orphan = new LaunchSession { ProcessId = dead.Id, ProcessPath = box.App, Phase = "Running" };
        DurableFile.WriteJson(Path.Combine(box.Sessions, orphan.SessionId + ".json"), orphan);

        await box.RunAsync("-c", "exit 0");

        var report = Assert.Single(box.Reports);
        Assert.Equal(orphan.ReportId, Path.GetFileName(report));
        Assert.StartsWith("Recovered orphan", Sandbox.Summary(report).GetProperty("Detail").GetString());
        Assert.Empty(Directory.GetFiles(box.Sessions));
    }

    [Fact]
    public async Task LiveOrLockedOrphanSessionIsKept()
    {
        using var box = new Sandbox();
        using var live = box.StartApp("sleep 10");
        Directory.CreateDirectory(box.Sessions);
        // Records the live process's pid and UTC start time, so the session matches a process that
        // is still running.
        var running = new LaunchSession { ProcessId = live.Id, ProcessStartedAt = live.StartTime.ToUniversalTime(), ProcessPath = box.App, Phase = "Running" };
        // An already exited session, kept only because its lock is held below.
        var leased = new LaunchSession { ProcessPath = box.App, Phase = "Exited", ExitCode = 1 };
        foreach (var session in new[] { running, leased }) DurableFile.WriteJson(Path.Combine(box.Sessions, session.SessionId + ".json"), session);
        try
        {
            // FileShare.None holds the session's lock open for the whole run, so the launcher must
            // leave that exited session in place.
            using (new FileStream(Path.Combine(box.Sessions, leased.SessionId + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                await box.RunAsync("-c", "exit 0");
        }
        finally { live.Kill(); }

        Assert.Empty(box.Reports);
        Assert.True(File.Exists(Path.Combine(box.Sessions, running.SessionId + ".json")));
        Assert.True(File.Exists(Path.Combine(box.Sessions, leased.SessionId + ".json")));
        Assert.Contains("Live orphan session retained: " + running.SessionId, box.Log);
    }

    [Fact]
    public async Task CrashOfSignedInUserIsUploadedAfterExit()
    {
        using var box = new Sandbox();
        var service = new RecordingHandler(HttpStatusCode.OK);
        // With a credential and a recording handler, the crash goes straight to the service.
        // Nothing stays in Pending, and one multipart POST to Origin carries the bearer token,
        // metadata.json and report.zip.
        await box.Launcher(box.Credential(), service).RunCoreAsync(["-c", "exit 4"]);

        Assert.Empty(box.Reports);
        var request = Assert.Single(service.Requests);
        Assert.Equal(new Uri(Sandbox.Origin + "crash-reports"), request.Uri);
        Assert.Equal("Bearer " + Sandbox.Token, request.Authorization);
        Assert.Equal(["metadata:metadata.json:application/json", "report:report.zip:application/zip"], request.Parts);
        Assert.Contains("Report uploaded: ", box.Log);
    }

    [Fact]
    public async Task MonitorLogIsTimestampedAndRolledPastOneMebibyte()
    {
        using var box = new Sandbox();
        Directory.CreateDirectory(box.Root);
        // Seeds a log one byte over 1 MiB. The run must move it whole to Monitor.log.previous and
        // start a fresh log whose single line begins with a round-trip ("O") timestamp.
        File.WriteAllText(Path.Combine(box.Root, "Monitor.log"), new string('x', 1024 * 1024 + 1));
        await box.RunAsync("-c", "exit 0");

        Assert.Equal(1024 * 1024 + 1, new FileInfo(Path.Combine(box.Root, "Monitor.log.previous")).Length);
        var line = Assert.Single(File.ReadAllLines(Path.Combine(box.Root, "Monitor.log")));
        Assert.True(DateTimeOffset.TryParseExact(line.Split(' ')[0], "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out _));
        Assert.Contains("exited (0); clean=False", line);
    }
}
