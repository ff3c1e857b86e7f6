// Stand-in for the crash service that the Monitor uploads to. POST /crash-reports with the header
// "Authorization: Bearer <CRASH_SERVICE_TOKEN>" stores the multipart parts metadata and report as
// <CRASH_SERVICE_DIR, default ./received>/<ReportId of the metadata>/metadata.json and report.zip,
// and answers 200; any other token gets 401. Start it with --urls http://127.0.0.1:<port>.
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var token = Environment.GetEnvironmentVariable("CRASH_SERVICE_TOKEN");
var store = Environment.GetEnvironmentVariable("CRASH_SERVICE_DIR") ?? "received";
app.MapPost("/crash-reports", async (HttpRequest request) =>
{
    if (string.IsNullOrEmpty(token) || request.Headers.Authorization != "Bearer " + token) return Results.Unauthorized();
    var form = await request.ReadFormAsync();
    if (form.Files["metadata"] is not { } metadata || form.Files["report"] is not { } report) return Results.BadRequest();
    using var document = await JsonDocument.ParseAsync(metadata.OpenReadStream());
    var id = document.RootElement.TryGetProperty("ReportId", out var value) ? value.GetString() : null;
    if (!Guid.TryParseExact(id, "N", out _)) return Results.BadRequest();
    var folder = Directory.CreateDirectory(Path.Combine(store, id!)).FullName;
    foreach (var (part, name) in new[] { (metadata, "metadata.json"), (report, "report.zip") })
    {
        await using var output = File.Create(Path.Combine(folder, name));
        await part.CopyToAsync(output);
    }
    app.Logger.LogInformation("Stored crash report {ReportId}", id);
    return Results.Ok();
});
app.Run();
