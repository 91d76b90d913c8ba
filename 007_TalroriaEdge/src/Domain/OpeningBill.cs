namespace Talroria.Edge.Domain;

/// <summary>Matching for the bills people see. Everything except legacy opening invoices comes from the
/// voucher type alone; legacy opening invoices are JVs tagged with <see cref="Source"/> in their extra data.
/// One source of truth for all the bill queries.</summary>
public static class OpeningBill
{
    /// <summary>Provenance tag on the entries a legacy opening invoice books.</summary>
    public const string Source = "OPENING";

    /// <summary>The row <paramref name="alias"/> is an invoice of the given type or a legacy opening invoice.</summary>
    public static string Match(string alias, string invoiceDocTypeLiteral) =>
        $"({alias}.doc_type = {invoiceDocTypeLiteral} OR ({alias}.doc_type = 'JV' AND {alias}.extra->>'source' = '{Source}'))";
}
