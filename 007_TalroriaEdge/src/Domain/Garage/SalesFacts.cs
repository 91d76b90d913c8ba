namespace Talroria.Edge.Domain.Garage;

/// <summary>Invoice, payment and on-account day groups, plus the number of foreign documents.</summary>
public sealed record SalesFacts(IReadOnlyList<InvoiceDayGroup> Invoices, IReadOnlyList<PaymentDayGroup> Payments,
    IReadOnlyList<OnAccountDay> OnAccount, int ForeignDocuments);
