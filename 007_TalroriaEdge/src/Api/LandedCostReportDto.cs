/*
 * Positional records shaping a landed cost report, where each row gives one document line's
 * quantity, values and unit values before and after charges, with its charge breakdown, alongside
 * four report totals.
 */
namespace Talroria.Edge.Api;

public record LandedCostLineDto(Guid DocId, string DocNo, string Date, string SupplierCode, string SupplierName, int LineNo, string ItemCode, string ItemName, decimal Qty, decimal ValueBefore, decimal UnitBefore, decimal Charges, decimal ToCostOfSales, decimal ValueAfter, decimal UnitAfter, List<LandedCostChargeDto> Breakdown);

/// <summary>
/// Each charge names its source document by number, date, supplier name and id.
/// </summary>
public record LandedCostChargeDto(string TypeCode, string TypeName, string Basis, decimal Amount, decimal CostOfSales, string ChargeDocNo, string ChargeDocDate, string ChargeSupplierName, Guid ChargeDocId);

public record LandedCostReportDto(List<LandedCostLineDto> Rows, decimal TotalBefore, decimal TotalCharges, decimal TotalCostOfSales, decimal TotalAfter);
