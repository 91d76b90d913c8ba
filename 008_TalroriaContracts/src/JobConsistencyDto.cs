/*
 * Immutable record pairing a job's identity and state code with a consistency flag and its
 * findings.
 */
namespace Talroria.Contracts;

public record JobConsistencyDto(
    Guid JobId,
    string JobNo,
    string StateCode,
    bool Consistent,
    List<JobConsistencyFindingDto> Findings);
