/*
 * Checks the crash credential store in isolation. The constructor points XDG_DATA_HOME at a fresh
 * temporary folder, and Dispose restores the old value and deletes the folder, so RootPath and the
 * device id resolve inside it. The tests cover a save, read and clear round trip, refusal once the
 * stored device id no longer matches, and refusal of a plain-http non-loopback service before
 * anything is written.
 */
using System.Text.Json;
using EvraNex.CrashReporting;

namespace Monitor.Tests;

/// <summary>
/// The store keeps everything under LocalApplicationData, which XDG_DATA_HOME points at a
/// temporary folder here.
/// </summary>
public sealed class CredentialStoreTests : IDisposable
{
    /// <summary>
    /// Holds the previous value, which may be null, so that Dispose can put the environment back
    /// for later tests.
    /// </summary>
    readonly string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string folder = Directory.CreateTempSubdirectory("monitor-store").FullName;

    public CredentialStoreTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Directory.Delete(folder, true);
    }

    static CrashCredential Credential(string api = "http://127.0.0.1:5080/") => new()
    { Token = "tok-5f2a9c", CredentialId = "credential-1", DeviceId = CrashCredentialStore.GetDeviceId(), UserId = "alice", ApiBaseUrl = api, ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) };

    [Fact]
    public void SavedCredentialIsReadBackUntilCleared()
    {
        Assert.StartsWith(folder, CrashCredentialStore.RootPath);
        var credential = Credential();
        Assert.Equal(credential.DeviceId, CrashCredentialStore.GetDeviceId());

        CrashCredentialStore.Save(credential);
        // The saved file must not hold the token as plain text.
        Assert.DoesNotContain("tok-5f2a9c", File.ReadAllText(CrashCredentialStore.CredentialPath));
        Assert.Equal(credential, CrashCredentialStore.Read());

        CrashCredentialStore.Clear();
        Assert.Null(CrashCredentialStore.Read());
    }

    [Fact]
    public void CredentialOfAnotherDeviceIsRefused()
    {
        CrashCredentialStore.Save(Credential());
        // Replaces the device id file with a fresh id, so the saved credential's DeviceId no
        // longer matches. After that, Read throws IOException, and so does a Save that carries yet
        // another device id.
        File.WriteAllText(Path.Combine(CrashCredentialStore.RootPath, "device.id"), Guid.NewGuid().ToString("N"));

        Assert.Throws<IOException>(CrashCredentialStore.Read);
        Assert.Throws<IOException>(() => CrashCredentialStore.Save(Credential() with { DeviceId = Guid.NewGuid().ToString("N") }));
    }

    [Fact]
    public void PlainHttpServiceOtherThanLoopbackIsRefused()
    {
        // A plain http URL to a host other than loopback throws JsonException, and no credential
        // file is left behind.
        Assert.Throws<JsonException>(() => CrashCredentialStore.Save(Credential("http://crash.example/")));
        Assert.False(File.Exists(CrashCredentialStore.CredentialPath));
    }
}
