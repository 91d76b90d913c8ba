namespace Talroria.Contracts;

/// <summary>
/// Body for <c>POST /api/v1/rcm/declarations</c>. A declaration is a
/// per-party, per-local-category, per-direction exemption/concession claim with a
/// validity window and an attached-document reference (the CSP supplies the document;
/// IRIS stores the reference only).
/// </summary>
public record RcmDeclarationSaveRequest(
    string PartyCode,
    string CategoryCode,
    string Direction,
    string Purpose,
    string ValidFrom,
    string? ValidTo = null,
    string? DocumentName = null,
    string? Notes = null,
    string Status = "ACTIVE");

/// <summary>One RCM exemption declaration. Dates are string <c>YYYY-MM-DD</c>.</summary>
public record RcmDeclarationDto(
    Guid Id,
    string PartyCode,
    string? PartyName,
    string CategoryCode,
    string Direction,
    string Purpose,
    string ValidFrom,
    string? ValidTo,
    string? DocumentName,
    string VerifiedOn,
    string Status,
    string? Notes);

/// <summary>
/// Body for <c>POST /api/v1/rcm/evaluate</c> — the advisory engine. Mirrors <see cref="EInvoiceRequestedRequest"/>: <c>DocType</c>
/// accepts the OpenAPI alias <c>INVOICE</c> for <c>TAX_INVOICE</c> (canonicalised by
/// <c>Rcm.Evaluate</c>).
/// </summary>
public record RcmEvaluateRequest(
    string DocType,
    string Side,
    string? PartyCode,
    string? ItemCode,
    string Date,
    string SupplyType = "DOMESTIC_B2B");

/// <summary>The advisory RCM verdict (warnings, never blocks).</summary>
public record RcmDecisionDto(
    bool Applies,
    string? Reason,
    string? CategoryCode,
    string? TaxCode,
    string StatementEn,
    string StatementAr,
    List<string> Issues);
