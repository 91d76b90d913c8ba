namespace Talroria.Contracts;

/// <summary>A row in the asset registry grid + detail header.</summary>
public record FixedAssetRowDto(
    Guid Id, string Code, string Name,
    string CategoryCode, string CategoryName, string CostCenterCode, string? Location,
    string PurchaseDate, string SourceKind, string? SourceDocNo, Guid? SourceDocId,
    string Status,
    decimal Cost, decimal AccumulatedDepreciation, decimal WrittenDownValue, decimal ResidualValue,
    int LifeMonths, string Method, string DepStartDate,
    bool FullyDepreciated, string? SupplierName);
