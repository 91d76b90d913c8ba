using System;
using System.Collections.Generic;

namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>
/// Vehicle history totals over legacy jobs. Non-base currency jobs are omitted and flagged.
/// </summary>
public static class LegacyHistoryTotals
{
    /// <summary>Legacy-side Σ over (status, currency, amount) triples. CANCELLED is excluded;
    /// non-base currency is flagged, not totalled.</summary>
    public static (decimal Total, bool HasForeign) Sum(
        IEnumerable<(string Status, string Currency, decimal? Amount)> visits, string baseCurrency)
    {
        var total = 0m;
        var foreign = false;
        foreach (var (status, currency, amount) in visits)
        {
            // Null amounts are neither totalled nor flagged foreign.
            if (status == "CANCELLED" || amount is null) continue;
            // Currency match ignores case, so "usd" equals "USD"; any mismatch only sets the flag.
            if (!string.Equals(currency, baseCurrency, StringComparison.OrdinalIgnoreCase)) { foreign = true; continue; }
            total += amount.Value;
        }
        return (total, foreign);
    }

    /// <summary>A null live total makes the result null.</summary>
    public static decimal? Plus(decimal? live, decimal legacy) => live is null ? null : live.Value + legacy;
}
