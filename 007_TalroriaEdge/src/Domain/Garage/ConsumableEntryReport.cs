using System;

namespace Talroria.Edge.Domain.Garage;

/// <summary>One consumable usage entry; each entry navigates to its job card.</summary>
public sealed class ConsumableMove
{
    /// <summary>The issue doc.</summary>
    public Guid DocId { get; set; }

    /// <summary>Its job card.</summary>
    public Guid? JobId { get; set; }

    /// <summary>The job number as shown on the card header.</summary>
    public string JobNo { get; set; }

    /// <summary>The card's vehicle (null for a no-car card).</summary>
    public string? Plate { get; set; }

    /// <summary>The consumable's id.</summary>
    public Guid ItemId { get; set; }

    /// <summary>Its stock unit (bottle / litre / can).</summary>
    public string Uom { get; set; }

    /// <summary>The line's base qty.</summary>
    public decimal Qty { get; set; }

    /// <summary>The line's signed book cost.</summary>
    public decimal Cost { get; set; }

    /// <summary>The card's tagged technician (null for untagged).</summary>
    public Guid? TechnicianId { get; set; }

    /// <summary>Their display name (null for untagged).</summary>
    public string? TechnicianName { get; set; }

    /// <summary>The month of the entry.</summary>
    public string Month { get; set; } = "";

    /// <summary>The consumable's own code.</summary>
    public string ItemCode { get; set; } = "";

    /// <summary>Its display name.</summary>
    public string ItemName { get; set; } = "";
}

/// <summary>
/// One grouped row of the entry report.
/// </summary>
/// <param name="Key">The aggregation key (item / month / technician / job).</param>
/// <param name="Label">The section's display name.</param>
/// <param name="ItemCode">The item's own code.</param>
/// <param name="Uom">The display unit (bottle / litre / can).</param>
/// <param name="Qty">The quantity in the display unit; null when there is none.</param>
/// <param name="Jobs">Jobs behind this group.</param>
/// <param name="Entries">Entries behind this group.</param>
/// <param name="Cost">Signed book cost (negative when the period is net returned, not clamped).</param>
public sealed record ConsumableGroup(string Key, string Label, string ItemCode, string Uom, decimal? Qty, int Jobs, int Entries, decimal Cost);
