/*
 * Stores one crash-reporting credential per Windows user, encrypted with DPAPI in current-user
 * scope and bound to a per-install device ID kept beside it. Read decrypts, validates and checks
 * that binding. Save validates, confirms the device ID and writes atomically. Clear deletes the
 * file. Every file access happens while holding an exclusive handle on a lock file in the same
 * folder, so concurrent processes take turns.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace EvraNex.CrashReporting;

public sealed record CrashCredential
{
    public required string Token { get; init; }

    public required string CredentialId { get; init; }

    public required string DeviceId { get; init; }

    public required string UserId { get; init; }

    public required string ApiBaseUrl { get; init; }

    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// Keeps the token out of any log or debugger output that falls back on ToString.
    /// </summary>
    public override string ToString() => "CrashCredential { Token = [REDACTED] }";
}

public static class CrashCredentialStore
{
    public static string RootPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Shortcut EvraNex", "CrashReporting");
    public static string CredentialPath => Path.Combine(RootPath, "credential.dpapi");

    /// <summary>
    /// Returns the 32-hex-digit ID from device.id, or creates and writes one on first use. A file
    /// over 128 bytes or not in that exact format throws rather than being replaced, so an existing
    /// binding is not reset.
    /// </summary>
    public static string GetDeviceId()
    {
        using var _ = Lock();
        var path = Path.Combine(RootPath, "device.id");
        if (File.Exists(path))
        {
            if (new FileInfo(path).Length > 128) throw new IOException("Invalid crash-reporting device ID size.");
            var existing = File.ReadAllText(path).Trim();
            if (!Guid.TryParseExact(existing, "N", out var _)) throw new IOException("Invalid crash-reporting device ID.");
            return existing;
        }
        var id = Guid.NewGuid().ToString("N");
        AtomicWrite(path, System.Text.Encoding.UTF8.GetBytes(id));
        return id;
    }

    /// <summary>
    /// Returns null when no credential file exists. The device check compares parsed GUIDs, so
    /// format differences still match. It reads device.id directly because calling GetDeviceId
    /// would try to take the lock already held here.
    /// </summary>
    public static CrashCredential? Read()
    {
        EnsureWindows();
        using var _ = Lock();
        if (!File.Exists(CredentialPath)) return null;
        if (new FileInfo(CredentialPath).Length > 64 * 1024) throw new IOException("Crash credential exceeds size limit.");
        var credential = Unprotect(File.ReadAllBytes(CredentialPath));
        var devicePath = Path.Combine(RootPath, "device.id");
        if (!File.Exists(devicePath) || new FileInfo(devicePath).Length > 128 ||
            !Guid.TryParse(File.ReadAllText(devicePath).Trim(), out var expectedDeviceId) ||
            Guid.Parse(credential.DeviceId) != expectedDeviceId)
            throw new IOException("Crash credential device binding does not match.");
        return credential;
    }

    internal static CrashCredential Unprotect(byte[] protectedBytes)
    {
        EnsureWindows();
        // Only the same Windows account can decrypt. The plaintext buffer is zeroed in the finally
        // even if parsing or validation throws.
        var decrypted = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        try
        {
            var credential = JsonSerializer.Deserialize<CrashCredential>(decrypted)
                ?? throw new JsonException("Crash credential is null.");
            Validate(credential);
            return credential;
        }
        finally { CryptographicOperations.ZeroMemory(decrypted); }
    }

    public static void Save(CrashCredential credential)
    {
        EnsureWindows();
        Validate(credential);
        // GetDeviceId takes the lock itself, so it must run before Lock below. The lock file is
        // opened with FileShare.None, and a second open from this process would fail until the
        // retries run out.
        if (Guid.Parse(credential.DeviceId) != Guid.Parse(GetDeviceId()))
            throw new IOException("Crash credential belongs to another device.");
        using var _ = Lock();
        AtomicWrite(CredentialPath, Protect(credential));
    }

    internal static byte[] Protect(CrashCredential credential)
    {
        EnsureWindows();
        Validate(credential);
        var data = JsonSerializer.SerializeToUtf8Bytes(credential);
        try { return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(data); }
    }

    public static void Clear()
    {
        EnsureWindows();
        using var _ = Lock();
        // Deleting a missing file does not throw, so Clear also succeeds when nothing is stored.
        File.Delete(CredentialPath);
    }

    private static void Validate(CrashCredential credential)
    {
        // Rejects blank or over-long strings, strings containing CR, LF or NUL, a non-GUID device
        // ID and an unset expiry. The API base must be absolute and use https, or http only on
        // loopback. It may have no user info, query or fragment, and its path must be exactly "/",
        // so a base ending in /api fails.
        if (credential == null || !Valid(credential.Token, 8192) ||
            !Valid(credential.CredentialId, 256) || !Valid(credential.UserId, 256) ||
            !Guid.TryParse(credential.DeviceId, out _) ||
            credential.ExpiresAt == default || credential.ApiBaseUrl == null || credential.ApiBaseUrl.Length > 2048 ||
            !Uri.TryCreate(credential.ApiBaseUrl, UriKind.Absolute, out var api) ||
            (api.Scheme != "https" && (api.Scheme != "http" || !api.IsLoopback)) ||
            !string.IsNullOrEmpty(api.UserInfo) || !string.IsNullOrEmpty(api.Query) ||
            !string.IsNullOrEmpty(api.Fragment) || api.AbsolutePath != "/")
            throw new JsonException("Invalid crash credential fields.");
    }

    private static bool Valid(string value, int limit) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= limit && value.IndexOfAny(['\r', '\n', '\0']) < 0;

    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Crash credentials require Windows DPAPI.");
    }

    private static FileStream Lock()
    {
        Directory.CreateDirectory(RootPath);
        // Retries every 25 ms while another holder keeps the file open. The 101st failure, after
        // about 2.5 s of waiting, propagates. Disposing the returned stream releases the lock.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(Path.Combine(RootPath, "credential.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (attempt < 100) { Thread.Sleep(25); }
        }
    }

    private static void AtomicWrite(string path, byte[] bytes)
    {
        // A unique temp name, write-through and Flush(true) put the full bytes on disk before the
        // rename replaces the target, so readers see either the old file or the complete new one.
        // The finally removes the temp file if writing or moving failed.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".writing";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }
}
