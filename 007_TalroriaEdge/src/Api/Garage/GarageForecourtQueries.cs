/*
 * Declares two immutable query records whose filters are all optional strings that default to
 * null, so any parameter left out stays null.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

internal sealed record SupplementQuery(string? From = null, string? To = null, string? Payer = null, string? Branch = null,
    string? Q = null, string? IncludeAll = null, string? AsOf = null);

internal sealed record ServiceDueQuery(string? WithinDays = null, string? NotSeenDays = null, string? KmWindow = null,
    string? Q = null, string? Branch = null, string? AsOf = null);
