using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Talroria.Migrate.App.Tests;

/// <summary>
/// The SQL Server stand-in (stubs/sqlserver, a .NET program the solution builds) over a fresh copy of its sample
/// database, started once for the run on a free loopback port and stopped when the runner ends.
/// </summary>
internal static class SelmetixStandIn
{
    private const string Password = "Stand-in-pass-1";
    private static readonly Lazy<string> Started = new(Start);

    /// <summary>The connection string a user pastes on Connect (the stand-in has no TLS, hence Encrypt=False).</summary>
    public static string Connection => Started.Value;

    private static string Start()
    {
        // tests/Talroria.Migrate.App.Tests/bin/<configuration>/net48/
        var output = new FileInfo(typeof(SelmetixStandIn).Assembly.Location).Directory!;
        var root = output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var program = Path.Combine(root, "stubs", "sqlserver", "bin", output.Parent.Name, "net10.0", "Talroria.SqlServerStub.dll");
        var db = Path.Combine(Path.GetTempPath(), "selmetix-wizard-" + Guid.NewGuid().ToString("N") + ".db");

        using (var make = Dotnet(program, "--db", db, "--make-sample"))
        {
            make.WaitForExit();
            if (make.ExitCode != 0) throw new InvalidOperationException("The stand-in made no sample database: " + make.StandardError.ReadToEnd());
        }
        var server = Dotnet(program, "--db", db, "--port", "0", "--password", Password);
        var port = Regex.Match(server.StandardOutput.ReadLine() ?? "", @"127\.0\.0\.1:(\d+)").Groups[1].Value;
        if (port.Length == 0) throw new InvalidOperationException("The stand-in did not start: " + server.StandardError.ReadToEnd());
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { server.Kill(); server.WaitForExit(5000); File.Delete(db); } catch (Exception) { }
        };
        return $"Server=127.0.0.1,{port};Database=Selmetix;User ID=sa;Password={Password};Encrypt=False;ApplicationIntent=ReadOnly;TrustServerCertificate=True";
    }

    private static Process Dotnet(params string[] args) => Process.Start(new ProcessStartInfo("dotnet", string.Join(" ", args.Select(a => "\"" + a + "\"")))
    {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
    })!;
}
