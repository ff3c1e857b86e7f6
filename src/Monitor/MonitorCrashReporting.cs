/*
 * Defines the record for a queued crash report, plus file helpers. The helpers retry folder moves
 * and deletes that another process blocks, and write JSON through a temp file that then replaces
 * the target.
 */
using System.Text.Json;

namespace Monitor;

internal sealed record QueuedReport
{
    /// <summary>
    /// Each new report gets its own 32-hex-digit ID and a UTC capture time unless the creator sets
    /// them.
    /// </summary>
    public string ReportId { get; init; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.UtcNow;
    public string? OwnerUserId { get; init; }
    public string DeviceId { get; init; } = "";
    public string? ApiBaseUrl { get; init; }
    public bool CapturedUnauthenticated { get; init; }
    public string ErrorType { get; init; } = "UnexpectedExit";
    public string Version { get; init; } = "unknown";
}

internal static partial class DurableFile
{
    internal static void MoveDirectory(string source, string destination, Action<string> log) => RetrySharingConflict(() => Directory.Move(source, destination), log);
    /// <summary>
    /// The existence check runs inside each try, so a folder that vanishes between retries ends
    /// without error.
    /// </summary>
    internal static void DeleteDirectory(string path, Action<string> log) => RetrySharingConflict(() =>
    { if (Directory.Exists(path)) Directory.Delete(path, true); }, log);

    /// <summary>
    /// Runs the folder operation; while another process holds a file open it waits 100 ms and
    /// tries again, up to 20 tries in all, logging each retry. The last failure is thrown.
    /// </summary>
    internal static void RetrySharingConflict(Action operation, Action<string> log)
    {
        for (int attempt = 1; ; attempt++)
        {
            try { operation(); return; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && attempt < 20)
            {
                log("Folder operation blocked by another process; retrying: " + ex.GetType().Name);
                Thread.Sleep(100);
            }
        }
    }

    internal static void WriteJson<T>(string path, T value)
    {
        // JSON is flushed to disk before File.Move overwrites the target, and the finally removes
        // a leftover temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".writing";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                4096, FileOptions.WriteThrough)) { JsonSerializer.Serialize(stream, value); stream.Flush(true); }
            File.Move(temp, path, true);
        }
        finally { File.Delete(temp); }
    }
}
