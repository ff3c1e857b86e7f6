/*
 * Carries process details for the Windows crash-event search; WindowsLauncher sets only ProcessId
 * and ProcessPath when it calls that search.
 */
using System;

namespace Monitor.Models
{
    internal class MonitorParameterInfo
    {
        public string Pid { get; set; } = null!;

        public int ProcessId { get; set; }

        public string? ProcessPath { get; set; }

        public string? LogPath { get; set; }

        public string? CredentialPipeName { get; set; }

        public string? CleanExitMarkerPath { get; set; }

        public string? CrashReportPath { get; set; }

        public string? Version { get; set; }
    }
}
