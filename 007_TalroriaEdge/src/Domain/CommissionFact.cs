/*
 * Defines an immutable positional record that carries one document fact: its identifiers, dates,
 * return and reversal flags, related codes, and quantity and amount figures.
 */
namespace Talroria.Edge.Domain;
/// <summary>
/// Instances compare by value across every field, and callers may omit PartyCode and SplitJson,
/// which then default to null.
/// </summary>
public sealed record CommissionFact(
    Guid FactId, Guid DocId, Guid? DocLineId, string DocType, string DocNo,
    DateOnly DocDate, DateOnly EventDate, bool IsReturn, bool IsReversal,
    Guid EmployeeId, string EmployeeCode, Guid? BranchId, string BranchCode,
    Guid? ItemId, string ItemCode, Guid? GroupId, string GroupCode, string CategoryCode,
    Guid? BrandId, string BrandCode, Guid? PartyId, decimal Qty, decimal Net,
    decimal GrossProfit, decimal DiscountPct, bool BelowCost, Guid? RefDocId,
    string? PartyCode = null, string? SplitJson = null);
