namespace Talroria.Contracts;

/// <summary>Mirrors web DocConvertResult.</summary>
/// <remarks>
/// AmountsHidden mirrors the posting path (Talroria.Database.AmountsHidden): a cost-gated caller converting
/// a priced source into a priced draft must not be able to walk away with those prices. The server
/// substitutes web doc-convert's BLANK_COST_MARKER for every hidden-amount field of the draft (detail +
/// header), and sets this flag so the UI can say why. Added with the additive-contract versioning switch
/// — an old client simply ignores the new field.
/// </remarks>
public record JobConvertResult(
    Guid DocId,
    string To,
    bool Refreshed,
    int LineCount,
    List<JobConvertSkippedLineDto> Skipped,
    List<JobAdvancePickDto> AdvancesApplied,
    List<JobAdvancePickDto> AdvancesNotApplied,
    bool AmountsHidden,
    // Stage (progress) bills offset against the invoice, like the advances.
    List<JobAdvancePickDto>? StagesApplied = null);

/// <summary>A source lifecycle line carried forward, matching web's arm + state predicate.</summary>
public record JobConvertSkippedLineDto(
    Guid SourceLineId,
    string SourceDocNo,
    int SourceLineNo,
    string? ItemCode,
    int? RevisionNo,
    string State);

/// <summary>One customer advance as web createInvoice subrecord shape; Reason set only when not applied.</summary>
public record JobAdvancePickDto(
    Guid DocId,
    string DocNo,
    string Date,
    decimal? Gross,
    decimal? Amount,
    string? Reason = null);
