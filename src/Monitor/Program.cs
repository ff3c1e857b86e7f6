/*
 * Starts the monitor by handing the arguments to WindowsLauncher.RunAsync, and holds static
 * helpers that gather crash evidence. The helpers find a crash report file or Windows event-log
 * entries whose timestamps fall near the observed exit. They also receive cookie and session
 * updates over a named pipe and copy the tails of recent logs into a zip archive. Diagnostic lines
 * go to Monitor.log, with a fallback folder. Most helpers catch their expected I/O or parse errors
 * and return null or partial results instead of throwing.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Globalization;
using System.ComponentModel;
using System.IO.Pipes;
using System.Text.Json;
using System.Xml.Linq;
using Monitor.Models;

namespace Monitor
{
    class Program
    {
        private const long MaxUploadBytes = 16L * 1024 * 1024;
        /// <summary>
        /// This is the total budget AddRecentLogs spends across all attached logs.
        /// </summary>
        private const long MaxLogBytes = 8L * 1024 * 1024;

        static async Task Main(string[] args)
        {
            await WindowsLauncher.RunAsync(args);
        }

        /// <summary>
        /// Returns the full path only when the file exists, holds 1 byte to 2 MiB, and was last
        /// written between one minute before the monitor started and five seconds after the exit
        /// was seen. Otherwise, or on an access error, it returns null.
        /// </summary>
        private static string? FindProcessCrashReport(string path, DateTime monitorStartedUtc, DateTime exitObservedUtc)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                var info = new FileInfo(path); return info.Exists && info.Length is > 0 and <= 2L * 1024 * 1024
                    && info.LastWriteTimeUtc >= monitorStartedUtc.AddMinutes(-1) && info.LastWriteTimeUtc <= exitObservedUtc.AddSeconds(5)
                    ? info.FullName : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Reads newline-delimited JSON updates until the writer closes the pipe and returns the
        /// last cookie and session seen. Each update replaces both values, so a null field clears
        /// it. A 5-second connect timeout, a broken pipe or an empty or malformed line ends reading
        /// and keeps what was received so far.
        /// </summary>
        private static async Task<(string? Cookie, string? Session)> ReceiveCredentialsAsync(string? pipeName, string logPath)
        {
            string? cookie = null; string? session = null;
            if (string.IsNullOrWhiteSpace(pipeName)) return (cookie, session);
            try
            {
                // CurrentUserOnly makes the connection fail with UnauthorizedAccessException when
                // the pipe belongs to another user, and that exception is caught below.
                using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.In, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.ConnectAsync(5000);
                WriteDiagnostic(logPath, "Monitor credential channel connected.");
                using var reader = new StreamReader(pipe);
                bool receivedInitialState = false;
                string? line;
                while ((line = await reader.ReadLineAsync()) is not null)
                {
                    var update = JsonSerializer.Deserialize<MonitorCredentialUpdate>(line);
                    // A line reading literal null deserializes to null and is skipped without
                    // changing either value.
                    if (update is null) continue;
                    cookie = update.Cookie;
                    session = update.Session;
                    if (!receivedInitialState)
                    {
                        WriteDiagnostic(logPath, "Monitor credential state received.");
                        receivedInitialState = true;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or JsonException)
            {
                WriteDiagnostic(logPath, "Monitor credential channel unavailable: " + ex.GetType().Name + ".");
            }
            return (cookie, session);
        }

        /// <summary>
        /// Defines the shape of each pipe line. System.Text.Json matches property names
        /// case-sensitively by default, so the keys must be 'Cookie' and 'Session'.
        /// </summary>
        private sealed class MonitorCredentialUpdate
        {
            public string? Cookie { get; set; }
            public string? Session { get; set; }
        }

        /// <summary>
        /// Attaches up to 20 '*.log' files written in the three days before the exit, Monitor.log
        /// first and the rest newest first. Only each file's tail is taken: at most 1 MiB of
        /// Monitor.log, 2 MiB of any other log and 8 MiB overall. Example: a 5 MiB log with 8 MiB
        /// left yields its last 2 MiB, leaving 6 MiB.
        /// </summary>
        private static void AddRecentLogs(ZipArchive archive, string logPath, DateTime exitObservedUtc)
        {
            long remaining = MaxLogBytes;
            var logs = Directory.EnumerateFiles(logPath, "*.log", SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .Where(info => info.LastWriteTimeUtc >= exitObservedUtc.AddDays(-3))
                .OrderByDescending(info => string.Equals(info.Name, "Monitor.log", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(info => info.LastWriteTimeUtc)
                .Take(20);
            foreach (var info in logs)
            {
                if (remaining == 0) return;
                try
                {
                    // Sharing with ReadWrite and Delete lets other processes keep writing to or
                    // removing the log while it is copied.
                    using var input = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    long limit = string.Equals(info.Name, "Monitor.log", StringComparison.OrdinalIgnoreCase) ? 1024 * 1024 : 2 * 1024 * 1024;
                    long toCopy = Math.Min(Math.Min(input.Length, limit), remaining);
                    if (toCopy == 0) continue;
                    // Seeking back from the end keeps the newest lines, which sit at the tail.
                    input.Seek(-toCopy, SeekOrigin.End);
                    using var output = archive.CreateEntry(info.Name, CompressionLevel.Optimal).Open();
                    var buffer = new byte[81920];
                    while (toCopy > 0)
                    {
                        int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, toCopy));
                        // Stops early if the file shrank after Length was read, so remaining drops
                        // only by the bytes actually copied.
                        if (read == 0) break;
                        output.Write(buffer, 0, read);
                        toCopy -= read; remaining -= read;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    WriteDiagnostic(logPath, "Could not attach log " + info.Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Polls ~/Library/Logs/DiagnosticReports up to 30 times, 500 ms apart (about 15 seconds),
        /// for an .ips file written from two minutes before to one minute after the exit. The
        /// file's first line must parse as JSON whose app_name equals the process file name, and
        /// the rest must parse as JSON whose pid equals the monitored process ID. The first file
        /// that passes is returned, otherwise null.
        /// </summary>
        private static async Task<string?> FindMacCrashReportAsync(MonitorParameterInfo parameter, DateTime exitObservedUtc)
        {
            string reportsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs", "DiagnosticReports");
            string processName = Path.GetFileName(parameter.ProcessPath);
            for (int attempt = 0; attempt < 30; attempt++)
            {
                if (Directory.Exists(reportsPath))
                {
                    try
                    {
                        foreach (string report in Directory.EnumerateFiles(reportsPath, "*.ips"))
                        {
                            try
                            {
                                var info = new FileInfo(report);
                                // Size and time are checked before any parsing, so large or
                                // unrelated reports are skipped without being read.
                                if (info.Length > 3L * 1024 * 1024 || info.LastWriteTimeUtc < exitObservedUtc.AddMinutes(-2) || info.LastWriteTimeUtc > exitObservedUtc.AddMinutes(1)) continue;
                                using var reader = new StreamReader(report);
                                using var metadata = JsonDocument.Parse(reader.ReadLine() ?? "");
                                if (!metadata.RootElement.TryGetProperty("app_name", out var appName) || appName.GetString() != processName) continue;
                                using var body = JsonDocument.Parse(await reader.ReadToEndAsync());
                                if (body.RootElement.TryGetProperty("pid", out var pid) && pid.TryGetInt32(out var processId) && processId == parameter.ProcessId) return report;
                            }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
                await Task.Delay(500);
            }
            return null;
        }

        /// <summary>
        /// Searches the Application log for Application Error 1000, matched by process ID and full
        /// path, and .NET Runtime 1026, matched by executable name. Polls up to 10 times, 500 ms
        /// apart, until both are found. A start failure, a 5-second query timeout or a listed
        /// exception stops polling and returns whatever was found. RuntimeCorrelated is true only
        /// when the runtime event's own process ID matched; otherwise a name-only candidate is
        /// returned instead.
        /// </summary>
        internal static async Task<(string? ApplicationError, string? RuntimeEvent, bool RuntimeCorrelated)> FindWindowsCrashEventsAsync(MonitorParameterInfo parameter, DateTime startedUtc, DateTime exitObservedUtc)
        {
            string wevtutil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wevtutil.exe");
            string? applicationError = null; string? runtimeEvent = null; string? runtimeCandidate = null;
            int queryAttempts = 10;
            for (int attempt = 0; attempt < queryAttempts; attempt++)
            {
            try
            {
                var startInfo = new ProcessStartInfo(wevtutil) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                startInfo.ArgumentList.Add("qe"); startInfo.ArgumentList.Add("Application");
                // The server-side filter takes both providers and event IDs created within the
                // last 120000 ms (two minutes). /c:60 caps the count, /rd:true reads newest first,
                // and /f:xml renders each event as an Event element.
                startInfo.ArgumentList.Add("/q:*[System[(Provider[@Name='Application Error'] or Provider[@Name='.NET Runtime']) and (EventID=1000 or EventID=1026) and TimeCreated[timediff(@SystemTime) <= 120000]]]");
                startInfo.ArgumentList.Add("/f:xml"); startInfo.ArgumentList.Add("/c:60"); startInfo.ArgumentList.Add("/rd:true");
                using var process = Process.Start(startInfo); if (process is null) break;
                // Reading stdout starts before the wait, so a full output pipe cannot stall
                // wevtutil until the timeout.
                var output = process.StandardOutput.ReadToEndAsync();
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try { await process.WaitForExitAsync(timeout.Token); }
                catch (OperationCanceledException) { process.Kill(); break; }
                string xml = await output;
                if (process.ExitCode == 0 && !string.IsNullOrWhiteSpace(xml))
                {
                    // The output holds the events one after another with no root element, so they
                    // are wrapped to make a single parseable document.
                    var document = XDocument.Parse("<Events>" + xml + "</Events>");
                    XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
                    foreach (var eventElement in document.Descendants(ns + "Event"))
                    {
                        var system = eventElement.Element(ns + "System");
                        // Keeps only events no earlier than one minute before start and between 30
                        // seconds before and 15 seconds after the exit was observed.
                        if (!DateTime.TryParse(system?.Element(ns + "TimeCreated")?.Attribute("SystemTime")?.Value,
                            CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at) ||
                            at < startedUtc.AddMinutes(-1) || at < exitObservedUtc.AddSeconds(-30) || at > exitObservedUtc.AddSeconds(15)) continue;
                        var data = eventElement.Element(ns + "EventData")?.Elements(ns + "Data");
                        string? provider = system?.Element(ns + "Provider")?.Attribute("Name")?.Value;
                        string? eventId = system?.Element(ns + "EventID")?.Value;
                        if (provider == "Application Error" && eventId == "1000")
                        {
                            string? pid = data?.FirstOrDefault(field => field.Attribute("Name")?.Value == "ProcessId")?.Value;
                            string? appPath = data?.FirstOrDefault(field => field.Attribute("Name")?.Value == "AppPath")?.Value;
                            // ProcessId is parsed as hexadecimal after dropping '0x': '0x1a2c'
                            // becomes '1a2c', which is 6700.
                            if (pid is not null && int.TryParse(pid.Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var processId) && processId == parameter.ProcessId &&
                                appPath is not null && string.Equals(appPath, parameter.ProcessPath, StringComparison.OrdinalIgnoreCase))
                                applicationError = eventElement.ToString();
                        }
                        else if (provider == ".NET Runtime" && eventId == "1026")
                        {
                            string? message = data?.FirstOrDefault()?.Value;
                            string processName = Path.GetFileName(parameter.ProcessPath);
                            // Either line ending is accepted after 'Application: <exe name>', so
                            // 'Application: App.exe\r\n...' matches a process path ending in
                            // App.exe.
                            if (message is not null && (message.StartsWith("Application: " + processName + "\n", StringComparison.OrdinalIgnoreCase) ||
                                message.StartsWith("Application: " + processName + "\r\n", StringComparison.OrdinalIgnoreCase)))
                            {
                                // An event with a positive Execution ProcessID must match exactly.
                                // One without a usable ID is kept only as the first name-only
                                // candidate.
                                if (int.TryParse(system?.Element(ns + "Execution")?.Attribute("ProcessID")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var executionId) && executionId > 0)
                                { if (executionId == parameter.ProcessId) runtimeEvent = eventElement.ToString(); }
                                else runtimeCandidate ??= eventElement.ToString();
                            }
                        }
                    }
                    if (applicationError is not null && runtimeEvent is not null) break;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException or Win32Exception) { break; }
            if (attempt < queryAttempts - 1) await Task.Delay(500);
            }
            return (applicationError, runtimeEvent ?? runtimeCandidate, runtimeEvent is not null);
        }

        /// <summary>
        /// Appends a line stamped with the local round-trip ('O') timestamp to Monitor.log in
        /// logPath, or failing that in a fixed Logs folder under LocalApplicationData. It returns
        /// the folder it wrote to. If both writes fail, the error goes to standard error and
        /// logPath is returned.
        /// </summary>
        private static string WriteDiagnostic(string logPath, string message)
        {
            try
            {
                Directory.CreateDirectory(logPath);
                File.AppendAllText(Path.Combine(logPath, "Monitor.log"), $"{DateTime.Now:O} {message}{Environment.NewLine}");
                return logPath;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                try
                {
                    string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Shortcut EvraNex", "Logs");
                    Directory.CreateDirectory(fallback);
                    File.AppendAllText(Path.Combine(fallback, "Monitor.log"), $"{DateTime.Now:O} {message}{Environment.NewLine}");
                    return fallback;
                }
                catch (Exception fallbackEx) when (fallbackEx is IOException or UnauthorizedAccessException)
                {
                    Console.Error.WriteLine(fallbackEx);
                }
                return logPath;
            }
        }
    }
}
