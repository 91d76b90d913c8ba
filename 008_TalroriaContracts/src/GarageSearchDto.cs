/*
 * Search hit records with kind, route, tile and rank, and a result pairing the query string with
 * its hits.
 */
namespace Talroria.Contracts;

/// <summary>
/// One search hit.
/// </summary>
public record GarageSearchHitDto(
    string Kind,
    Guid Id,
    string Title,
    string Subtitle,
    string Route,
    string Tile,
    int Rank,
    string? TitleAr = null);

public record GarageSearchResultDto(
    string Query,
    IReadOnlyList<GarageSearchHitDto> Hits);
