// Stand-in for Windows DPAPI (the System.Security.Cryptography.ProtectedData package), compiled into
// the EvraNex library only when it is built off Windows. It hands on to ASP.NET Core Data
// Protection with a key ring kept in the user's own profile; tampered data throws
// CryptographicException, as DPAPI does.
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser }

internal static class ProtectedData
{
    private static IDataProtector Protector(DataProtectionScope scope) => DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Shortcut EvraNex", "DataProtection-Keys")))
        .CreateProtector("EvraNex.CrashReporting", scope.ToString());

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) => Protector(scope).Protect(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) => Protector(scope).Unprotect(encryptedData);
}
