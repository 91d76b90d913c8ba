namespace Talroria.Contracts;

/// <summary>One row of the Fixed Asset Register.</summary>
public record AssetRegisterRowDto(
    Guid AssetId,
    string? Code,
    string? Name,
    string? CategoryCode,
    string? CategoryName,
    string Status,
    string? PurchaseDate,
    string? DepStartDate,
    string Method,
    int LifeMonths,
    string? CostCenterCode,
    string? Location,
    decimal Cost,
    decimal AccumulatedDepreciation,
    decimal WrittenDownValue);

/// <summary>Per-category totals — one row per <c>AssetCategory</c> with
/// ≥1 matching asset.</summary>
public record AssetCategoryTotalDto(
    string CategoryCode,
    string CategoryName,
    int AssetCount,
    decimal Cost,
    decimal AccumulatedDepreciation,
    decimal WrittenDownValue);

/// <summary>Composed Fixed Asset Register report DTO.</summary>
public record FixedAssetRegisterReportDto(
    string AsOf,
    List<AssetRegisterRowDto> Rows,
    List<AssetCategoryTotalDto> Categories,
    decimal TotalCost,
    decimal TotalAccumulatedDepreciation,
    decimal TotalWrittenDownValue,
    List<AssetGlReconRowDto> Reconciliation);
