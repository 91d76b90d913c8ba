namespace Talroria.Edge.Api;

/// <summary>Result of the catalogue probe. Null LatestVersion means "could not determine" —
/// the UI treats that as "no decision" (not "no update").</summary>
public sealed record UpdateCatalogResult(string? LatestVersion, string Detail,
    Uri? Url = null, string? Sha256 = null, long? Bytes = null, string? Channel = null);

/// <summary>Client-updater aliases over the single signed catalogue probe used by the local API.</summary>
public interface IUpdateCatalogProbe
{
    /// <summary>
    /// The only member an implementation must provide; the others route to it unless overridden.
    /// </summary>
    Task<UpdateCatalogResult> LatestVersionAsync(CancellationToken ct);

    public Task<UpdateCatalogResult> RefreshAsync(CancellationToken ct)
        => LatestVersionAsync(ct);

    public Task<UpdateCatalogResult> LatestClientVersionAsync(CancellationToken ct)
        => LatestVersionAsync(ct);

    /// <summary>
    /// Routes through RefreshAsync, so an implementation that overrides RefreshAsync also changes
    /// client refreshes.
    /// </summary>
    public Task<UpdateCatalogResult> RefreshClientAsync(CancellationToken ct)
        => RefreshAsync(ct);
}
