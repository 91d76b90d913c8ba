using System;

namespace Talroria.Contracts;

// One unsettled estimate / invoice on an insurer-paid job, surfaced as a
// card in the insurer-share settlement view.
public record InsurerOpenClaimDto(
    Guid DocId,
    string DocNo,
    string Date,            // ISO date (yyyy-MM-dd)
    decimal? GrandTotal,
    decimal? Outstanding,
    Guid JobId,
    string JobNo,
    string ClaimNo,
    string LpoNo,
    string Plate,
    string CustomerName);
