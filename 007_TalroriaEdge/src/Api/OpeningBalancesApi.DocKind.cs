/*
 * Names two kinds of opening document, accounts and bill, as a private enum nested in
 * OpeningBalancesApi.
 */
using Dapper;
using Talroria.Contracts;
using Npgsql;

namespace Talroria.Edge.Api;

internal static partial class OpeningBalancesApi
{
    private enum OpeningDocKind
    {
        Accounts,
        Bill,
    }
}
