// Stand-in for the desktop application "Shortcut EvraNex.exe" that the Monitor starts and watches,
// and the EvraNex library's example. It runs its arguments in order:
//   sign-in <userId> <token> <apiBaseUrl>   saves a crash credential for one hour
//   sign-out                                clears it
//   wait <seconds>                          sleeps
//   crash <text>                            writes <session>.crash.txt and the two Windows crash
//                                           events (to EVRANEX_EVENT_LOG), then exits with 1
//   exit <code>                             exits with that code
// With EVRANEX_MONITOR_SESSION set it writes <session>.ready at start and <session>.clean after its
// last argument.
using System.Globalization;
using System.Xml.Linq;
using EvraNex.CrashReporting;

var session = Environment.GetEnvironmentVariable("EVRANEX_MONITOR_SESSION");
string Marker(string suffix) => Path.Combine(CrashCredentialStore.RootPath, "Sessions", session + suffix);
if (session is not null) File.WriteAllText(Marker(".ready"), "");
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "sign-in":
            CrashCredentialStore.Save(new CrashCredential
            {
                UserId = args[++i], Token = args[++i], ApiBaseUrl = args[++i], CredentialId = Guid.NewGuid().ToString("N"),
                DeviceId = CrashCredentialStore.GetDeviceId(), ExpiresAt = DateTimeOffset.UtcNow.AddHours(1)
            });
            Console.WriteLine("Signed in.");
            break;
        case "sign-out":
            CrashCredentialStore.Clear();
            Console.WriteLine("Signed out.");
            break;
        case "wait":
            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[++i], CultureInfo.InvariantCulture)));
            break;
        case "crash":
            var text = args[++i];
            if (session is not null) File.WriteAllText(Marker(".crash.txt"), text);
            if (Environment.GetEnvironmentVariable("EVRANEX_EVENT_LOG") is { Length: > 0 } eventLog)
            {
                // The two events as Windows logs them: Application Error 1000 carries the process id
                // as hex, .NET Runtime 1026 names the executable and carries it in Execution.
                XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
                var pid = Environment.ProcessId;
                XElement Event(string provider, int id, params XElement[] data) => new(ns + "Event",
                    new XElement(ns + "System", new XElement(ns + "Provider", new XAttribute("Name", provider)), new XElement(ns + "EventID", id),
                        new XElement(ns + "TimeCreated", new XAttribute("SystemTime", DateTime.UtcNow.ToString("O"))),
                        new XElement(ns + "Execution", new XAttribute("ProcessID", provider == ".NET Runtime" ? pid : 0))),
                    new XElement(ns + "EventData", data));
                XElement Data(string? name, object value) => name is null ? new(ns + "Data", value) : new(ns + "Data", new XAttribute("Name", name), value);
                File.AppendAllLines(eventLog, [
                    Event("Application Error", 1000, Data("AppName", "Shortcut EvraNex.exe"), Data("ProcessId", "0x" + pid.ToString("x")), Data("AppPath", Environment.ProcessPath!)).ToString(SaveOptions.DisableFormatting),
                    Event(".NET Runtime", 1026, Data(null, "Application: Shortcut EvraNex.exe\n" + text)).ToString(SaveOptions.DisableFormatting)]);
            }
            Console.Error.WriteLine("Crashed: " + text);
            return 1;
        case "exit":
            return int.Parse(args[++i], CultureInfo.InvariantCulture);
        default:
            Console.Error.WriteLine("Unknown argument: " + args[i]);
            return 2;
    }
}
if (session is not null) File.WriteAllText(Marker(".clean"), "");
return 0;
