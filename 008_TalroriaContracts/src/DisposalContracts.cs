/*
 * Records for an asset disposal: a preview of its amounts and a request with all-optional fields.
 */
using System;

namespace Talroria.Contracts;

public record DisposalPreviewDto(
    Guid AssetId,
    string AssetCode,
    string AssetName,
    string Date,
    decimal Cost,
    decimal AccumulatedDepreciation,
    decimal WrittenDownValue,
    decimal NetProceeds,
    decimal Vat,
    decimal GrossReceived,
    decimal GainLoss,
    string TaxCode);

/// <summary>
/// Nullable defaults let callers send any subset of these fields.
/// </summary>
public record AssetDisposalRequest(
    string? Date = null,
    decimal? Proceeds = null,
    string? TaxCode = null,
    string? ReceiveAccountCode = null,
    string? PartyCode = null,
    string? Notes = null,
    bool? OnCredit = null);
