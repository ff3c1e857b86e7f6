/*
 * Immutable record describing one launched process session, with its ids, process details, phase,
 * exit code and owner, device and API settings; defaults fill ids and creation time, which
 * with-copies keep.
 */
namespace Monitor;

internal sealed record LaunchSession
{
    /// <summary>
    /// Each new instance gets fresh 32-character hex ids with no hyphens, from the "N" format.
    /// </summary>
    public string SessionId { get; init; } = Guid.NewGuid().ToString("N");
    public string ReportId { get; init; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// These stay null until a process is recorded.
    /// </summary>
    public int? ProcessId { get; init; }
    public DateTimeOffset? ProcessStartedAt { get; init; }
    public string ProcessPath { get; init; } = "";
    public string Phase { get; init; } = "Prepared";
    public int? ExitCode { get; init; }
    public string OwnerUserId { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string ApiBaseUrl { get; init; } = "";
    public string Version { get; init; } = "unknown";
}
