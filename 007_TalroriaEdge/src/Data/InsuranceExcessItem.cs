namespace Talroria.Edge.Data;

/// <summary>
/// The garage's dedicated Insurance excess item, resolved: its id and code (what a repair SERVICE line stores in <c>item_code</c>) plus its own VAT code and rate.
/// </summary>
public sealed record InsuranceExcessItem(Guid ItemId, string ItemCode, Guid TaxCodeId, string TaxCode, decimal TaxRate);
