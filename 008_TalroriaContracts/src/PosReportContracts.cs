/*
 * Two immutable records with value equality: one carries a shift's report totals out, and one
 * carries a cashier's close-shift input in.
 */
namespace Talroria.Contracts;

/// <summary>
/// The nullable fields, such as ClosedAt, CountedCash and OverShort, may be absent, and callers can
/// leave out every defaulted trailing parameter.
/// </summary>
public record PosZReportDto(
    Guid     ShiftId,
    string   Terminal,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    int      SalesCount,
    decimal  Gross,
    decimal  Net,
    decimal  Vat,
    List<PosZModeTotalDto> ByMode,
    string?  FirstDocNo,
    string?  LastDocNo,
    decimal  OpeningFloat,
    decimal  ExpectedCash,
    decimal? CountedCash,
    decimal? OverShort,
    string?  OverShortDocNo,
    List<PosDenominationDto>? Denominations = null,
    // Return counters on the Z-report
    int      ReturnsCount    = 0,
    decimal  Returns         = 0m,
    decimal  CashRefunds     = 0m,
    decimal  PaidIn          = 0m,
    decimal  PaidOut         = 0m,
    bool     ExpectedHidden  = false,
    // Set when a manager approved an over/short on the close.
    string?  VarianceApprovedBy = null);

/// <summary>
/// Only CountedCash is required. Date arrives as a string rather than a DateTime, and each manager
/// field may be omitted on its own.
/// </summary>
public record PosShiftCloseRequest(
    decimal             CountedCash,
    List<PosDenominationDto>? Denominations     = null,
    string?             Date                    = null,
    string?             ManagerUsername         = null,
    string?             ManagerPin              = null);
