namespace Talroria.Contracts;

// Create/update a fixed asset: master fields plus the depreciation
// schedule snapshot. A null Code creates a new asset.
public record FixedAssetSaveRequest(
    string?  Code            = null,
    string?  Name            = null,
    string?  NameAr          = null,
    string?  CategoryCode    = null,
    string?  BranchCode      = null,
    string?  CostCenterCode  = null,
    string?  Location        = null,
    string?  SerialNo        = null,
    string?  SupplierCode    = null,
    string?  PurchaseDate    = null,
    decimal? Cost            = null,
    decimal? OpeningAccumDep = null,
    decimal? ResidualValue   = null,
    int?     LifeMonths      = null,
    string?  Method          = null,
    decimal? RbRate          = null,
    string?  DepStartDate    = null,
    string?  Notes           = null);
