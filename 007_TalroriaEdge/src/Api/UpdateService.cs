namespace Talroria.Edge.Api;

/// <summary>
/// Asks whether this product has a newer version available: the licence-specific update answer
/// first, the public update catalogue as the fallback.
/// Replaceable in tests.
/// </summary>
public interface IUpdateCatalogProbe
{
    /// <summary>Reads the best version for the configured download and channel.</summary>
    Task<UpdateCatalogResult> LatestVersionAsync(CancellationToken ct);

    /// <summary>Reads again and replaces the cached answer. For the manual "check now".</summary>
    Task<UpdateCatalogResult> RefreshAsync(CancellationToken ct);

    /// <summary>
    /// The client download (the Windows client installer) from the same sources, found by its
    /// configured download id and channel. Cached like the server reading.
    /// </summary>
    Task<UpdateCatalogResult> LatestClientVersionAsync(CancellationToken ct);

    /// <summary>Same as <see cref="RefreshAsync"/>, for the client download.</summary>
    Task<UpdateCatalogResult> RefreshClientAsync(CancellationToken ct);
}

/// <summary>
/// Result of the best download. LatestVersion is null when the source could not be reached or
/// was unreadable; Detail reports the reason then.
/// </summary>
/// <param name="LatestVersion">The newest version found, or null.</param>
/// <param name="Detail">What was found, or why nothing was.</param>
/// <param name="DownloadUrl">Download location of the installer, null when there was no URL.</param>
/// <param name="Sha256">Hex SHA-256 of the installer as published.</param>
/// <param name="Bytes">Size of the installer in bytes.</param>
/// <param name="Channel">Which channel this version came from (e.g. stable or beta), null when not given.</param>
public record UpdateCatalogResult(
    string? LatestVersion,
    string Detail,
    Uri? DownloadUrl = null,
    string? Sha256 = null,
    long? Bytes = null,
    string? Channel = null);
