using Npgsql;
using Talroria.Edge.Api;

namespace Talroria.Edge.Relay;

/// <summary>The switch that turns the relay on or off (Settings ▸ Remote access).</summary>
public sealed record EdgeRelaySettingsRequest(bool Enabled);

/// <summary>The /relay endpoints on the API group: the relay's status and its on/off switch, joined with
/// the remote links and the desktop PCs the platform keeps for this install.</summary>
public static class EdgeRelayExtensions
{
    public static void MapTalroriaRelay(IEndpointRouteBuilder api)
    {
        api.MapGet("/relay/status", (EdgeRelayState state) => Results.Ok(state.Snapshot));
        api.MapGet("/relay/settings", GetSettingsAsync);
        api.MapPut("/relay/settings", SaveSettingsAsync);
        api.MapTalroriaRemoteLinks();
        api.MapTalroriaDesktopPcs();
    }

    /// <summary>The saved switch, or the configuration's Talroria:Relay:Enabled when none is saved.</summary>
    private static async Task<IResult> GetSettingsAsync(NpgsqlDataSource db, IConfiguration configuration, CancellationToken ct)
    {
        var saved = await EdgeRelaySettingsStore.LoadAsync(db, ct);
        return Results.Ok(saved is { } row
            ? new { enabled = row.Enabled, source = "settings", updatedAt = (DateTimeOffset?)row.UpdatedAt }
            : new { enabled = EdgeRelayOptions.FromConfiguration(configuration).Enabled, source = "configuration", updatedAt = (DateTimeOffset?)null });
    }

    private static async Task<IResult> SaveSettingsAsync(EdgeRelaySettingsRequest req, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (req is null) return ApiErrors.Validation("enabled is required.");
        await EdgeRelaySettingsStore.SaveAsync(db, req.Enabled, await scope.UserIdAsync(ct), ct);
        return Results.Ok(new { enabled = req.Enabled, source = "settings" });
    }
}
