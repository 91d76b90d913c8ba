using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>The garage : Print settings family — THREE families (JobCard /
/// Estimate / Invoice), each its own batch unit on the API (ONE request
/// upserts ALL of a family's view-modes at once) and its own isolated column
/// on GaragePrintSettings, exactly like the Sales family lifted three times.
/// The legality invariants and defaults MIRROR
/// talroria-api/src/...Contracts/Settings/GaragePrintSettings.cs — enforced at
/// the data boundary by the API; this Client just renders / submits and
/// assembles the A4 preview.</summary>
public static class GaragePrintKeys
{
    /// <summary>
    /// This is the settings key under which all three families are read and saved together as one
    /// unit.
    /// </summary>
    public const string SettingKey = "garage.print";

    /// <summary>
    /// These strings are family identifiers. They are not the JSON property names of the DTOs,
    /// which come from the record member names.
    /// </summary>
    public const string JobCard = "jobCard";
    public const string Estimate = "estimate";
    public const string Invoice = "invoice";

    public const string PaperA4 = "A4";
    public const string PaperA5 = "A5";
    /// <summary>
    /// The 80 paper value is the receipt width. PapersOf offers it only to Invoice.
    /// </summary>
    public const string Paper80 = "80";

    /// <summary>
    /// Variants pick the summary or detailed layout. The same value is used as the variant query on
    /// the resolved-template request.
    /// </summary>
    public const string Summary = "summary";
    public const string Detailed = "detailed";

    /// <summary>Per-family FLAGS catalog — 1:1 with GaragePrintShowKeys on
    /// the API (keys must MATCH it 1:1). Every flag is real documented
    /// printed content ONLY: difficultyTime / loanVehicle were CUT (neither
    /// has an authoritative Workshop value); odometer removed in favour of
    /// odometerIn / odometerOut (whose pairing is a cross-field rule);
    /// inspector folded into the one owner of the name — technicians, which
    /// covers the Job's own Inspector seat via
    /// IJobRepository.TechnicianNamesOnAsync (HARVEST anomaly #4 —
    /// documented, not invented). customerTrn joins the ALWAYS-PRINTED
    /// customer block beside name / mobile / address; plate joins vin
    /// inside the vehicle-identity group. itemCodes / uom / discount are
    /// invoice/estimate line controls. QR REMOVED WHOLLY here AND from the
    /// document-template Garage printReservedKeys — the Workshop BUILD
    /// decision 2026-05-24: a reference-boilerplate QR is compliance-
    /// worthless (no payment-grade code exists in the shipped data).
    /// receivedBy covers the existing QC-stamped printed receiver.</summary>
    public const string CheckIn = "checkIn";
    /// <summary>
    /// Flag keys are raw dictionary keys inside Show. A spelling change breaks the match with
    /// stored values, because there is no compile-time link between them.
    /// </summary>
    public const string Promised = "promised";
    public const string CheckOut = "checkOut";
    /// <summary>
    /// OdometerIn and OdometerOut are separate flags. Whether they may be set on their own is
    /// decided by the pairing rule in the catalog summary, not here.
    /// </summary>
    public const string OdometerIn = "odometerIn";
    public const string OdometerOut = "odometerOut";
    public const string Fuel = "fuel";
    public const string Advisor = "advisor";
    public const string Technicians = "technicians";
    public const string Bay = "bay";
    public const string JobNo = "jobNo";
    public const string Insurance = "insurance";
    public const string Vin = "vin";
    public const string Plate = "plate";
    public const string CustomerTrn = "customerTrn";
    public const string Complaints = "complaints";
    public const string Notes = "notes";
    public const string Warranty = "warranty";
    public const string SignatureCustomer = "signatureCustomer";
    public const string SignatureAdvisor = "signatureAdvisor";
    public const string Terms = "terms";
    public const string ItemCodes = "itemCodes";
    public const string Uom = "uom";
    public const string Discount = "discount";
    public const string VatPerLine = "vatPerLine";
    public const string ReceivedBy = "receivedBy";

    /// <summary>
    /// Families lists the three top-level keys of both the GET body and the PUT request. A key
    /// outside this list names no family column.
    /// </summary>
    public static readonly string[] Families = [JobCard, Estimate, Invoice];
    public static readonly string[] Papers = [PaperA4, PaperA5, Paper80];
    public static readonly string[] Variants = [Summary, Detailed];

    /// <summary>Which papers a family may be set to — the Workshop six-piece
    /// law that only an INVOICE has a receipt width: JobCard and Estimate
    /// are A4/A5 ONLY, Invoice gets 80mm on top. 1:1 with
    /// GaragePrintSettings.PapersOf on the API.</summary>
    public static string[] PapersOf(string family) => family == Invoice
        ? [PaperA4, PaperA5, Paper80]
        : [PaperA4, PaperA5];

    /// <summary>
    /// The order of flags follows the summary catalog above PapersOf. Per the DTO summary, each
    /// family's Show map carries exactly these keys, no more and no fewer, so adding or removing a
    /// key here changes the shape every GET row must carry.
    /// </summary>
    public static readonly string[] ShowKeys =
    [
        CheckIn, Promised, CheckOut, OdometerIn, OdometerOut, Fuel,
        Advisor, Technicians, Bay, JobNo, Insurance, Vin, Plate,
        CustomerTrn, Complaints, Notes, Warranty, SignatureCustomer,
        SignatureAdvisor, Terms, ItemCodes, Uom, Discount, VatPerLine,
        ReceivedBy
    ];

    /// <summary>Bilingual Terms text cap (EN plus AR separately) — the two
    /// boilerplate-shaped garage default columns carry this limit
    /// server-side.</summary>
    public const int TermsMax = 300;
}

/// <summary>One GET family row — ALL THREE rows materialise on first GET,
/// missing legacy keys materialise the family's built-in default. Show
/// carries exactly GaragePrintKeys.ShowKeys, no more, no fewer.</summary>
public record GaragePrintFamilyDto(
    string Paper,
    string Variant,
    Dictionary<string, bool> Show,
    string TermsEn,
    string TermsAr);

/// <summary>The garage.print GET body — EXACTLY THREE top-level keys (the
/// SaveGaragePrintSettingsRequest PAIR law mirrored out). No tagging-seat
/// marker, unlike the provider var family: this seed has no default-tagging
/// seat to preserve.</summary>
public record GaragePrintSettingsDto(
    GaragePrintFamilyDto JobCard,
    GaragePrintFamilyDto Estimate,
    GaragePrintFamilyDto Invoice);

/// <summary>A sparse per-family patch — every member nullable, null = keep.
/// Show merges server-side: absent keys keep this family's stored bool.</summary>
public record GaragePrintFamilyPatch(
    string? Paper = null,
    string? Variant = null,
    Dictionary<string, bool>? Show = null,
    string? TermsEn = null,
    string? TermsAr = null);

/// <summary>The garage.print PUT — PAIR_LAW_COLLECTION_REQUEST on the API:
/// EXACTLY the base THREE keys, ATOMIC — one bad view-mode in ONE family
/// rejects ALL (the terms 300 cap included). alerts sits OUTSIDE the seed —
/// SettingsService.EarlyReject one hop out.</summary>
public record SaveGaragePrintSettingsRequest(
    GaragePrintFamilyPatch? JobCard = null,
    GaragePrintFamilyPatch? Estimate = null,
    GaragePrintFamilyPatch? Invoice = null);

/// <summary>One family/view-mode's resolved print pair — 1:1 with the shipped
/// garage PrintResolvedDto. Income shape (the API):
/// GET /print/garage/resolved?family=invoice&amp;variant=detailed, the
/// variant seated as &lt;span data-talroria-var="line-table"&gt;…&lt;/span&gt;
/// inside company.printHeaderHtml, JSON-object Payload BY EVERY PRODUCING
/// PATH, generated:true when the seat is absent.</summary>
public record GaragePrintResolvedDto(
    Guid? TemplateId,
    string? TemplateName,
    string Paper,
    string Variant,
    bool Generated,
    System.Text.Json.JsonElement Layout,
    object? Payload);
