namespace Talroria.Edge.Domain;

/// <summary>Tenant commission configuration.
/// Every field has a permissive default so a tenant with no row behaves exactly as it did before
/// this module existed.</summary>
public sealed record CommissionSettings(
    bool Enabled,
    string Timing,               // COLLECTION (default) | BOOKING
    string PdcCountsWhen,        // CLEARED | ENCASHED
    string CardCountsWhen,       // SALE | CLEARED
    bool NegativeCarryForward,   // default ON
    bool ApprovalRequired,
    bool MakerChecker,
    string ExpenseAccount,       // debit — commission expense
    string PayableAccount,       // credit — commission payable
    string? LockedThroughPeriod, // "yyyy-MM" or null
    decimal? AdjustmentCeiling,
    DateOnly? StartDate,
    IReadOnlyList<CommissionTeam> Teams,
    IReadOnlyList<CommissionScheme> Schemes,
    int? BadDebtClawbackDays = null,
    string AdvanceAccount = "1465",
    string PayoutChannel = "JV",
    bool RequireSubmit = false,
    bool AutoRecoverAdvance = true
    )
{
    /// <summary>Effective timing for a scheme: the scheme's own override, else the tenant default.</summary>
    public string TimingOf(CommissionScheme s) => s.Timing ?? Timing;

    /// <summary>Built-in defaults returned when no tenant row exists.</summary>
    public static CommissionSettings Off { get; } = new(
        Enabled: false,
        Timing: "COLLECTION",
        PdcCountsWhen: "CLEARED",
        CardCountsWhen: "SALE",
        NegativeCarryForward: true,
        ApprovalRequired: true,
        MakerChecker: true,
        ExpenseAccount: "6120",
        PayableAccount: "2410",
        LockedThroughPeriod: null,
        AdjustmentCeiling: null,
        StartDate: null,
        Teams: [],
        Schemes: [],
        BadDebtClawbackDays: null);
}
