/*
 * Bundles one fixed asset's detail: a summary row, codes, edit and delete flags, its event list
 * and a per-period schedule of charge, accumulated depreciation, written-down value and posted
 * state.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// RegisteredCost defaults to 0m, so callers may omit it and pass only the first fifteen arguments.
/// </summary>
public record FixedAssetDetailDto(
    FixedAssetRowDto Asset,
    string NameAr,
    string SerialNo,
    string Notes,
    string BranchCode,
    string SupplierCode,
    decimal OpeningAccumDep,
    decimal RbRate,
    string AssetAccountCode,
    string AccumDepAccountCode,
    string DepExpenseAccountCode,
    bool CanEditTerms,
    bool CanDelete,
    List<AssetEventDto> Events,
    List<AssetScheduleRowDto> Schedule,
    decimal RegisteredCost = 0m);

// ── Schedule row ──────────────────────────────────────────────────────────────
public record AssetScheduleRowDto(
    string  Period,
    int     Index,
    decimal Charge,
    decimal AccumulatedDepreciation,
    decimal WrittenDownValue,
    bool    Posted);
