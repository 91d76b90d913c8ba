using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Vocabulary for the line void / discount modes. Values are carried verbatim.
/// </summary>
public static class PosLineModes
{
    /// <summary>Allowed under the cap with no prompt — the default.</summary>
    public const string Allowed = "ALLOWED";

    /// <summary>Cashier chooses a reason.</summary>
    public const string Reason = "REASON";

    /// <summary>POS manager enters a PIN.</summary>
    public const string Pin = "PIN";

    /// <summary>
    /// Mode strings are compared verbatim, so a value outside this list, including a change of
    /// case, matches none of the modes.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Allowed, Reason, Pin];
}

/// <summary>
/// One line policy: an action mode with its ceiling percentage.
/// </summary>
public record PosLineRuleDto(string Mode = PosLineModes.Allowed, decimal MaxPct = 100m);
