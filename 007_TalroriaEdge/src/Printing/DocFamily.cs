/*
 * Enum of document families, numbered from zero in the order listed.
 */
namespace Talroria.Edge.Printing;

public enum DocFamily
{
    Sales,
    Purchase,
    Voucher,
    Journal,
    StockMove,
    // Appended (the callers name them): tax documents, report prints and plain transaction slips.
    Tax,
    Report,
    Transaction,
    // Also named by the built-in layouts (TemplateFactory, StandardLayout, SelmetixLayout); no profile in
    // DocProfiles carries them, so those branches stay for templates built elsewhere.
    Estimate,
    JobCard,
    Invoice,
    Statement,
    Stock,
    Commercial,
    Order,
    Si,
    Pi,
    Accounting,
    Inventory,
}
