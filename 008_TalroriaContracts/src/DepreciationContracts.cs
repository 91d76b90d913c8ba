/*
 * Records for a depreciation run: a request and a result listing the posted documents plus a
 * total.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

public record DepreciationRunRequest(
    string? Period = null,
    List<Guid>? AssetIds = null,
    bool? CatchUp = null,
    string? Notes = null);

public record DepreciationPostedDto(
    Guid DocId,
    string DocNo,
    string Period,
    string Date,
    decimal Total,
    int AssetCount);

/// <summary>
/// Nothing here ties Total to the sum of the Posted totals.
/// </summary>
public record DepreciationRunResultDto(
    List<DepreciationPostedDto> Posted,
    decimal Total);
