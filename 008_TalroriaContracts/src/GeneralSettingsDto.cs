/*
 * Settings records for provisional cost at sale and its automatic settlement time, with cleanup
 * and checks. Normalized trims and upper-cases the mode codes and rewrites the group overrides;
 * Validate then checks them against the fixed lists and returns the first error message, or null
 * when all pass. Validate compares case-sensitively, so calling it before Normalized rejects input
 * such as "auto" or "on". The auto-settle record is checked only through the outer Validate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Contracts
{
    /// <summary>
    /// Provisional cost at sale.
    /// <list type="bullet">
    ///   <item><c>Source</c>: LAST_PURCHASE | AVG_RECENT | STANDARD | ZERO.</item>
    ///   <item><c>Settle</c>: AUTO | REVIEW.</item>
    ///   <item><c>Basis</c>: MATCHED | DAY_AVERAGE.</item>
    ///   <item><c>Groups</c>: item group id to ON or OFF; INHERIT entries are
    ///     dropped by <see cref="Normalized"/>.</item>
    /// </list>
    /// </summary>
    public record ProvisionalCostSettingsDto(
        bool Enabled = false,
        string Source = "LAST_PURCHASE",
        string Settle = "AUTO",
        string Basis = "MATCHED",
        bool RequireConfirm = false,
        Dictionary<string, string>? Groups = null,
        ProvisionalCostAutoSettleDto? AutoSettle = null)
    {
        /// <summary>
        /// Validate matches against these lists with exact, case-sensitive equality, so the entries
        /// must stay upper-case to agree with Normalized.
        /// </summary>
        public static readonly IReadOnlyList<string> Sources = new[] { "LAST_PURCHASE", "AVG_RECENT", "STANDARD", "ZERO" };
        public static readonly IReadOnlyList<string> SettleModes = new[] { "AUTO", "REVIEW" };
        public static readonly IReadOnlyList<string> Bases = new[] { "MATCHED", "DAY_AVERAGE" };

        /// <summary>
        /// Enabled false, LAST_PURCHASE, AUTO, MATCHED, and no groups or auto-settle; these values
        /// pass Validate as they stand.
        /// </summary>
        public static ProvisionalCostSettingsDto Defaults { get; } = new();

        /// <summary>Trims and upper-cases the codes, falling back to the defaults, and drops blank or INHERIT group overrides.</summary>
        public ProvisionalCostSettingsDto Normalized() => this with
        {
            Source = string.IsNullOrWhiteSpace(Source) ? "LAST_PURCHASE" : Source.Trim().ToUpperInvariant(),
            Settle = string.IsNullOrWhiteSpace(Settle) ? "AUTO" : Settle.Trim().ToUpperInvariant(),
            Basis = string.IsNullOrWhiteSpace(Basis) ? "MATCHED" : Basis.Trim().ToUpperInvariant(),
            Groups = Groups == null
                ? null
                : Groups.Where(kv => !string.IsNullOrWhiteSpace(kv.Value) && kv.Value.Trim().ToUpperInvariant() != "INHERIT")
                        .GroupBy(kv => kv.Key.Trim(), StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.Last().Value.Trim().ToUpperInvariant(), StringComparer.OrdinalIgnoreCase)
        };

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure; a null Source, Settle or
        /// Basis fails its list check instead of throwing.
        /// </summary>
        public string? Validate()
        {
            if (!Sources.Contains(Source))
                return $"Provisional cost source must be one of {string.Join(", ", Sources)}.";
            if (!SettleModes.Contains(Settle))
                return $"Settlement mode must be one of {string.Join(", ", SettleModes)}.";
            if (!Bases.Contains(Basis))
                return $"Settlement basis must be one of {string.Join(", ", Bases)}.";
            if (AutoSettle != null)
            {
                var autoMsg = AutoSettle.Validate();
                if (autoMsg != null) return autoMsg;
            }
            // After Normalized, keys that differ only in case or surrounding spaces are merged,
            // and the last one enumerated wins: {" a ":"on", "A":"off"} becomes one key "a" with
            // "OFF".
            if (Groups != null)
            {
                foreach (var (groupId, flag) in Groups)
                {
                    // An INHERIT flag reaches this loop only if Normalized was skipped, and then
                    // it fails the ON/OFF check.
                    if (!System.Guid.TryParse(groupId, out _))
                        return $"Item group override '{groupId}' is not a valid item group id.";
                    if (flag is not ("ON" or "OFF"))
                        return $"Item group override for {groupId} must be ON, OFF or INHERIT.";
                }
            }
            return null;
        }
    }

    /// <summary>Shop-wide automatic provisional-cost settlement time (HH:mm).</summary>
    public record ProvisionalCostAutoSettleDto(
        bool Enabled = false,
        string Time = "22:00")
    {
        public string? Validate()
        {
            // The time needs two-digit hours and minutes joined by a colon, as in "22:00";
            // Normalized does not clean Time, and a null Time fails here.
            if (!TimeSpan.TryParseExact(Time, "hh\\:mm", System.Globalization.CultureInfo.InvariantCulture, out _))
                return "The automatic settlement time must be HH:mm (for example 22:00).";
            return null;
        }
    }
}
