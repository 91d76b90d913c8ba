using System;
using System.Linq;
using System.Text.Json;

namespace Talroria.Contracts;

/// <summary>POS line-control automation policy (stored under the
/// 'pos.line-control' setting key). One rule per sensitive cashier
/// action. Unknown/missing rules fall back to defaults.</summary>
public record PosLineControlPolicyDto(
    PosLineRuleDto? PriceOverride = null,
    PosLineRuleDto? LineVoid = null,
    PosLineRuleDto? ManualDiscount = null,
    PosLineRuleDto? Reprint = null)
{
    /// <summary>
    /// The policy is looked up under this key, so renaming it loses stored policies.
    /// </summary>
    public const string SettingKey = "pos.line-control";

    /// <summary>
    /// Every action defaults to a 100% cap; only manual discounts default to REASON mode.
    /// </summary>
    public static PosLineControlPolicyDto Defaults { get; } = new(
        PriceOverride: new("ALLOWED", 100m),
        LineVoid: new("ALLOWED", 100m),
        ManualDiscount: new("REASON", 100m),
        Reprint: new("ALLOWED", 100m));

    /// <summary>Clamp every rule to a known mode + pct in [0,100].</summary>
    public PosLineControlPolicyDto Normalized() => new(
        Clean(PriceOverride, Defaults.PriceOverride!),
        Clean(LineVoid, Defaults.LineVoid!),
        Clean(ManualDiscount, Defaults.ManualDiscount!),
        Clean(Reprint, Defaults.Reprint!));

    private static PosLineRuleDto Clean(PosLineRuleDto? rule, PosLineRuleDto fallback)
    {
        // A missing rule takes the whole default for its action, including its percentage.
        if (rule is null) return fallback;
        // Mode matching ignores case and surrounding spaces but returns the canonical spelling
        // from PosLineModes.All; a null, blank or unknown mode keeps the fallback's mode.
        var mode = PosLineModes.All.FirstOrDefault(m =>
            string.Equals(m, (rule.Mode ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            ?? fallback.Mode;
        // Rounds to two places before clamping, so 12.345 becomes 12.35, -3 becomes 0 and 150
        // becomes 100.
        var pct = Math.Min(100m, Math.Max(0m, Math.Round(rule.MaxPct, 2, MidpointRounding.AwayFromZero)));
        return new(mode, pct);
    }

    /// <summary>Rule for an eventType; null for unguarded event types.</summary>
    public PosLineRuleDto? RuleFor(string eventType) => eventType switch
    {
        "PRICE_OVERRIDE" => PriceOverride ?? Defaults.PriceOverride,
        "LINE_VOID" => LineVoid ?? Defaults.LineVoid,
        "MANUAL_DISCOUNT" => ManualDiscount ?? Defaults.ManualDiscount,
        "RECEIPT_REPRINT" => Reprint ?? Defaults.Reprint,
        _ => null,
    };
}
