using System;
using System.Text.Json.Serialization;

#pragma warning disable CS1591

namespace Talroria.Contracts
{
    // The BackOffice "Pay a stage" API. Client + server
    // agree on the wire shape from this file; the client never computes a
    // payment itself. NativeAOT-safe shapes.

    /// <summary>
    /// POST /api/Jobs/{id}/Stages/{stageNo}/Bill (and its /{stageNo}/preview
    /// GET sibling, which reads the same body shape). Exactly one of Percent /
    /// Amount must be set — never both. Date/Note are the "how do I
    /// record it" knobs; preview NEVER writes.
    /// </summary>
    public record JobStageRequest(
        [property: JsonPropertyName("percent")] decimal? Percent = null,
        [property: JsonPropertyName("amount")] decimal? Amount = null,
        [property: JsonPropertyName("date")] string? Date = null,
        [property: JsonPropertyName("note")] string? Note = null,
        [property: JsonPropertyName("preview")] bool Preview = false);

    /// <summary>
    /// The breakdown for one stage, shared by preview and apply.
    /// <see cref="TakesRemainder"/>,
    /// <see cref="BilledGrossAfter"/>, <see cref="RemainingNetAfter"/> are the
    /// "already billed whole" math a percent can't silently be mis-read as.
    /// <see cref="AmountsHidden"/> true means the remaining amount
    /// could not be safely obtained from Expert — UI renders "—",
    /// never a stale guessed number.
    /// </summary>
    public record JobStageResult(
        [property: JsonPropertyName("docId")] Guid? DocId,
        [property: JsonPropertyName("stageNo")] int StageNo,
        [property: JsonPropertyName("percent")] decimal Percent,
        [property: JsonPropertyName("net")] decimal? Net,
        [property: JsonPropertyName("vat")] decimal? Vat,
        [property: JsonPropertyName("gross")] decimal? Gross,
        [property: JsonPropertyName("takesRemainder")] bool TakesRemainder,
        [property: JsonPropertyName("billedGrossAfter")] decimal? BilledGrossAfter,
        [property: JsonPropertyName("remainingNetAfter")] decimal? RemainingNetAfter,
        [property: JsonPropertyName("amountsHidden")] bool AmountsHidden);

    /// <summary>
    /// GET /api/Jobs/{id} enrichment — one row per DB BilledStage Doc
    /// named in docs[], already cross-referenced with Expert's live doc status
    /// and PaymentDetail clearing state. DocNo is deliberately the ERP Doc No
    /// (an EDO string); Talroria's own <c>document_ref</c> Guid is never exposed
    /// here. <see cref="Live"/> false means the ERP doc is missing (GetDoc
    /// threw) or cancelled — such a stage never blocks a repeat bill.
    /// </summary>
    public record JobStageDto(
        [property: JsonPropertyName("docId")] Guid DocId,
        [property: JsonPropertyName("docNo")] string? DocNo,
        [property: JsonPropertyName("date")] string? Date,
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("stageNo")] int StageNo,
        [property: JsonPropertyName("percent")] decimal Percent,
        [property: JsonPropertyName("net")] decimal? Net,
        [property: JsonPropertyName("vat")] decimal? Vat,
        [property: JsonPropertyName("gross")] decimal? Gross,
        [property: JsonPropertyName("live")] bool Live,
        [property: JsonPropertyName("creditNoteId")] Guid? CreditNoteId,
        [property: JsonPropertyName("creditNoteNo")] string? CreditNoteNo,
        [property: JsonPropertyName("applied")] decimal? Applied,
        [property: JsonPropertyName("outstanding")] decimal? Outstanding,
        [property: JsonPropertyName("canCredit")] bool CanCredit,
        // Echoed straight from Doc.Notes — the "second half of
        // the name" (e.g. "€2.120,00 + 19 % VAT") the UI needs in the journey
        // card. Written by the bill flow, not by an
        // existing screen.
        [property: JsonPropertyName("note")] string? Note,
        // The live remaining credit left against
        // this bill (GetRemainCreditOfBilledDoc). Only ever set on a STORNO
        // (Credit/Cancel) row — the "there's something left to give back"
        // honest-positive signal. Null on any other row, and null when the
        // ERP-side lookup failed (degrade, never fabricate — never
        // present a guessed number).
        [property: JsonPropertyName("creditLeft")] decimal? CreditLeft = null,
        // Genuinely new — FALSE in BOTH branches
        // of the old "gutschrift == null" fallback (which is what rendered the
        // unconditional hollow "Give back" ring). True only on a Live,
        // Outstanding>0 bill whose CreditNoteId resolves to a live (non-
        // deleted, non-cancelled) Credit/Cancel credit.
        [property: JsonPropertyName("canGiveBack")] bool CanGiveBack = false);
}
