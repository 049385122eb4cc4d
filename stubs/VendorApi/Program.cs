// Stand-in for the vendor's server: the routes of its API (under /api/v1) that Printer Agent
// calls, and GET /files/{name} for driver packages and icons. Licence calls always refuse.
// Start: dotnet run --project stubs/VendorApi -- --urls http://127.0.0.1:5080 --catalog catalog.json --files dir
using System.Collections.Concurrent;
using System.Text.Json;

// Builds a small web server that answers from in-memory state. It holds the driver catalog read at
// start, inventories keyed by deviceId (a later post for the same id replaces the earlier one), a
// telemetry queue and a ticket counter incremented atomically.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();

var catalogPath = app.Configuration["catalog"];
var filesDir = Path.GetFullPath(app.Configuration["files"] ?? "files");
// The catalog: an array of { name, version, downloadUrl }.
var catalog = catalogPath != null && File.Exists(catalogPath)
    ? JsonSerializer.Deserialize<List<CatalogEntry>>(File.ReadAllText(catalogPath), JsonSerializerOptions.Web) ?? new()
    : new List<CatalogEntry>();
var inventories = new ConcurrentDictionary<string, JsonElement>();
var telemetry = new ConcurrentQueue<JsonElement>();
var ticketCount = 0;
Console.WriteLine($"Catalog: {catalog.Count} drivers from {catalogPath}; files from {filesDir}");

// Every request is printed with its body.
app.Use(async (context, next) =>
{
    context.Request.EnableBuffering();
    var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
    context.Request.Body.Position = 0;
    Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} {body}");
    await next();
});

var api = app.MapGroup("/api/v1");

api.MapPost("/licenses/activate", () => Results.Json(new { error = "License key refused." }, statusCode: 403));
api.MapPost("/licenses/verify", () => Results.Json(new { error = "License key refused." }, statusCode: 403));
api.MapPost("/licenses/deactivate", () => Results.Json(new { success = true }));

api.MapGet("/drivers/latest", (string? name) =>
{
    var entry = catalog.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
    return entry == null
        ? Results.Json(new { error = $"Unknown driver '{name}'." }, statusCode: 404)
        : Results.Json(entry);
});

api.MapPost("/inventory", (JsonElement body) =>
{
    if (body.ValueKind != JsonValueKind.Object ||
        !body.TryGetProperty("deviceId", out var deviceId) || deviceId.ValueKind != JsonValueKind.String ||
        !body.TryGetProperty("printers", out var printers) || printers.ValueKind != JsonValueKind.Array)
    {
        return Results.Json(new { error = "An inventory object with deviceId and printers is required." }, statusCode: 400);
    }
    inventories[deviceId.GetString()!] = body.Clone();
    return Results.Json(new { success = true, devices = inventories.Count });
});

api.MapPost("/telemetry", (JsonElement body) =>
{
    telemetry.Enqueue(body.Clone());
    return Results.Json(new { success = true });
});

api.MapPost("/support/tickets", (HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || authorization.Length <= 7)
        return Results.Json(new { success = false, error = "A bearer token is required." }, statusCode: 401);

    var id = Interlocked.Increment(ref ticketCount);
    return Results.Json(new { success = true, data = new { ticketId = id.ToString() } });
});

app.MapGet("/files/{name}", (string name) =>
{
    var path = Path.Combine(filesDir, Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "application/octet-stream", Path.GetFileName(path)) : Results.NotFound();
});

app.Run();

record CatalogEntry(string Name, string Version, string DownloadUrl);
