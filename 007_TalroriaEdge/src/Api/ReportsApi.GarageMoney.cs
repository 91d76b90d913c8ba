using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{

    /// <summary>SQL expression switching a garage money column to the hidden value when the caller
    /// must not see garage prices (HideGaragePrices=true, bound as @HideGaragePrices).</summary>
    private static string GarageMoney(string expr, string hidden = "NULL") =>
        $"CASE WHEN @HideGaragePrices AND d.doc_type IN ('JC','AWV') THEN {hidden} ELSE {expr} END";
}
