/*
 * Immutable record carrying a versioned snapshot: company data plus read-only lists of items,
 * barcodes, rates, customers, tax codes, payment modes and stock.
 */
namespace Talroria.Contracts;

public record VanPack(long Version, bool Full, string GeneratedAt, VanPackCompany Company, IReadOnlyList<VanPackItem> Items, IReadOnlyList<VanPackBarcode> Barcodes, IReadOnlyList<VanPackRate> Rates, IReadOnlyList<VanPackCustomer> Customers, IReadOnlyList<VanPackTax> TaxCodes, IReadOnlyList<VanPackPayMode> PaymentModes, IReadOnlyList<VanPackStock> Stock);
