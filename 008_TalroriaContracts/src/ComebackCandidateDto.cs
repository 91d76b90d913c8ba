/*
 * Immutable records carry a job's number, delivery date text, days elapsed, warranty days and
 * complaints, wrapped with a warranty-day count.
 */
using System;
using Talroria.Contracts;

namespace Talroria.Contracts
{
    public record ComebackCandidateDto(Guid JobId, string JobNo, string DeliveredOn, int DaysAgo,
                                       int WarrantyDays, string Complaints);

    public record ComebackCandidateResultDto(ComebackCandidateDto Candidate, int WarrantyDays);
}
