/*
 * Describes shell layout settings: a navigation display mode, a tools flag and lists of collapsed
 * group and section names. Normalized returns a copy with both lists cleaned and the display mode
 * trimmed and lower-cased, while ShowShellTools is copied unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Contracts;

/// <summary>
/// Application shell defaults (Settings → Shell tab).
/// </summary>
public record ThemeShellSettingsDto(
    string NavDisplay               = "shown",
    bool   ShowShellTools           = true,
    List<string>? CollapsedGroups   = null,
    List<string>? CollapsedSections = null
)
{
    /// Defensive caps on the number of collapsed groups and sections.
    public const int MaxCollapsedGroups   = 40;
    public const int MaxCollapsedSections = 160;

    /// <summary>
    /// The three display values, all lower-case, the same form Normalized gives NavDisplay.
    /// </summary>
    public static readonly IReadOnlyList<string> NavDisplays = new[] { "shown", "rail", "hidden" };

    /// <summary>
    /// Starts with ten named groups collapsed and no sections; NavDisplay and ShowShellTools take
    /// their parameter defaults "shown" and true.
    /// </summary>
    public static ThemeShellSettingsDto Default { get; } = new(
        CollapsedGroups: new List<string>
        {
            "Sales", "Purchase", "Inventory", "POS", "Accounting", "Employees",
            "VAT", "Reports", "Designers", "Settings",
        },
        CollapsedSections: new List<string>());

    public ThemeShellSettingsDto Normalized()
    {
        // A null list becomes empty; null or blank entries are dropped, duplicates are removed
        // ignoring case with the first spelling kept, and the rest is sorted ignoring case, e.g.
        // [" vat", "VAT", "", "Sales"] becomes ["Sales", "vat"].
        var groups = (CollapsedGroups ?? new List<string>())
            .Select(g => (g ?? "").Trim())
            .Where(g => g.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Sections go through the same steps as groups.
        var sections = (CollapsedSections ?? new List<string>())
            .Select(s => (s ?? "").Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return this with
        {
            NavDisplay       = (NavDisplay ?? "").Trim().ToLowerInvariant(),
            CollapsedGroups  = groups,
            CollapsedSections = sections,
        };
    }
}
