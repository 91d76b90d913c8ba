/*
 * Defines the data shapes a garage job sheet exchanges and the fixed wire codes it is checked
 * against. The comeback lookup result wraps a candidate with its warranty-day count and two
 * optional lists, warranty cover and earlier jobs, which may be null rather than empty. Dates such
 * as InvoicedOn, EndsOn and Date travel as strings, not DateTime values. A finding's Action and
 * Result are free strings whose expected values are the FindingActions and FindingResults arrays
 * in GarageCodes. IsSubworkItem is the one piece of logic: it decides from an item code and group
 * code whether a line is third-party work.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Result of the check-in "this car came back" lookup: the warranty cover still within period
/// and the earlier jobs for the car.
/// </summary>
public record ComebackCandidateResultDto(
    ComebackCandidateDto Candidate,
    int WarrantyDays,
    List<WarrantyCoverDto>? Cover = null,
    List<EarlierJobDto>? Earlier = null);

/// <summary>An invoice line still within its warranty period.</summary>
public record WarrantyCoverDto(
    Guid JobId, string JobNo,
    Guid InvoiceId, string InvoiceNo, string InvoicedOn,
    string? ItemCode, string? ItemName,
    string Period, string EndsOn,
    int? DaysLeft, int? Km);

/// <summary>An earlier job for the same car.</summary>
public record EarlierJobDto(Guid JobId, string JobNo, string Date, string? InvoiceNo, string? Complaints, string StateCode);

/// <summary>One inspection finding typed on the job — e.g. Text "Right front tyre worn" + Action "REPLACE" (see
/// <see cref="GarageCodes.FindingActions"/>) + Result "DAMAGE" (see <see cref="GarageCodes.FindingResults"/>); LineKeys = the line(s) it arose from.</summary>
public record JobFindingDto(string Text, string? Action = null, string? Result = null, List<Guid>? LineKeys = null);

/// <summary>
/// Wire codes for the garage job sheet: series codes, the workflow, the garage item codes and group,
/// item kinds, setting keys and the job sheet's enum vocabularies.
/// </summary>
public static class GarageCodes
{
    /// <summary>Job sheet series.</summary>
    public const string JobCard = "JC";

    /// <summary>Added-work series.</summary>
    public const string AdditionalWork = "AWV";

    /// <summary>Workflow a job sheet is filed under.</summary>
    public const string WorkflowCode = "GARAGE_JOB";

    /// <summary>Item group for the garage codes.</summary>
    public const string ItemGroupCode = "GRP-GAR";

    /// <summary>Labour.</summary>
    public const string LabourItem = "GAR-LABOUR";

    /// <summary>Diagnosis / inspection time. Kept separate from LabourItem.</summary>
    public const string DiagnosisItem = "GAR-DIAG";

    /// <summary>Work carried out by a third party (paint shop, machine shop, tyre vulcaniser…).</summary>
    public const string SubletItem = "GAR-SUBLET";

    /// <summary>Excess recovery code.</summary>
    public const string ExcessItem = "GAR-EXCESS";

    /// <summary>Workshop supplies / consumables charge.</summary>
    public const string ShopSuppliesItem = "GAR-SHOP-SUPPLIES";

    /// <summary>Expense account for workshop supplies / consumables.</summary>
    public const string WorkshopSuppliesAccount = "6950";

    /// <summary>Supplies sold to the customer.</summary>
    public const string KindConsumable = "CONSUMABLE";

    /// <summary>Supplies a workshop consumes in a job but does not sell to the customer.</summary>
    public const string KindWorkshopUse = "WORKSHOP_USE";

    /// <summary>Item group for third-party (sublet) work.</summary>
    public const string SubletGroup = "GRP-GAR-SUBLET";

    /// <summary>The settings key under which a company records its garage insurance option.</summary>
    public const string InsuranceSettingKey = "garage.insurance";

    /// <summary>True when the item is third-party work: either the sublet item itself or an item in the sublet group.</summary>
    public static bool IsSubworkItem(string? itemCode, string? itemGroupCode)
    {
        // Both comparisons trim first and ignore case, so " gar-sublet " counts as the sublet
        // item. A null item code gives null, which never equals SubletItem, so it falls through to
        // the group test rather than throwing.
        if (!string.Equals(itemCode?.Trim(), SubletItem, StringComparison.OrdinalIgnoreCase))
        {
            // The group is consulted only when the item code is not the sublet item. For example,
            // item "PAINT-01" in group "grp-gar-sublet" returns true, while a null or blank group
            // returns false.
            return string.Equals(itemGroupCode?.Trim(), SubletGroup, StringComparison.OrdinalIgnoreCase);
        }
        // The item code alone is enough here, so the group is ignored, even a null one or one
        // outside the garage groups.
        return true;
    }

    /// <summary>The car's fuel gauge levels.</summary>
    public static readonly string[] FuelLevels = ["EMPTY", "QUARTER", "HALF", "THREE_QUARTER", "FULL"];

    /// <summary>The job-card's own header/work keys inside the job's <c>Data</c> payload.</summary>
    public static readonly string[] JobCardExtraKeys =
    [
        "receivedAt", "promisedAt", "odometerIn", "fuelLevel",
        "complaints", "inspectionNotes", "driverName", "driverMobile", "findings", "bay",
        "garageComeback", "directJob",
    ];

    /// <summary>A job finding's action codes: replace / repair / sublet / checked / recommend.</summary>
    public static readonly string[] FindingActions = ["REPLACE", "REPAIR", "SUBLET", "CHECKED", "RECOMMEND"];

    /// <summary>A job finding's result codes: damage / ok / advise.</summary>
    public static readonly string[] FindingResults = ["DAMAGE", "OK", "ADVISE"];
}

/// <summary>
/// The channels a customer approval is recorded through.
/// </summary>
public static class GarageApprovalChannels
{
    /// <summary>
    /// These are uppercase wire codes in the same style as the GarageCodes vocabularies. They list
    /// every channel through which a customer approval can be recorded, from in person through a
    /// signature.
    /// </summary>
    public static readonly string[] All = ["IN_PERSON", "PHONE", "WHATSAPP", "EMAIL", "SIGNATURE"];
}
