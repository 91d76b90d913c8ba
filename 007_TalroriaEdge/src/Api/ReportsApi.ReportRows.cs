/*
 * Turns dynamic query rows into plain column-name-to-value dictionaries, one per row, in input
 * order.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using Dapper;
using Npgsql;
using Microsoft.AspNetCore.Http;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{

    private static List<Dictionary<string, object?>> ReportRows(IEnumerable<dynamic> rows)
    {
        var data = new List<Dictionary<string, object?>>();
        foreach (var row in rows)
        {
            // Each row must implement this dictionary interface, as Dapper's dynamic rows do, or
            // the cast throws.
            IDictionary<string, object?> dict = (IDictionary<string, object?>)row;
            // Copies the row's entries into a new dictionary, so callers get an ordinary
            // Dictionary rather than the row object itself.
            data.Add(dict.ToDictionary(kv => kv.Key, kv => kv.Value));
        }
        return data;
    }
}
