/*
 * Watches one application process on Windows and turns an unexpected exit into a queued crash
 * report. Each run first maintains the crash queue and recovers session files left by earlier
 * monitors. It then attaches to a running instance or starts a new one, holding a lock file for
 * each session while the session's JSON state is written before and after launch. While the
 * process runs, a background loop replays queued reports whenever an unexpired credential for the
 * expected service is present. On exit, the clean marker and the exit code decide whether the
 * session is deleted or captured as a report, and a capture is followed by one final replay.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Monitor.Models;
using Monitor.Models.Constants;
using EvraNex.CrashReporting;

namespace Monitor;

/// <summary>
/// RunAsync supplies the store-backed credential and device-id readers; a null origin falls back to
/// ServiceConstant.Url, and a null client factory falls back to CrashQueue.CreateHttpClient.
/// </summary>
internal sealed class WindowsLauncher(string root, string monitorDirectory,
    Func<CrashCredential?> credentialReader, Func<string> deviceIdReader,
    bool collectWindowsEvents = true, Func<HttpClient>? clientFactory = null,
    string? expectedOrigin = null)
{
    /// <summary>
    /// Launch, attach and wait all require this executable file name, compared case-insensitively.
    /// </summary>
    internal const string AppFileName = "Shortcut EvraNex.exe";
    /// <summary>
    /// The launched application reads its session id from this variable and the monitor's process
    /// id from a second variable.
    /// </summary>
    internal const string SessionEnvironment = "EVRANEX_MONITOR_SESSION";
    readonly string Root = root;
    readonly string expectedOrigin = expectedOrigin ?? ServiceConstant.Url;
    /// <summary>
    /// Session files are named by session id: .json state, a .lock lease, and the .clean, .ready
    /// and .crash.txt markers.
    /// </summary>
    string Sessions => Path.Combine(Root, "Sessions");

    /// <summary>
    /// Production entry point; the service origin comes from the crash service URL environment
    /// variable, or from ServiceConstant.Url when that variable is unset.
    /// </summary>
    internal static Task RunAsync(string[] args) => new WindowsLauncher(
        CrashCredentialStore.RootPath, AppContext.BaseDirectory,
        CrashCredentialStore.Read, CrashCredentialStore.GetDeviceId,
        expectedOrigin: Environment.GetEnvironmentVariable("EVRANEX_CRASH_SERVICE_URL")).RunCoreAsync(args);

    internal async Task RunCoreAsync(string[] args)
    {
        Directory.CreateDirectory(Sessions);
        try
        {
            var queue = new CrashQueue(Root, Log);
            // A maintenance IOException is only logged, so recovery and launch still run.
            try { queue.Maintain(); }
            catch (IOException ex) { Log("Queue maintenance deferred: " + ex.GetType().Name); }
            // Recovery runs before any new launch, so sessions left by an earlier monitor are
            // captured or kept first.
            await RecoverSessionsAsync(queue);
            if (args.Length != 0 && args[0] == "--attach")
            {
                // Accepts exactly three arguments: --attach, a positive process id and a session
                // id written as a Guid in N format (32 hex digits). Any other form is rejected
                // before the process is opened.
                if (args.Length != 3 || !int.TryParse(args[1], out var attachedPid) ||
                    attachedPid <= 0 || !Guid.TryParseExact(args[2], "N", out _)) throw new ArgumentException("Invalid attach arguments.");
                using var attached = Process.GetProcessById(attachedPid);
                var attachedPath = attached.MainModule?.FileName ?? throw new IOException("Cannot resolve attached executable.");
                if (!string.Equals(Path.GetFileName(attachedPath), AppFileName, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Unexpected attach executable.");
                // The caller's session id replaces the generated one, so the attached application
                // and this monitor use the same marker file names. The recorded start time lets
                // recovery tell a reused process id apart from this process.
                var attachedSession = NewSession(attachedPath) with { SessionId = args[2], ProcessId = attachedPid,
                    ProcessStartedAt = attached.StartTime.ToUniversalTime(), Phase = "Running" };
                // The lease is taken before the state file is written, so a recovery pass cannot
                // open the session while it is being created.
                using var attachedLease = AcquireLease(attachedSession.SessionId); Persist(attachedSession);
                await ObserveAsync(attached, attachedSession, queue); return;
            }
            // Removes an optional --wait-for-exit pair; the remaining arguments are passed
            // unchanged to the new process.
            var configured = await ConsumeWaitArgumentAsync(args);
            // A single base64 JSON argument with a positive ProcessId is the legacy attach form;
            // it aborts the run instead of being passed to the application.
            if (IsLegacyConfiguration(configured)) throw new ArgumentException("Legacy Windows cookie attach is unsupported.");
            var target = ResolveTarget(monitorDirectory);
            var state = NewSession(target);
            using var lease = AcquireLease(state.SessionId);
            // State is saved before Start, so if the monitor dies during launch, a session file
            // without a process id is left for recovery to inspect.
            Persist(state); Process? child = null;
            try
            {
                var startInfo = CreateStartInfo(target, configured, state.SessionId);
                child = new Process { StartInfo = startInfo };
                if (!child.Start()) throw new IOException("Application process creation returned false.");
                state = state with { ProcessId = child.Id, Phase = "Running" };
                // If the start time can't be read, the session has no ProcessStartedAt, and
                // recovery then treats any live process with that id as the child.
                try { state = state with { ProcessStartedAt = child.StartTime.ToUniversalTime() }; }
                catch (Win32Exception) { Log("Child start timestamp unavailable; process creation handle retained."); }
                Persist(state);
            }
            catch (Exception ex)
            {
                // A created child means the failure happened during state bookkeeping, so the
                // child is still observed. child.Id throws InvalidOperationException when no
                // process started, and that case falls through to the startup-failure path.
                if (child is not null) { try { if (child.Id > 0) { Log("Post-creation state persistence failed: " + ex.GetType().Name); await ObserveAsync(child, state, queue); child.Dispose(); return; } } catch (InvalidOperationException) { } }
                // With no process to observe, the launch failure itself is queued as a
                // StartupFailure report, then a replay is tried.
                state = state with { Phase = "StartupFailure" }; Persist(state); await CaptureAsync(state, queue, "StartupFailure", ex.GetType().Name); await ReplayAfterExitAsync(queue); return;
            }
            // The child is disposed only after observation completes.
            using var process = child;
            await ObserveAsync(process, state, queue);
        }
        catch (Exception ex) { Log("Monitor operation failed; durable state retained: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Looks for the application next to the monitor. If it is missing and the monitor sits in a
    /// MonitorHelper folder, it looks one level up: for a folder ending in MonitorHelper with a
    /// trailing separator, the separator is trimmed first, so the parent is the application folder
    /// and the target becomes that folder plus AppFileName.
    /// </summary>
    internal static string ResolveTarget(string monitorDirectory)
    {
        var target = Path.Combine(monitorDirectory, AppFileName);
        if (!File.Exists(target) && string.Equals(new DirectoryInfo(monitorDirectory).Name, "MonitorHelper", StringComparison.OrdinalIgnoreCase))
            target = Path.Combine(Directory.GetParent(Path.TrimEndingDirectorySeparator(monitorDirectory))!.FullName, AppFileName);
        return Path.GetFullPath(target);
    }

    /// <summary>
    /// ArgumentList passes each argument to the child as a single argument, with no manual quoting.
    /// The child inherits the monitor's environment plus the session id and the monitor's process
    /// id.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(string target, IEnumerable<string> args, string sessionId)
    {
        var info = new ProcessStartInfo(target) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(target)! };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment[SessionEnvironment] = sessionId;
        info.Environment["EVRANEX_MONITOR_PROCESS_ID"] = Environment.ProcessId.ToString(CultureInfo.InvariantCulture);
        return info;
    }

    /// <summary>
    /// Capture requires both a missing clean marker and an exit code other than 0. For example,
    /// exit 3 with no marker is captured, exit 3 with a marker is not, and a null exit code with no
    /// marker is captured.
    /// </summary>
    internal static bool ShouldCapture(int? exitCode, bool clean) => !clean && exitCode != 0;

    /// <summary>
    /// The waited process must already be gone or be named AppFileName. Waiting stops after 30
    /// seconds, and the timeout throws, so the run ends without starting a second application.
    /// </summary>
    static async Task<string[]> ConsumeWaitArgumentAsync(string[] args)
    {
        if (args.Length == 0 || args[0] != "--wait-for-exit") return args;
        // The monitor's own id is refused, because waiting on itself could only time out.
        if (args.Length < 2 || !int.TryParse(args[1], out var waitPid) || waitPid <= 0 || waitPid == Environment.ProcessId) throw new ArgumentException("Invalid wait process.");
        Process? waited;
        // ArgumentException means the process has already exited, so there is nothing to wait for.
        try { waited = Process.GetProcessById(waitPid); } catch (ArgumentException) { return args.Skip(2).ToArray(); }
        using (waited)
        {
            if (!string.Equals(Path.GetFileName(waited.MainModule?.FileName), AppFileName, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Unexpected wait executable.");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try { await waited.WaitForExitAsync(timeout.Token); } catch (OperationCanceledException) { throw new IOException("Restart wait timed out; no second application launched."); }
        }
        return args.Skip(2).ToArray();
    }

    /// <summary>
    /// Input is capped at 32768 characters before decoding, and anything that isn't base64 JSON
    /// counts as not legacy. For example, the base64 form of {"ProcessId":42} returns true, while
    /// {"ProcessId":0} returns false.
    /// </summary>
    static bool IsLegacyConfiguration(string[] args)
    {
        if (args.Length != 1 || args[0].Length > 32768) return false;
        try { using var doc = JsonDocument.Parse(Convert.FromBase64String(args[0])); return doc.RootElement is { ValueKind: JsonValueKind.Object } &&
            doc.RootElement.TryGetProperty("ProcessId", out var pid) && pid.TryGetInt32(out var value) && value > 0; }
        catch (Exception ex) when (ex is FormatException or JsonException) { return false; }
    }

    /// <summary>
    /// Owner, device and origin are taken at launch, so the report keeps the identity of whoever
    /// started the process. A version resource that can't be read leaves the version as "unknown".
    /// </summary>
    LaunchSession NewSession(string path)
    {
        var credential = ReadCredential(); var version = "unknown";
        try { version = FileVersionInfo.GetVersionInfo(path).FileVersion ?? version; } catch (Exception ex) when (ex is IOException or ArgumentException) { }
        return new LaunchSession { ProcessPath = path, OwnerUserId = credential?.UserId, DeviceId = deviceIdReader(), ApiBaseUrl = expectedOrigin, Version = version };
    }

    /// <summary>
    /// The replay loop runs while the process is awaited. It is cancelled and awaited before the
    /// exit is judged, so no replay overlaps capture, and the finally block also stops it if the
    /// wait throws.
    /// </summary>
    async Task ObserveAsync(Process process, LaunchSession session, CrashQueue queue)
    {
        using var replayCancellation = new CancellationTokenSource();
        var replay = CredentialReplayLoopAsync(queue, replayCancellation.Token);
        // The exit code is saved immediately, so if the monitor dies after this point, recovery
        // still has the exit code to judge.
        try { await process.WaitForExitAsync(); session = session with { ExitCode = process.ExitCode, Phase = "Exited" }; Persist(session); }
        finally
        {
            replayCancellation.Cancel();
            try { await replay; } catch (OperationCanceledException) { }
        }
        var clean = File.Exists(Marker(session, ".clean"));
        Log($"Process {session.ProcessId} exited ({session.ExitCode}); clean={clean}; ready={File.Exists(Marker(session, ".ready"))}.");
        // The helper has no native OS crash hook.  Treat a nonzero process exit
        // without a clean marker as the crash signal.
        if (!ShouldCapture(session.ExitCode, clean))
        { DeleteSession(session); return; }
        await CaptureAsync(session, queue, "UnexpectedExit", "Exit observed through process handle.");
        await ReplayAfterExitAsync(queue);
    }

    /// <summary>
    /// An existing Pending folder for this report id means the report is already queued, so only
    /// the session files are removed, which avoids queuing the same report twice.
    /// </summary>
    async Task CaptureAsync(LaunchSession session, CrashQueue queue, string type, string detail)
    {
        if (Directory.Exists(Path.Combine(Root, "Pending", session.ReportId))) { DeleteSession(session); return; }
        (string? ApplicationError, string? RuntimeEvent, bool RuntimeCorrelated) events = default;
        // The Windows event search is skipped for recovered sessions and for sessions with no
        // process id. The search window runs from session creation to now.
        if (collectWindowsEvents && session.ProcessId is { } processId && session.Phase != "Recovered")
            events = await Program.FindWindowsCrashEventsAsync(new MonitorParameterInfo { ProcessId = processId, ProcessPath = session.ProcessPath }, session.CreatedAt.UtcDateTime, DateTime.UtcNow);
        var entries = new Dictionary<string, string>();
        var processCrash = Marker(session, ".crash.txt");
        // Keeps the last 2 MiB of the application's own crash text; below, each event XML is cut
        // to its first 1 Mi characters.
        if (File.Exists(processCrash)) entries["ProcessCrashReport.txt"] = ReadTail(processCrash, 2 * 1024 * 1024);
        if (events.ApplicationError is not null) entries["WindowsApplicationError.xml"] = events.ApplicationError[..Math.Min(events.ApplicationError.Length, 1024 * 1024)];
        if (events.RuntimeEvent is not null) entries["WindowsRuntime.xml"] = events.RuntimeEvent[..Math.Min(events.RuntimeEvent.Length, 1024 * 1024)];
        // Confidence is Verified when crash text or any event evidence exists. The summary is
        // built after those entries are added and before Monitor.log, so the log never affects it.
        var eventIssue = events.ApplicationError is not null || events.RuntimeEvent is not null || events.RuntimeCorrelated;
        entries["Summary.json"] = JsonSerializer.Serialize(new
        {
            session.SessionId, session.ReportId, session.ProcessId, session.CreatedAt, session.ProcessStartedAt, session.ExitCode,
            session.Version, ErrorType = type, Confidence = entries.ContainsKey("ProcessCrashReport.txt") || eventIssue ? "Verified" : "Unverified",
            Ready = File.Exists(Marker(session, ".ready")), Detail = detail
        });
        if (File.Exists(Path.Combine(Root, "Monitor.log"))) entries["Monitor.log"] = ReadTail(Path.Combine(Root, "Monitor.log"), 256 * 1024);
        var credential = ReadCredential();
        // The owner is the launch-time owner, or else the current credential's user. The report is
        // marked unauthenticated only when neither exists, and any token is passed to the queue
        // with the report.
        queue.Capture(new QueuedReport { ReportId = session.ReportId, OwnerUserId = session.OwnerUserId ?? credential?.UserId, ApiBaseUrl = session.ApiBaseUrl ?? expectedOrigin,
            DeviceId = session.DeviceId, CapturedUnauthenticated = session.OwnerUserId is null && credential is null, ErrorType = type, Version = session.Version, CapturedAt = session.CreatedAt }, entries, credential?.Token);
        // Session files are deleted only after queue.Capture returns, so an exception from it
        // leaves the session in place for a later recovery.
        DeleteSession(session);
    }

    /// <summary>
    /// Each session file is locked first; if another monitor still holds the lease, opening it
    /// throws IOException and the file is left as it is.
    /// </summary>
    async Task RecoverSessionsAsync(CrashQueue queue)
    {
        foreach (var file in Directory.EnumerateFiles(Sessions, "*.json"))
        {
            try
            {
                using var lease = AcquireLease(Path.GetFileNameWithoutExtension(file));
                // Files larger than 32 KiB are rejected before parsing.
                if (new FileInfo(file).Length > 32768) throw new IOException("Oversized launch state.");
                var session = JsonSerializer.Deserialize<LaunchSession>(File.ReadAllBytes(file))
                    ?? throw new JsonException();
                // Both ids must be N-format Guids and the file name must equal the session id,
                // because the lease and marker paths are built from that id.
                if (!Guid.TryParseExact(session.SessionId, "N", out _) ||
                    !Guid.TryParseExact(session.ReportId, "N", out _) ||
                    Path.GetFileNameWithoutExtension(file) != session.SessionId) throw new JsonException("Invalid session identity.");
                // A session with a recorded process id is checked against the live process. A
                // Prepared session without one is kept if PossibleUnrecordedChild finds a
                // candidate.
                if (session.ProcessId is { } pid)
                {
                    // A live process keeps the session only if its start time matches the recorded
                    // one, or if none was recorded. For example, a reused pid belonging to a
                    // later-started process fails the check and the session is captured.
                    // ArgumentException means the process is gone, and an unreadable identity
                    // keeps the state.
                    try { using var process = Process.GetProcessById(pid); if (!process.HasExited && (session.ProcessStartedAt is not { } expectedStart || process.StartTime.ToUniversalTime() == expectedStart.UtcDateTime)) { Log("Live orphan session retained: " + session.SessionId); continue; } }
                    catch (ArgumentException) { }
                    catch (Win32Exception) { Log("Orphan process identity unavailable; state retained."); continue; }
                }
                else if (session.Phase == "Prepared" && PossibleUnrecordedChild(session))
                { Log("Prepared session may have a live child; state retained."); continue; }
                // Recovered sessions use the same clean-marker and exit-code rule. The Recovered
                // phase makes CaptureAsync skip the event search, and StartupFailure sessions keep
                // that error type.
                if (!ShouldCapture(session.ExitCode, File.Exists(Marker(session, ".clean"))))
                { DeleteSession(session); continue; }
                await CaptureAsync(session with { Phase = "Recovered" }, queue,
                    session.Phase == "StartupFailure" ? "StartupFailure" : "UnexpectedExit",
                    "Recovered orphan; exit cause unverified, process identity checked.");
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            { Log("Orphan recovery failed; state retained: " + ex.GetType().Name); }
        }
    }

    // A session persisted before its process id was recorded may still have a
    // live child: an application process started around the session's creation
    // from the same path, or one whose identity cannot be read.
    static bool PossibleUnrecordedChild(LaunchSession session)
    {
        // Candidates match by name without extension, then by a start time between 2 s before and
        // 30 s after session creation, then by exact executable path. For example, a process from
        // the same path started 20 s after creation counts.
        var candidates = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(AppFileName));
        // The finally block disposes every candidate, including after an early return.
        try
        {
            foreach (var candidate in candidates)
            {
                try
                {
                    // A candidate that exits during the checks throws InvalidOperationException
                    // and is skipped; an identity that can't be read (Win32Exception) counts as a
                    // possible child.
                    if (candidate.HasExited) continue;
                    var started = candidate.StartTime.ToUniversalTime();
                    if (started < session.CreatedAt.UtcDateTime.AddSeconds(-2) || started > session.CreatedAt.UtcDateTime.AddSeconds(30)) continue;
                    if (string.Equals(candidate.MainModule?.FileName, session.ProcessPath, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { return true; }
            }
            return false;
        }
        finally { foreach (var candidate in candidates) candidate.Dispose(); }
    }

    /// <summary>
    /// Polls every 5 seconds and tries only an unexpired credential, allowing 3 failed attempts per
    /// credential. The wait before the next attempt is 15 s doubled per failure: 15 s after 0
    /// failures, 30 s after 1, 60 s after 2.
    /// </summary>
    async Task CredentialReplayLoopAsync(CrashQueue queue, CancellationToken token)
    {
        using var client = (clientFactory ?? CrashQueue.CreateHttpClient)();
        string? lastKey = null; var failures = 0; var stopped = false;
        var nextAttempt = DateTimeOffset.MinValue;
        while (!token.IsCancellationRequested)
        {
            var credential = ReadCredential();
            if (credential is not null && credential.ExpiresAt > DateTimeOffset.UtcNow)
            {
                // A credential is identified by its id plus its expiry, so a renewed or different
                // credential resets the failure count and clears a stop.
                var key = credential.CredentialId + "|" + credential.ExpiresAt.ToString("O");
                if (key != lastKey) { lastKey = key; failures = 0; stopped = false; }
                if (!stopped && failures < 3 && DateTimeOffset.UtcNow >= nextAttempt)
                {
                    // A cancellation not caused by the loop token, such as an HTTP timeout, counts
                    // as a failure. A cancellation from the token is not caught and ends the loop.
                    try
                    {
                        var outcome = await queue.ReplayAsync(credential, client, token);
                        // Completed or Deferred ends attempts for this credential; only
                        // TransientFailure counts toward the limit of 3.
                        stopped = outcome != ReplayOutcome.TransientFailure;
                        if (!stopped) failures++;
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested) { failures++; Log("Upload timed out; queue retained."); }
                    nextAttempt = DateTimeOffset.UtcNow.AddSeconds(Math.Min(300, 15 * Math.Pow(2, Math.Min(failures, 4))));
                }
            }
            // Task.Delay throws when cancelled, and ObserveAsync swallows that when it awaits the
            // loop.
            await Task.Delay(TimeSpan.FromSeconds(5), token);
        }
    }

    /// <summary>
    /// Makes a single replay after exit, capped at 30 seconds; without a credential, no replay is
    /// attempted.
    /// </summary>
    async Task ReplayAfterExitAsync(CrashQueue queue)
    {
        var credential = ReadCredential(); if (credential is null) return;
        using var client = (clientFactory ?? CrashQueue.CreateHttpClient)(); using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try { await queue.ReplayAsync(credential, client, timeout.Token); } catch (OperationCanceledException) { Log("Exit replay timeout; queue retained."); }
    }

    /// <summary>
    /// A credential for a different service origin is treated as absent, and read, parse or
    /// decryption failures also return null, so callers get a credential for this origin or
    /// nothing.
    /// </summary>
    CrashCredential? ReadCredential()
    {
        try
        {
            var credential = credentialReader();
            if (credential is not null && !CrashQueue.SameService(expectedOrigin!, credential.ApiBaseUrl))
            { Log("Cached crash credential belongs to another service origin; ignored without modifying the store."); return null; }
            return credential;
        }
        catch (Exception ex) when (ex is IOException or JsonException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
        { Log("Credential read failed: " + ex.GetType().Name); return null; }
    }

    string Marker(LaunchSession session, string suffix) => Path.Combine(Sessions, session.SessionId + suffix);

    /// <summary>
    /// FileShare.None makes a second open fail with IOException while the lease is held, and
    /// DeleteOnClose removes the lock file when the lease is disposed.
    /// </summary>
    FileStream AcquireLease(string id) => new(Path.Combine(Sessions, id + ".lock"),
        FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
    void Persist(LaunchSession session) => DurableFile.WriteJson(Marker(session, ".json"), session);
    /// <summary>
    /// File.Delete ignores missing files, so markers the application never wrote cause no error.
    /// </summary>
    void DeleteSession(LaunchSession session) { foreach (var suffix in new[] { ".json", ".clean", ".ready", ".crash.txt" }) File.Delete(Marker(session, suffix)); }

    /// <summary>
    /// Returns the last limit bytes decoded as UTF-8, so a 5 MiB file with a 2 MiB limit gives only
    /// its final 2 MiB. The sharing flags allow reading while a writer still has the file open.
    /// </summary>
    static string ReadTail(string path, int limit)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var count = (int)Math.Min(stream.Length, limit); stream.Seek(-count, SeekOrigin.End);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8); return reader.ReadToEnd();
    }

    /// <summary>
    /// Static, so every launcher in the process takes turns writing to the shared log.
    /// </summary>
    static readonly object LogGate = new();
    void Log(string message)
    {
        // Once the log exceeds 1 MiB it is renamed to .previous, replacing any older copy. Each
        // message is redacted, and IO and access errors are swallowed so logging never interrupts
        // monitoring.
        lock (LogGate) try { Directory.CreateDirectory(Root); var path = Path.Combine(Root, "Monitor.log"); if (File.Exists(path) && new FileInfo(path).Length > 1048576) File.Move(path, path + ".previous", true); File.AppendAllText(path, DateTimeOffset.UtcNow.ToString("O") + " " + CrashQueue.Redact(message, null) + Environment.NewLine); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
