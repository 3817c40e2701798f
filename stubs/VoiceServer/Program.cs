// Stand-in for the voice server and the resource server that the plug-in calls (not here): a small
// HTTP server on localhost that speaks with espeak-ng and serves files from a folder.
//
//   dotnet run --project stubs/VoiceServer -- <port> [--signing-key KEY] [--api-key KEY] [--files DIR]
//
// POST /speak                    TtsRequest JSON -> WAV of the text (X-API-Key checked when --api-key is set)
// POST /api/v1/Phrase/generate   GeneratePhrasesRequest JSON + HS256 bearer token -> ZIP of WAV files
// GET  /<path>                   the file <path> under --files
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5005;
string Option(string name) => Array.IndexOf(args, name) is var i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var signingKey = Option("--signing-key") ?? "";
var apiKey = Option("--api-key");
var filesDir = Path.GetFullPath(Option("--files") ?? "resources");

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");

app.MapPost("/speak", async (HttpRequest request) =>
{
    if (apiKey != null && request.Headers["X-API-Key"] != apiKey)
        return Results.StatusCode(401);
    var body = await ReadJson(request);
    var text = (string)body?["text"];
    if (string.IsNullOrWhiteSpace(text))
        return Results.BadRequest("text is required");
    Console.WriteLine($"speak: '{text}'");
    return Results.File(Synthesize(text, (string)body["lang"]), "audio/wav");
});

app.MapPost("/api/v1/Phrase/generate", async (HttpRequest request) =>
{
    var auth = request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer "))
        return Results.StatusCode(401);
    if (!TokenVerifies(auth.Substring("Bearer ".Length), signingKey))
    {
        Console.WriteLine("generate: token does not verify");
        return Results.StatusCode(403);
    }

    var body = await ReadJson(request);
    if (body?["phrases"] is not JArray phrases)
        return Results.BadRequest("phrases are required");
    var wanted = phrases.Where(x => !string.IsNullOrWhiteSpace((string)x["data"])).ToList();
    if (wanted.Count == 0)
        return Results.NoContent();

    var zip = new MemoryStream();
    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
    {
        foreach (var phrase in wanted)
        {
            var data = (string)phrase["data"];
            var voiceId = (string)phrase["voiceId"];
            var name = string.IsNullOrEmpty(voiceId) ? $"{data}.wav" : $"{data}_v-{voiceId}.wav";
            using var entry = archive.CreateEntry(name).Open();
            entry.Write(Synthesize(data, null));
        }
    }
    Console.WriteLine($"generate: {wanted.Count} phrase(s)");
    return Results.File(zip.ToArray(), "application/zip");
});

app.MapGet("/{**path}", (string path) =>
{
    var file = Path.GetFullPath(Path.Combine(filesDir, path ?? ""));
    if (!file.StartsWith(filesDir) || !File.Exists(file))
        return Results.NotFound();
    Console.WriteLine($"resource: {path}");
    return Results.File(file, "application/octet-stream");
});

Console.WriteLine($"Voice server stand-in on http://127.0.0.1:{port}, files from {filesDir}");
await app.StartAsync();
// The line that the plug-in's SpeechService waits for before it uses a server it started.
Console.WriteLine("Application startup complete");
await app.WaitForShutdownAsync();

static async Task<JObject> ReadJson(HttpRequest request)
{
    try
    {
        using var reader = new StreamReader(request.Body);
        return JObject.Parse(await reader.ReadToEndAsync());
    }
    catch (Newtonsoft.Json.JsonException)
    {
        return null;
    }
}

static byte[] Synthesize(string text, string language)
{
    var file = Path.GetTempFileName();
    try
    {
        var start = new ProcessStartInfo("espeak-ng") { RedirectStandardError = true };
        foreach (var arg in new[] { "-v", string.IsNullOrEmpty(language) ? "ru" : language, "-w", file, text })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        process.WaitForExit();
        return File.ReadAllBytes(file);
    }
    finally
    {
        File.Delete(file);
    }
}

static bool TokenVerifies(string token, string key)
{
    var parts = token.Split('.');
    if (parts.Length != 3 || key.Length == 0)
        return false;
    using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
    var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1])))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(signature), Encoding.ASCII.GetBytes(parts[2]));
}
