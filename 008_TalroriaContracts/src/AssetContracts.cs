/*
 * Declares immutable record types for asset documents: a posting request, a posted result, a list
 * row and a reconciliation row.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Every parameter defaults to null, so a request with no arguments is valid.
/// </summary>
public record AssetOpeningPostRequest(List<Guid>? AssetIds = null, string? Date = null, string? Notes = null);

/// <summary>
/// Documents nests this same record type and defaults to null.
/// </summary>
public record AssetDocPostedDto(
    Guid DocId,
    string DocNo,
    string Type,
    string Date,
    decimal Total,
    List<AssetDocPostedDto>? Documents = null);

public record AssetDocRowDto(
    Guid Id,
    string DocNo,
    string Type,
    string Date,
    string Status,
    decimal Total,
    string Period,
    string AssetCode,
    string Notes,
    int AssetCount);

public record AssetGlReconRowDto(
    string AccountCode,
    string AccountName,
    string? Kind,
    decimal RegisterBalance,
    decimal GlBalance,
    decimal Difference);
