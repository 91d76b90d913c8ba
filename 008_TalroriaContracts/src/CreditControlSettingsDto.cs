namespace Talroria.Contracts;

/// <summary>Credit Control behaviour — how limit + overdue breaches are handled at invoice time.</summary>
/// <param name="CreditLimitPolicy">BLOCK | WARN | IGNORE — when customer credit limit would be exceeded.</param>
/// <param name="OverduePolicy">BLOCK | WARN | IGNORE — when invoice is overdue / customer has overdue outstanding.</param>
/// <remarks>
/// BLOCK = hard reject the submit; WARN = surface a confirm prompt operator can override;
/// IGNORE = skip the check entirely. Persisted under <see cref="SettingKey"/> as the
/// <c>sales.creditControl</c> company setting.
/// </remarks>
public record CreditControlSettingsDto(
    string CreditLimitPolicy = "WARN",
    string OverduePolicy     = "WARN")
{
    /// <summary>
    /// Must stay equal to the sales.creditControl name given in the remarks above, since that is
    /// the setting this record is stored under.
    /// </summary>
    public const string SettingKey = "sales.creditControl";

    /// <summary>The only values accepted by either policy field.</summary>
    public static readonly IReadOnlyList<string> Policies = new[] { "BLOCK", "WARN", "IGNORE" };

    /// <summary>
    /// Same values as the parameter defaults. Keep both in step so an absent row and a deserialised
    /// empty object give equal records.
    /// </summary>
    public static CreditControlSettingsDto Defaults { get; } =
        new CreditControlSettingsDto("WARN", "WARN");

    /// <summary>Returns a copy with each policy trimmed + upper-cased for stable storage.</summary>
    public CreditControlSettingsDto Normalized() =>
        this with
        {
            CreditLimitPolicy = (CreditLimitPolicy ?? "").Trim().ToUpperInvariant(),
            OverduePolicy     = (OverduePolicy     ?? "").Trim().ToUpperInvariant(),
        };
}
