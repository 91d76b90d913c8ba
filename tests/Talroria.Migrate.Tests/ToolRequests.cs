using Talroria.Migrate.Sources.Selmetix;
using Xunit;

namespace Talroria.Migrate.Tests;

/// <summary>
/// The requests the tool sends after sign-in, as its own code builds and serialises them: masters, replay and
/// archive run on the sample database with the request recorder standing where the Edge stands.
/// </summary>
public sealed class ToolRequests : IAsyncLifetime
{
    private readonly SelmetixStandIn _sql = new();
    private readonly RequestRecorder _recorder = new();
    public RequestRecorder Recorded => _recorder;

    public async Task InitializeAsync()
    {
        SelmetixAdapter.Register();
        var conn = new ConnectionSettings { EdgeUrl = _recorder.Url, TalroriaUser = "owner", TalroriaPassword = "Owner-pass-1", SelmetixConnectionString = _sql.Connection() };
        var svc = new MigrationService(conn);
        await svc.MastersAsync(false);
        _recorder.MigratedParties = ["10", "11", "20"];
        await svc.ReplayAsync(new ReplayOptions(["SI", "PI", "RV", "PV", "JV", "EXP", "ADR", "PDC", "OB"], null, null, false, null));
        await svc.ArchiveAsync();
    }

    public async Task DisposeAsync()
    {
        await _recorder.DisposeAsync();
        _sql.Dispose();
    }
}
