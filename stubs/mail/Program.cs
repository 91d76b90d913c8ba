// STAND-IN, not a real mail server: replaces the outgoing mail (SMTP) server that Settings > Sharing
// names (host, port, TLS choice, user/password) and that every mail the Edge sends goes through:
// shared documents, the owner digest, POS exchange receipts, the garage daily report and the
// sign-in codes. The SMTP protocol is the SmtpServer package's; this file only keeps each accepted
// message as one .eml file (the DATA as received) in a folder that a run or a test reads.
//   --port 2525            port on 127.0.0.1
//   --dir ./mail-out       folder for the .eml files
//   --user U --password P  when given, AUTH is required and must match; otherwise none is asked
//   --cert C.crt --key C.key  PEM certificate and key: STARTTLS offered (Settings > Sharing "TLS" on)
// Start: dotnet run --project stubs/mail -- --port 2525 --dir /tmp/talroria-mail
using System.Buffers;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace Talroria.MailStub;

public static class MailStubProgram
{
    public static async Task Main(string[] args)
    {
        var opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i + 1 < args.Length; i += 2) opt[args[i].TrimStart('-')] = args[i + 1];
        X509Certificate2? cert = opt.TryGetValue("cert", out var c) && opt.TryGetValue("key", out var k)
            ? X509Certificate2.CreateFromPemFile(c, k) : null;
        var dir = opt.GetValueOrDefault("dir") ?? "mail-out";
        var server = Create(int.Parse(opt.GetValueOrDefault("port") ?? "2525"), dir,
            opt.GetValueOrDefault("user"), opt.GetValueOrDefault("password"), cert);
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        Console.WriteLine($"Mail stand-in on 127.0.0.1:{opt.GetValueOrDefault("port") ?? "2525"}, messages in {Path.GetFullPath(dir)}");
        try { await server.StartAsync(stop.Token); } catch (OperationCanceledException) { }
    }

    /// <summary>An SMTP server on 127.0.0.1:<paramref name="port"/> writing each message to <paramref name="dir"/>.</summary>
    public static SmtpServer.SmtpServer Create(int port, string dir, string? user, string? password, X509Certificate2? cert)
    {
        Directory.CreateDirectory(dir);
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(b =>
            {
                b.Endpoint(new IPEndPoint(IPAddress.Loopback, port))
                 .AuthenticationRequired(user is not null)
                 .AllowUnsecureAuthentication(true);
                if (cert is not null) b.Certificate(cert);
            })
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new FolderStore(dir));
        services.Add(new DelegatingUserAuthenticator((u, p) => user is null || (u == user && p == password)));
        return new SmtpServer.SmtpServer(options, services);
    }

    /// <summary>Each accepted message as one .eml file, named by arrival.</summary>
    private sealed class FolderStore(string dir) : MessageStore
    {
        private int _count;

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Interlocked.Increment(ref _count):D4}.eml";
            var part = Path.Combine(dir, name + ".part");
            await using (var file = File.Create(part))
                foreach (var segment in buffer)
                    await file.WriteAsync(segment, cancellationToken);
            File.Move(part, Path.Combine(dir, name));
            return SmtpResponse.Ok;
        }
    }
}
