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
    bool AllowDuplicateClaimNo = false,
    // The claim's currency (null = the company's base one), the excess item, and the excess split as
    // the client computed it (checked against the server's split to the cent).
    string? Currency = null,
    Guid? ExcessItemId = null,
    decimal? ExcessNet = null,
    decimal? ExcessVat = null,
    decimal? ExcessRounding = null,
    decimal? ExcessGross = null
);
