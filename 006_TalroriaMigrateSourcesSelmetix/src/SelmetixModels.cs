/*
 * Immutable positional records carrying product, unit, unit-conversion and company data; records
 * compare by value, so two rows with equal fields are equal.
 */
namespace Talroria.Migrate.Sources.Selmetix;

public sealed record ProductRow(
    long Id, string Code, string Name, string? ArabicName,
    long UnitId, long TaxId, decimal PurchaseRate, decimal SalesRate,
    string Type, string? HsCode, decimal MinimumStock, decimal MaximumStock,
    decimal ReorderLevel, bool AllowBatch, bool IsActive);

public sealed record UnitRow(long Id, string Name, int Decimals);
public sealed record UnitConversionRow(long ProductId, long UnitId, decimal Rate);
/// <summary>
/// Every company field is nullable, so any may be absent.
/// </summary>
public sealed record CompanyRow(
    string? Name, string? Address, string? Trn, string? Phone, string? Email, DateTime? BooksBegin);
