/*
 * Describes each quotation format as an immutable record and keeps a fixed table of nine of them,
 * numbered 2 through 10. Paper turns one of those records into a PaperFormat. Every format gets
 * the same A4 size and layout numbers, and only the id, the label and the Arabic flag change. For
 * example, the "proposal" entry printed in Arabic gets the id "sq-proposal-arabic" and the label
 * "Detailed Proposal · Arabic".
 */
using System.Collections.Generic;

namespace Talroria.Edge.Printing;

// The quotation formats, numbered as the format modal numbers them, with their
// English and Arabic titles.

/// <summary>One quotation format, numbered as the owner's modal numbers it.</summary>
public sealed record QuoteFormatDef(
    QuoteFormat Kind,
    int         No,
    string      Id,
    string      Label,
    string      TitleEn,
    string      TitleAr,
    string      Summary);

/// <summary>
/// Pairs the static format table with the one mapping from a format to its paper. Neither holds
/// state that changes after type initialisation, so both can be read from any thread.
/// </summary>
public static class QuoteFormats
{
    /// <summary>The paper a format prints on: the page's own size, both directions.</summary>
    public static PaperFormat Paper(QuoteFormatDef q, bool arabic)
        => new(
            "sq-" + q.Id + (arabic ? "-arabic" : ""),
            q.Label + (arabic ? " · Arabic" : ""),
            PaperClass.A4, 210, 10, 190, arabic, PrintStyle.Standard,
            PaperSize.A4, 297);

    /// <summary>
    /// Entries are listed in No order, but nothing checks that No, Id or Kind is unique. English
    /// titles repeat: "QUOTATION" appears on three entries and "PROPOSAL" on two. The three
    /// QUOTATION entries also share one Arabic title. So a title cannot identify a format; look one
    /// up by Kind, No or Id instead.
    /// </summary>
    public static readonly IReadOnlyList<QuoteFormatDef> All =
    [
        new QuoteFormatDef(QuoteFormat.DetailedProposal, 2,
            "proposal",       "Detailed Proposal",      "PROPOSAL",          "عرض فني ومالي",
            "Cover page, introduction, scope, price schedule, terms and signatures."),
        new QuoteFormatDef(QuoteFormat.ServiceAgreement, 3,
            "agreement",      "Supply Agreement / Contract", "SUPPLY AGREEMENT", "اتفاقية توريد",
            "Contract wording naming the seller and the buyer: the goods and prices, delivery, payment and warranty, signatures and stamps of both sides."),
        new QuoteFormatDef(QuoteFormat.OnePage, 4,
            "one-page",       "One-page Proposal",      "PROPOSAL",          "عرض مختصر",
            "A short proposal on one sheet: introduction, scope, prices, terms and signature."),
        new QuoteFormatDef(QuoteFormat.PriceSchedule, 5,
            "price-schedule", "Price Schedule",         "PRICE SCHEDULE",    "جدول الأسعار",
            "The price table and the totals only."),
        new QuoteFormatDef(QuoteFormat.Letter, 6,
            "letter",         "Letter Quotation",       "QUOTATION",         "عرض سعر",
            "A letter on your letterhead: To, Subject, the letter body, the prices and your signature."),
        new QuoteFormatDef(QuoteFormat.LumpSum, 7,
            "lump-sum",       "Lump-sum Quotation",     "QUOTATION",         "عرض سعر",
            "The work line by line without prices; one total for the whole job."),
        new QuoteFormatDef(QuoteFormat.RateCard, 8,
            "rate-card",      "Rate Card",              "RATE CARD",         "جدول أسعار الوحدات",
            "Unit rates per line (unit, rate, VAT % and estimated quantity) without line amounts; the total of the quantities quoted."),
        new QuoteFormatDef(QuoteFormat.Tender, 9,
            "tender",         "Tender Submission",      "TENDER SUBMISSION", "عرض المناقصة",
            "Scope of work and a bill of quantities grouped by item group, with the compliance statement."),
        new QuoteFormatDef(QuoteFormat.Bilingual, 10,
            "bilingual",      "Bilingual Quotation",    "QUOTATION",         "عرض سعر",
            "The proposal texts in English beside Arabic, then the prices."),
    ];
}
