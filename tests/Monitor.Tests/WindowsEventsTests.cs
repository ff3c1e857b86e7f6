/*
 * Tests Program.FindWindowsCrashEventsAsync off Windows. The constructor walks up from the test
 * output folder to the one holding stubs/wevtutil.exe and puts that stubs folder first on PATH. It
 * also points EVRANEX_EVENT_LOG at a temporary file, which each test fills with event XML, one
 * event per line. Events are timed relative to a fixed exit time, and the search looks for process
 * 4242 in the 20 seconds before it.
 */
using Monitor.Models;

namespace Monitor.Tests;

/// <summary>
/// Runs the search against the wevtutil.exe stand-in in stubs/, which prints the events kept in
/// the file named by EVRANEX_EVENT_LOG.
/// </summary>
public sealed class WindowsEventsTests : IDisposable
{
    const string AppPath = "/opt/evranex/Shortcut EvraNex.exe";
    readonly string events = Path.GetTempFileName();
    readonly string? path = Environment.GetEnvironmentVariable("PATH");
    readonly DateTime exit = DateTime.UtcNow;

    public WindowsEventsTests()
    {
        var stubs = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(stubs, "stubs", "wevtutil.exe"))) stubs = Path.GetDirectoryName(stubs)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + ":" + path);
        Environment.SetEnvironmentVariable("EVRANEX_EVENT_LOG", events);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", path);
        Environment.SetEnvironmentVariable("EVRANEX_EVENT_LOG", null);
        File.Delete(events);
    }

    string Event(string provider, int id, int secondsBeforeExit, string execution, string data) =>
        $"<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='{provider}'/><EventID>{id}</EventID>" +
        $"<TimeCreated SystemTime='{exit.AddSeconds(-secondsBeforeExit):O}'/>{execution}</System><EventData>{data}</EventData></Event>";

    /// <summary>
    /// Application Error events carry the pid as hex text and have no Execution element.
    /// </summary>
    string ApplicationError(string pid, int secondsBeforeExit, string marker) => Event("Application Error", 1000, secondsBeforeExit, "",
        $"<Data Name='AppName'>{marker}</Data><Data Name='ProcessId'>{pid}</Data><Data Name='AppPath'>{AppPath}</Data>");

    string Runtime(string execution) => Event(".NET Runtime", 1026, 2, execution, "<Data>Application: Shortcut EvraNex.exe\nboom</Data>");

    Task<(string? ApplicationError, string? RuntimeEvent, bool RuntimeCorrelated)> FindAsync() =>
        Program.FindWindowsCrashEventsAsync(new MonitorParameterInfo { ProcessId = 4242, ProcessPath = AppPath }, exit.AddSeconds(-20), exit);

    [Fact]
    public async Task EventsOfWatchedProcessAreFoundAndOthersIgnored()
    {
        // 0x1092 is 4242 in hex, so only the first event matches. The second has another pid, and
        // the third lies 45 seconds before exit, outside the window. The runtime event names 4242
        // in Execution, so it is correlated.
        File.WriteAllLines(events, [ApplicationError("0x1092", 2, "match"), ApplicationError("0x1093", 1, "other pid"),
            ApplicationError("0x1092", 45, "too early"), Runtime("<Execution ProcessID='4242'/>")]);

        var (applicationError, runtime, correlated) = await FindAsync();

        Assert.Contains("match", applicationError);
        Assert.Contains("Application: Shortcut EvraNex.exe", runtime);
        Assert.True(correlated);
    }

    [Fact]
    public async Task RuntimeEventWithoutProcessIdIsReturnedUncorrelated()
    {
        // The runtime event without Execution is returned but uncorrelated, while the one naming
        // process 77 is not returned. With no Application Error event, that part comes back null.
        File.WriteAllLines(events, [Runtime(""), Runtime("<Execution ProcessID='77'/>")]);

        var (applicationError, runtime, correlated) = await FindAsync();

        Assert.Null(applicationError);
        Assert.DoesNotContain("Execution", runtime);
        Assert.False(correlated);
    }
}
