// Stand-in for the font repository server, for running and testing the client here. Data folder
// and token come from the command line: --data DIR --token TOKEN (and --urls http://127.0.0.1:PORT).
// The folder holds fonts.json (the list and its revision), files/<id> (the fonts), settings.json
// (what every client is told: activity_enabled, presentation_folder, room_id), and the events and
// sync reports received, appended to events.jsonl and reports.jsonl. Files are read on every
// request, so they may be edited by hand while it runs.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var data = Path.GetFullPath(builder.Configuration["data"] ?? throw new ArgumentException("--data DIR"));
var token = builder.Configuration["token"] ?? throw new ArgumentException("--token TOKEN");
var app = builder.Build();
var gate = new object();
Directory.CreateDirectory(Path.Combine(data, "files"));
string FontsFile() => Path.Combine(data, "fonts.json");

JsonObject LoadFonts() => File.Exists(FontsFile())
    ? JsonNode.Parse(File.ReadAllText(FontsFile()))!.AsObject()
    : new JsonObject { ["revision"] = 0L, ["fonts"] = new JsonArray() };

void SaveFonts(JsonObject list)
{
    list["revision"] = (long)list["revision"]! + 1;
    File.WriteAllText(FontsFile(), list.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
}

void Append(string file, JsonNode? node)
{
    lock (gate) File.AppendAllText(Path.Combine(data, file), node?.ToJsonString() + "\n");
}

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization.ToString() != "Bearer " + token)
        context.Response.StatusCode = 401;
    else
        await next();
});

app.MapPost("/api/sync", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    Append("reports.jsonl", new JsonObject
    {
        ["received_at"] = DateTimeOffset.Now,
        ["revision"] = body?["revision"]?.DeepClone(),
        ["installed"] = body?["installed"]?.DeepClone(),
        ["activity"] = body?["activity"]?.DeepClone(),
        ["powerpoint"] = body?["powerpoint"]?.DeepClone()
    });
    var settingsFile = Path.Combine(data, "settings.json");
    lock (gate)
    {
        var list = LoadFonts();
        list["settings"] = File.Exists(settingsFile) ? JsonNode.Parse(File.ReadAllText(settingsFile)) : new JsonObject { ["activity_enabled"] = false };
        return Results.Text(list.ToJsonString(), "application/json");
    }
});

app.MapGet("/api/fonts/{id}/file", (string id) =>
{
    lock (gate)
    {
        var known = LoadFonts()["fonts"]!.AsArray().Any(f => (string?)f!["id"] == id);
        var file = Path.Combine(data, "files", id);
        return known && File.Exists(file) ? Results.File(File.ReadAllBytes(file), "application/octet-stream") : Results.NotFound();
    }
});

app.MapPost("/api/fonts", async (HttpRequest request) =>
{
    var body = (await JsonNode.ParseAsync(request.Body))!.AsObject();
    var bytes = Convert.FromBase64String((string?)body["data"] ?? "");
    var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    if (!string.Equals(sha, (string?)body["sha256"], StringComparison.OrdinalIgnoreCase))
        return Results.BadRequest(new { error = "data does not hash to sha256" });
    lock (gate)
    {
        var list = LoadFonts();
        var fonts = list["fonts"]!.AsArray();
        // The repository holds a font already when it has the same file or a font of the same full name.
        var same = fonts.FirstOrDefault(f => (string?)f!["sha256"] == sha ||
            string.Equals((string?)f!["full_name"], (string?)body["full_name"], StringComparison.OrdinalIgnoreCase));
        if (same is not null)
            return Results.Json(new { id = (string?)same["id"], status = "exists" });
        var id = sha[..16];
        File.WriteAllBytes(Path.Combine(data, "files", id), bytes);
        var entry = new JsonObject { ["id"] = id };
        foreach (var name in new[] { "family", "style", "full_name", "windows_name", "file_name", "format" })
            entry[name] = (string?)body[name] ?? "";
        entry["sha256"] = sha;
        fonts.Add(entry);
        SaveFonts(list);
        return Results.Json(new { id, status = "added" });
    }
});

// Not part of the client's contract: how an administrator takes a font out of the repository.
app.MapDelete("/api/fonts/{id}", (string id) =>
{
    lock (gate)
    {
        var list = LoadFonts();
        var fonts = list["fonts"]!.AsArray();
        var entry = fonts.FirstOrDefault(f => (string?)f!["id"] == id);
        if (entry is null) return Results.NotFound();
        fonts.Remove(entry);
        SaveFonts(list);
        File.Delete(Path.Combine(data, "files", id));
        return Results.Ok();
    }
});

app.MapPost("/api/activity/events", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    var accepted = 0;
    var rejected = new List<string>();
    foreach (var item in body?["events"]?.AsArray() ?? [])
    {
        var id = item?["event_id"]?.GetValue<string>();
        var type = item?["event_type"]?.GetValue<string>() ?? "";
        if (string.IsNullOrEmpty(id) || !(type.StartsWith("file.") || type.StartsWith("ppt.")))
        {
            if (!string.IsNullOrEmpty(id)) rejected.Add(id);
            continue;
        }
        Append("events.jsonl", item);
        accepted++;
    }
    return Results.Json(new { accepted, rejected });
});

app.Run();
