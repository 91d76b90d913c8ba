/*
 * Immutable invoice-time summary of advances applied, with a shared None value for invoices that
 * have none.
 */
namespace Talroria.Edge.Api;

/// <summary>
/// Typed invoice-time advance summary.
/// </summary>
public sealed record InvoiceAdvanceSummaryDto(
    bool Applied,
    decimal AdvanceNet,
    decimal AdvanceVat,
    decimal BalanceNet,
    decimal GrandTotal,
    string Currency,
    IReadOnlyList<AppliedAdvanceDto> Advances,
    string Text,
    string Refs = "")
{
    /// <summary>
    /// Applied is false, every amount is zero, the strings are empty, and Advances is a zero-length
    /// array rather than null.
    /// </summary>
    public static readonly InvoiceAdvanceSummaryDto None = new(
        false, 0m, 0m, 0m, 0m, "",
        Array.Empty<AppliedAdvanceDto>(), "", "");
}

