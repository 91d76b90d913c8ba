namespace Talroria.Contracts;

/// <summary>
/// Posting controls — <c>Books &gt; Settings &gt; Posting Controls</c>. Cross-cutting rules the
/// posting + backdate layers enforce, persisted under <see cref="SettingKey"/>
/// as the <c>posting.controls</c> company setting. Absence of the row == <see cref="Defaults"/>.
/// </summary>
/// <remarks>
/// • RequireLpoOnSalesInvoice — block / warn when a sales invoice has no LPO no.
/// • RequireCustomerTrnWhenVat — block / warn when a VAT-applicable customer has no TRN on a sale.
/// • FutureDatedPolicy — ALLOW | BLOCK for a posting date later than today.
/// • BooksLockedUpTo — yyyy-MM-dd lock date; backdated postings on/before it are restricted.
/// • DuplicateLpoPolicy — OFF | WARN | BLOCK on the same customer + LPO no.
/// • BillDiscountVatTreatment — TRADE | CASH: TRADE nets bill discount off the VAT base (keeps
///   full VAT); CASH taxes the gross lines and the bill discount separately.
/// </remarks>
public record PostingControlsSettingsDto(
    bool    RequireLpoOnSalesInvoice    = false,
    bool    RequireCustomerTrnWhenVat   = false,
    string  FutureDatedPolicy           = "ALLOW",
    string? BooksLockedUpTo             = null,
    string  DuplicateLpoPolicy          = "OFF",
    string  BillDiscountVatTreatment    = "TRADE")
{
    /// <summary>
    /// Must stay equal to the posting.controls name given in the summary above.
    /// </summary>
    public const string SettingKey = "posting.controls";

    /// <summary>
    /// Each list is the full set of canonical values for its field. OneOf returns these exact
    /// entries, so stored values are always upper-case members.
    /// </summary>
    public static readonly IReadOnlyList<string> FuturePolicies   = new[] { "ALLOW", "BLOCK" };
    public static readonly IReadOnlyList<string> DuplicatePolicies = new[] { "OFF", "WARN", "BLOCK" };
    public static readonly IReadOnlyList<string> DiscountTreatments = new[] { "TRADE", "CASH" };

    public static PostingControlsSettingsDto Defaults { get; } =
        new PostingControlsSettingsDto();

    /// <summary>
    /// Maps any input onto an allowed entry. For example, " warn " becomes "WARN", while null,
    /// blank or unknown input becomes dflt.
    /// </summary>
    private static string OneOf(string? value, IReadOnlyList<string> allowed, string dflt)
    {
        string v = (value ?? "").Trim().ToUpperInvariant();
        // Matching is ordinal on the upper-cased value. Allowed entries must therefore be
        // upper-case, or they can never match.
        foreach (var a in allowed) if (a == v) return a;
        return dflt;
    }

    /// <summary>
    /// The booleans need no cleanup. Each string's fallback equals its parameter default, so
    /// unknown input reverts to the default behaviour.
    /// </summary>
    public PostingControlsSettingsDto Normalized() =>
        this with
        {
            FutureDatedPolicy        = OneOf(FutureDatedPolicy,        FuturePolicies,    "ALLOW"),
            DuplicateLpoPolicy       = OneOf(DuplicateLpoPolicy,       DuplicatePolicies, "OFF"),
            BillDiscountVatTreatment = OneOf(BillDiscountVatTreatment, DiscountTreatments, "TRADE"),
            BooksLockedUpTo          = NormalizeLockDate(BooksLockedUpTo),
        };

    private static string? NormalizeLockDate(string? value)
    {
        string v = (value ?? "").Trim();
        // Blank or null means no lock date at all.
        if (v.Length == 0) return null;
        // Only an exact yyyy-MM-dd date is kept; anything else clears the lock.
        return DateOnly.TryParseExact(v, "yyyy-MM-dd", out var d)
            ? d.ToString("yyyy-MM-dd") : null;
    }
}

/// <summary>One line of a submit pre-check result — pairs with the parent <c>code</c> on a 200 response.</summary>
public record SubmitWarningDto(string Code, string Severity, string Message);

/// <summary>Response shape for two-step confirm endpoints (e.g. an invoice submit on credit warning).</summary>
public record SubmitWarningResponse(
    string Code,
    string Message,
    IReadOnlyList<SubmitWarningDto> Warnings);
