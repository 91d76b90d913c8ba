/*
 * Query records for two invoice listings; every filter is an optional string that defaults to
 * null.
 */
namespace Talroria.Edge.Api.Garage;

internal sealed record NotInvoicedQuery(
    string? Payer = null, string? Branch = null, string? Q = null, string? AsOf = null);

internal sealed record PendingInvoicesQuery(
    string? Kind = null, string? Party = null, string? Payer = null, string? Branch = null,
    string? Q = null, string? AsOf = null);
