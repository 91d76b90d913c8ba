using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using MimeKit;
using Talroria.Contracts;
using Talroria.MailStub;
using Talroria.OutboundStub;
using Xunit;

namespace Talroria.Edge.Tests.Sending;

/// <summary>
/// The started Edge with the stand-ins of stubs/ on loopback ports: the mail server (stubs/mail),
/// keeping each message as an .eml file in this fixture's folder, and the outbound server
/// (stubs/outbound) on HTTP and HTTPS, the latter with the certificate stubs/outbound/trust-cert.sh
/// made and put in this machine's trust store. The Edge reaches them only through the settings it
/// already reads: Settings > Sharing (saved here), the daily report and CRM screens, Talroria:Update.
/// </summary>
public sealed class SendingFixture : IAsyncLifetime
{
    public const string CertDir = "/etc/talroria-stubs";
    public const string ShopMail = "shop@talroria.test";

    private readonly string _root = Path.Combine(Path.GetTempPath(), "talroria-sending-tests", Guid.NewGuid().ToString("N"));
    private readonly CancellationTokenSource _stop = new();
    private WebApplication? _outbound;
    private Task? _mail;

    public EdgeFixture Edge { get; } = new();
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;
    public string MailDir => Path.Combine(_root, "mail");
    public string PackagesDir => Path.Combine(_root, "packages");
    public string StagingDir => Path.Combine(_root, "staging");
    public int SmtpPort { get; private set; }
    public string OutboundHttp { get; private set; } = "";
    public string OutboundHttps { get; private set; } = "";

    public static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    public static async Task<JsonElement> OkAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {r.RequestMessage?.RequestUri}: {text}");
        return text.Length == 0 ? default : Json(text);
    }

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(PackagesDir);
        await Edge.InitializeAsync();

        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            SmtpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        _mail = MailStubProgram.Create(SmtpPort, MailDir, null, null, null).StartAsync(_stop.Token);

        _outbound = OutboundStubProgram.Build([
            "--urls", "http://127.0.0.1:0;https://127.0.0.1:0",
            "--Kestrel:Certificates:Default:Path", Path.Combine(CertDir, "localhost.crt"),
            "--Kestrel:Certificates:Default:KeyPath", Path.Combine(CertDir, "localhost.key"),
            "--Stub:PackagesDir", PackagesDir]);
        await _outbound.StartAsync();
        OutboundHttp = _outbound.Urls.First(u => u.StartsWith("http:", StringComparison.Ordinal));
        OutboundHttps = _outbound.Urls.First(u => u.StartsWith("https:", StringComparison.Ordinal));

        Factory = Edge.Factory.WithWebHostBuilder(b =>
        {
            b.UseSetting("Talroria:Update:CatalogUrl", OutboundHttps + "/catalog.json");
            b.UseSetting("Talroria:Update:StagingDir", StagingDir);
        });
        await Edge.EnsureSetupAsync();
        Http = Factory.CreateClient();
        var login = await OkAsync(await Http.PostAsJsonAsync("/api/v1/auth/login",
            new AuthLoginRequest(EdgeFixture.AdminUser, EdgeFixture.AdminPassword, "DESKTOP")));
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("accessToken").GetString());
        await SaveSharingAsync(SmtpPort);
    }

    /// <summary>Settings > Sharing: outgoing mail through the stand-in, plus any share events and CRM block.</summary>
    public async Task SaveSharingAsync(int smtpPort, object[]? events = null, object? whatsAppCrm = null) =>
        await OkAsync(await Http.PutAsJsonAsync("/api/v1/settings/sharing", new
        {
            smtp = new { enabled = true, host = "127.0.0.1", port = smtpPort, enableSsl = false, fromEmail = ShopMail },
            events,
            whatsAppCrm,
        }));

    /// <summary>The first message the mail stand-in kept for <paramref name="to"/>, waiting for it a while.</summary>
    public async Task<MimeMessage> MailToAsync(string to)
    {
        for (var i = 0; i < 100; i++)
        {
            foreach (var file in Directory.Exists(MailDir) ? Directory.GetFiles(MailDir, "*.eml") : [])
            {
                var message = await MimeMessage.LoadAsync(file);
                if (message.To.Mailboxes.Any(m => m.Address == to)) return message;
            }
            await Task.Delay(100);
        }
        throw new Xunit.Sdk.XunitException($"No mail for {to} reached the mail stand-in.");
    }

    /// <summary>What the outbound stand-in received on <paramref name="path"/>, oldest first.</summary>
    public async Task<List<JsonElement>> ReceivedAsync(string path)
    {
        using var http = new HttpClient();
        var all = Json(await http.GetStringAsync(OutboundHttp + "/received"));
        return all.EnumerateArray().Where(r => r.GetProperty("path").GetString() == path).ToList();
    }

    public async Task DisposeAsync()
    {
        Http?.Dispose();
        _stop.Cancel();
        if (_outbound is not null) await _outbound.DisposeAsync();
        if (_mail is not null) try { await _mail; } catch (OperationCanceledException) { }
        if (Factory is not null) await Factory.DisposeAsync();
        await Edge.DisposeAsync();
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }
}
