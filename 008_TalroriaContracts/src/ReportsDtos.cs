using System;

namespace Talroria.Contracts
{
    /// <summary>
    /// Per-vehicle supplement breakdown row: estimate, approved and supplement totals
    /// for one job, with direct additions and variance percentage.
    /// </summary>
    public sealed record SupplementRowDto(
        Guid?   JobId,
        string  DocType,
        string  DocNo,
        string  PartyName,
        string  Plate,
        string  InsurerName,
        int     ExtraQuotes,
        decimal? Estimated,
        decimal? OriginalApproved,
        decimal? SupplementsQuoted,
        decimal? ApprovedSupplements,
        decimal? DeclinedSupplements,
        decimal? PendingSupplements,
        decimal? DirectAdditions,
        decimal? VariancePct);

    /// <summary>
    /// Service-due asset row: vehicle, owner contact, last visit and next due
    /// date or reading, with the reason the asset is due.
    /// </summary>
    public sealed record ServiceDueRowDto(
        Guid     AssetId,
        string   Plate,
        string   VehicleText,
        string   OwnerName,
        string   OwnerPhone,
        string   LastVisitOn,
        decimal? LastOdometer,
        string   NextDueOn,
        decimal? NextDueReading,
        int?     DaysSinceVisit,
        string   Reason);
}
