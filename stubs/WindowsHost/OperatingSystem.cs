// Stand-in for the Windows host, compiled into the EvraNex library only when it is built off
// Windows: the library then runs as it does on Windows, with DPAPI supplied by the ProtectedData
// stand-in beside this file.
namespace EvraNex.CrashReporting;

internal static class OperatingSystem
{
    public static bool IsWindows() => true;
}
