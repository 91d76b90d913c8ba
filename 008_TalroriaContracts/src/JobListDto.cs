/*
 * Immutable record combining one page of job rows with tiles and counts; the last three parameters
 * default to null, false and zero.
 */
namespace Talroria.Contracts;

public record JobListDto(
    PagedResult<JobListRowDto> Page,
    List<JobTileDto> Tiles,
    int DraftCount,
    string From,
    bool InsuranceAvailable,
    string AsAt,
    List<string>? Notes = null,
    bool NoTechnicianLink = false,
    int EstimateCount = 0);
