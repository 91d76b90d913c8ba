namespace Talroria.Contracts;

/// <summary>POS cash-control settings.</summary>
/// <remarks>
/// Stored as a settings document under <see cref="SettingKey"/>; <see cref="Defaults"/>
/// apply when the setting has never been saved.
/// <see cref="VarianceApprovalThreshold"/> and <see cref="PaidOutApprovalThreshold"/>
/// gate manager PIN verification on amounts at/above them: ≤ 0 means that gate never fires.
/// </remarks>
public record PosCashSettingsDto(
    bool BlindClose = false,
    decimal VarianceApprovalThreshold = 0,
    decimal PaidOutApprovalThreshold = 0,
    List<string>? CounterAccountCodes = null)
{
    /// <summary>The settings document key.</summary>
    public const string SettingKey = "pos.cash-control";

    /// <summary>Hard ceiling on the configured counter-account list (abuse guard).</summary>
    public const int MaxCounterAccounts = 12;

    /// <summary>Hard ceiling for either gate threshold — a config value, not money to compute.</summary>
    public const decimal MaxThreshold = 1_000_000_000m;

    /// <summary>The settings when the setting has never been saved: lenient, current behavior.</summary>
    public static PosCashSettingsDto Defaults { get; } = new(false, 0, 0, []);

    /// <summary>Cleaned copy: codes trimmed/uppercased, deduped, capped; thresholds clamped to [0, <see cref="MaxThreshold"/>].</summary>
    public PosCashSettingsDto Normalized() => this with
    {
        VarianceApprovalThreshold = Clean(VarianceApprovalThreshold),
        PaidOutApprovalThreshold = Clean(PaidOutApprovalThreshold),
        CounterAccountCodes = (CounterAccountCodes ?? [])
            .Select(c => (c ?? "").Trim().ToUpperInvariant())
            .Where(c => c.Length is > 0 and <= 40)
            .Distinct()
            .Take(MaxCounterAccounts)
            .ToList(),
    };

    /// <summary>
    /// Zero, negative and the default all become 0, which turns the gate off. Positive values are
    /// rounded to 4 places with midpoints away from zero and then capped, so 12.34565 becomes
    /// 12.3457 and 2e9 becomes MaxThreshold. Rounding happens before the cap, so a capped value is
    /// always exactly MaxThreshold.
    /// </summary>
    private static decimal Clean(decimal v) =>
        v <= 0 ? 0 : Math.Min(Math.Round(v, 4, MidpointRounding.AwayFromZero), MaxThreshold);
}

/// <summary>A selectable paid-in/paid-out counter account (pos:cash list).</summary>
public record PosCashCounterAccountDto(string Code, string Name, string Root);

/// <summary>The counter accounts a terminal may use for paid movements + the defaults (pos:cash list).</summary>
public record PosCashCounterAccountsDto(
    List<PosCashCounterAccountDto> Accounts,
    PosCashCounterAccountDto? DefaultPaidOut,
    PosCashCounterAccountDto? DefaultPaidIn);

/// <summary>pos:cash payload — a paid-in / paid-out movement.</summary>
public record PosCashMovementRequest(
    string Kind,
    decimal Amount,
    string Reason,
    string? CounterAccountCode = null,
    Guid ShiftId = default,
    string? Terminal = null,
    string? ClientRef = null,
    string? ManagerUsername = null,
    string? ManagerPin = null);
