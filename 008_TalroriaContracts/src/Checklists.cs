/*
 * Defines the string codes used by checklist contracts (checklist types, applicability scopes,
 * offer modes and answer types), arrays that group each set, and a record naming a checklist
 * section with an optional second-language name.
 */
namespace Talroria.Contracts;

public static class ChecklistCodes
{
    public const string PreWork = "PRE_WORK";
    public const string Qc = "QC";
    public const string Delivery = "DELIVERY";

    public const string AppliesToAll = "ALL";
    public const string AppliesToVehicleTypes = "VEHICLE_TYPES";

    public const string Suggest = "SUGGEST";
    public const string ListOnly = "LIST_ONLY";

    public const string AnswerOkAttentionNa = "OK_ATTENTION_NA";
    public const string AnswerYesNo = "YES_NO";
    public const string AnswerText = "TEXT";
    public const string AnswerNumber = "NUMBER";

    /// <summary>
    /// Each array repeats the matching constants, so a newly added constant also needs an entry
    /// here to belong to its group.
    /// </summary>
    public static readonly string[] ChecklistTypes = { PreWork, Qc, Delivery };
    public static readonly string[] AnswerTypes = { AnswerOkAttentionNa, AnswerYesNo, AnswerText, AnswerNumber };
    /// <summary>
    /// These answer codes, outcomes and body types exist only as array literals, with no named
    /// constants.
    /// </summary>
    public static readonly string[] AnswerCodes = { "OK", "ATTENTION", "NA", "YES", "NO" };
    public static readonly string[] OfferModes = { Suggest, ListOnly };
    public static readonly string[] Outcomes = { "PASS", "FAIL" };
    public static readonly string[] BodyTypes =
        { "SALOON", "HATCHBACK", "COUPE", "ESTATE", "CONVERTIBLE", "SUV", "4X4", "PICKUP", "VAN", "BUS", "TRUCK", "MOTORCYCLE", "OTHER" };
}

public record ChecklistSectionInput(string Name, string? NameAr = null);
