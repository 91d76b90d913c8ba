// STAND-IN, not the real services: one small server for the outside HTTP servers the Edge sends to,
// none of which can be had on this machine. It keeps what it receives in memory while it runs and
// answers in the shapes the Edge reads back, computed from the request:
//   WhatsApp CRM (Settings > Sharing / Garage CRM "address"; header X-Api-Key)
//     GET  /ext/v1/status          {connected, numbers:[{name, phone, status, connected}]}
//     POST /ext/v1/messages/text   {to, text, name, externalRef}            -> {id, to, chars}
//     POST /ext/v1/messages/file   {to, fileName, mimeType, base64, caption} -> {id, to, bytes, sha256}
//   Garage daily report webhook (Settings > Workshop > Daily report, provider WEBHOOK)
//     POST /webhook                {to, text}, optional Bearer token        -> {id, to, chars}
//   Update catalogue (Talroria:Update:CatalogUrl), to be served over HTTPS
//     GET  /catalog.json           {downloads:[{id, version, url, sha256, bytes, channel, platform, available}]}
//                                  one entry per file "<id>-<version>.<ext>" in Stub:PackagesDir
//     GET  /packages/{file}        the file itself
//   GET /received                  everything received so far, oldest first (for a run or a test)
// Settings: Stub:CrmKey (the key the CRM accepts; unset: any key of 8+ characters), Stub:CrmPhone,
// Stub:WebhookToken (unset: no token asked), Stub:PackagesDir, Stub:Channel (default "stable").
// Start (certificate from stubs/outbound/trust-cert.sh):
//   dotnet run --project stubs/outbound -- --urls "http://127.0.0.1:5181;https://127.0.0.1:5443" \
//     --Kestrel:Certificates:Default:Path /etc/talroria-stubs/localhost.crt \
//     --Kestrel:Certificates:Default:KeyPath /etc/talroria-stubs/localhost.key --Stub:PackagesDir /tmp/talroria-packages
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Talroria.OutboundStub;

public sealed record Received(DateTimeOffset At, string Method, string Path, string? ApiKey, string? Authorization, JsonElement? Body);

public static class OutboundStubProgram
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.WebHost.UseKestrelHttpsConfiguration();
        var app = builder.Build();
        var received = new ConcurrentQueue<Received>();
        var sent = 0;
        var cfg = app.Configuration;

        async Task<(Received Row, JsonElement Body)> RecordAsync(HttpContext ctx)
        {
            JsonElement body = default;
            try { body = (await JsonDocument.ParseAsync(ctx.Request.Body)).RootElement.Clone(); }
            catch (JsonException) { }
            var row = new Received(DateTimeOffset.UtcNow, ctx.Request.Method, ctx.Request.Path,
                ctx.Request.Headers["X-Api-Key"].FirstOrDefault(), ctx.Request.Headers.Authorization.FirstOrDefault(),
                body.ValueKind == JsonValueKind.Undefined ? null : body);
            received.Enqueue(row);
            return (row, body);
        }
        static string? Str(JsonElement o, string name) =>
            o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        bool KeyAccepted(string? key) => cfg["Stub:CrmKey"] is { Length: > 0 } want ? key == want : key is { Length: >= 8 };
        static bool IsNumber(string? to) => to is not null && Regex.IsMatch(to, @"^\+\d{7,15}$");

        app.MapGet("/received", () => Results.Json(received.ToArray()));

        app.MapGet("/ext/v1/status", async (HttpContext ctx) =>
        {
            var (row, _) = await RecordAsync(ctx);
            if (!KeyAccepted(row.ApiKey)) return Results.Json(new { error = "unknown API key" }, statusCode: 401);
            var phone = cfg["Stub:CrmPhone"] ?? "+971500000001";
            return Results.Json(new { connected = true, numbers = new[] { new { name = "Stand-in CRM", phone, status = "CONNECTED", connected = true } } });
        });
        app.MapPost("/ext/v1/messages/{kind}", async (string kind, HttpContext ctx) =>
        {
            var (row, body) = await RecordAsync(ctx);
            if (!KeyAccepted(row.ApiKey)) return Results.Json(new { error = "unknown API key" }, statusCode: 401);
            var to = Str(body, "to");
            if (!IsNumber(to)) return Results.Json(new { error = $"'{to}' is not a WhatsApp number." }, statusCode: 404);
            var id = $"crm-{Interlocked.Increment(ref sent)}";
            if (kind == "text")
            {
                var text = Str(body, "text");
                return string.IsNullOrWhiteSpace(text)
                    ? Results.Json(new { error = "text is required" }, statusCode: 400)
                    : Results.Json(new { id, to, chars = text.Length });
            }
            if (kind != "file") return Results.Json(new { error = "unknown message kind" }, statusCode: 404);
            byte[] bytes;
            try { bytes = Convert.FromBase64String(Str(body, "base64") ?? ""); }
            catch (FormatException) { return Results.Json(new { error = "base64 is not valid" }, statusCode: 400); }
            if (bytes.Length == 0) return Results.Json(new { error = "the file is empty" }, statusCode: 400);
            return Results.Json(new { id, to, bytes = bytes.Length, sha256 = Convert.ToHexString(SHA256.HashData(bytes)) });
        });

        app.MapPost("/webhook", async (HttpContext ctx) =>
        {
            var (row, body) = await RecordAsync(ctx);
            if (cfg["Stub:WebhookToken"] is { Length: > 0 } token && row.Authorization != "Bearer " + token)
                return Results.Json(new { error = "bad token" }, statusCode: 401);
            var to = Str(body, "to");
            var text = Str(body, "text");
            if (string.IsNullOrWhiteSpace(to) || string.IsNullOrWhiteSpace(text))
                return Results.Json(new { error = "to and text are required" }, statusCode: 400);
            return Results.Json(new { id = $"hook-{Interlocked.Increment(ref sent)}", to, chars = text.Length });
        });

        var packageName = new Regex(@"^(?<id>garage-[a-z0-9-]+?)-(?<version>\d+(\.\d+){1,3})(\.[A-Za-z0-9]+)?$");
        string PackagesDir() => cfg["Stub:PackagesDir"] is { Length: > 0 } d ? d : Path.Combine(AppContext.BaseDirectory, "packages");
        app.MapGet("/catalog.json", (HttpContext ctx) =>
        {
            var dir = PackagesDir();
            var downloads = !Directory.Exists(dir) ? [] : Directory.GetFiles(dir)
                .Select(f => (File: f, Match: packageName.Match(Path.GetFileName(f)))).Where(x => x.Match.Success)
                .Select(x =>
                {
                    using var s = File.OpenRead(x.File);
                    var name = Path.GetFileName(x.File);
                    return new
                    {
                        id = x.Match.Groups["id"].Value,
                        version = x.Match.Groups["version"].Value,
                        url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/packages/{Uri.EscapeDataString(name)}",
                        sha256 = Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant(),
                        bytes = s.Length,
                        channel = cfg["Stub:Channel"] ?? "stable",
                        platform = "windows",
                        available = true,
                    };
                }).ToArray();
            return Results.Json(new { downloads });
        });
        app.MapGet("/packages/{file}", (string file) =>
        {
            var path = Path.Combine(PackagesDir(), Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "application/octet-stream", Path.GetFileName(path)) : Results.NotFound();
        });
        return app;
    }
}
