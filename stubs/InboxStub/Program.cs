// STAND-IN: a small working replacement for the instrument inbox, the outside server the File Hub uploads
// to, which can't be had here. It serves only what the hub's InboxClient calls. Devices live in
// <Inbox:DataDir>/devices.json, read on each request, so an operator changes a device's config, debug flag
// and version by editing that file. Every request must carry Inbox:ApiKey as x-api-key.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

string apiKey = app.Configuration["Inbox:ApiKey"] ?? "";
string dataDir = Path.GetFullPath(app.Configuration["Inbox:DataDir"] ?? ".data/inbox");
string devicesPath = Path.Combine(dataDir, "devices.json");
string hubsPath = Path.Combine(dataDir, "hubs.json");
var gate = new SemaphoreSlim(1, 1);
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };

if (apiKey.Length == 0)
{
    Console.Error.WriteLine("Set Inbox:ApiKey (for example Inbox__ApiKey) to the key the hub is enrolled with.");
    return 2;
}

// 401 is final for the hub, so a wrong key is reported at once rather than retried.
app.Use(async (context, next) =>
{
    if (context.Request.Headers["x-api-key"] != apiKey)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await gate.WaitAsync();
    try
    {
        await next();
    }
    finally
    {
        gate.Release();
    }
});

app.MapPost("/api/instrument/hub", (JsonObject hub) =>
{
    JsonObject hubs = Load(hubsPath);
    hubs[(string?)hub["name"] ?? ""] = hub;
    Save(hubsPath, hubs);
    return Results.Ok();
});

app.MapPost("/api/instrument/device", (JsonObject posted) =>
{
    string id = (string?)posted["id"] ?? "";
    if (id.Length == 0) return Results.BadRequest(new { error = "id is required" });
    JsonObject devices = Load(devicesPath);
    // A known device keeps the config, version and debug flag the operator gave it; the rest is the hub's.
    if (devices[id] is JsonObject existing)
    {
        posted["properties"] = existing["properties"]?.DeepClone();
        posted["version"] = existing["version"]?.DeepClone();
        posted["debug"] = existing["debug"]?.DeepClone();
    }
    else
    {
        posted["version"] = 1;
        posted["debug"] = false;
    }
    devices[id] = posted.DeepClone();
    Save(devicesPath, devices);
    return Results.Ok();
});

app.MapGet("/api/instrument/device/{id}", (string id) =>
    Load(devicesPath)[id] is JsonObject device ? Results.Json(device) : Results.NotFound());

app.MapPost("/api/instrument/inbox", async (HttpRequest request) =>
{
    if (!request.HasFormContentType) return Results.BadRequest(new { error = "multipart form expected" });
    IFormCollection form = await request.ReadFormAsync();
    string metadataText = form["metadata"].ToString();
    if (form.Files["file"] is not { } file || metadataText.Length == 0 || JsonNode.Parse(metadataText) is not JsonObject metadata)
        return Results.BadRequest(new { error = "metadata and file are required" });

    string device = (string?)metadata["device"] ?? "";
    string fileName = (string?)metadata["fileName"] ?? "";
    JsonObject devices = Load(devicesPath);
    if (devices[device] is not JsonObject record) return Results.BadRequest(new { error = $"unknown device '{device}'" });
    if (fileName.Length == 0 || fileName.Replace('\\', '/').Split('/').Any(s => s is "" or "." or ".."))
        return Results.BadRequest(new { error = "fileName must be a relative path" });

    using MemoryStream bytes = new();
    await file.CopyToAsync(bytes);
    byte[] payload = bytes.ToArray();
    string hash = Convert.ToHexStringLower(SHA256.HashData(payload));
    if (!string.Equals(hash, (string?)metadata["headerHash"], StringComparison.OrdinalIgnoreCase))
        return Results.BadRequest(new { error = $"headerHash does not match the received bytes ({hash})" });

    string target = Path.Combine(dataDir, "files", device, fileName);
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    await File.WriteAllBytesAsync(target, payload);

    string? hub = (string?)record["hub"];
    int configVersion = devices.Select(d => d.Value).OfType<JsonObject>()
        .Where(d => (string?)d["hub"] == hub)
        .Sum(d => (int?)d["version"] ?? 0);
    return Results.Json(new { fileId = Guid.NewGuid().ToString(), configVersion });
});

app.Run();
return 0;

JsonObject Load(string path) =>
    File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject loaded ? loaded : new JsonObject();

void Save(string path, JsonObject content)
{
    Directory.CreateDirectory(dataDir);
    File.WriteAllText(path, content.ToJsonString(json));
}
