/*
 * Two immutable records carry optional string filters, each null unless the caller sets it.
 */
namespace Talroria.Edge.Api.Garage;

internal sealed record QuickInvoicesQuery(string? From = null, string? To = null, string? Status = null, string? Party = null, string? Branch = null, string? Q = null, string? AsOf = null);
/// <summary>
/// Same filters as the invoice query, without Status and Party.
/// </summary>
internal sealed record ReleasedBalanceQuery(string? From = null, string? To = null, string? Branch = null, string? Q = null, string? AsOf = null);
