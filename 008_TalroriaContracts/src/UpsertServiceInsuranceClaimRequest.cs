using System;

namespace Talroria.Contracts;

/// <summary>
/// Every field is nullable or defaulted, so a caller may send only what it knows; RowVersion, when
/// given, guards against overwriting a newer save.
/// </summary>
public record UpsertServiceInsuranceClaimRequest(
    Guid?  InsurerPartyId,
    decimal? ExcessAmount,
    string? ExcessVatMode = null,
    string? PolicyNo = null,
    string? ClaimNo = null,
    string? LpoNo = null,
    string? LpoDate = null,
    string? PoliceReportNo = null,
    string? AccidentDate = null,
    string? Notes = null,
    long? RowVersion = null,
    bool AllowDuplicateClaimNo = false
);
