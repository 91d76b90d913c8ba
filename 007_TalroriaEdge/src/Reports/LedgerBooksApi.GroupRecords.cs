/*
 * Defines the result shapes for ledger group reports: a group-wise view with its crumb path, rows
 * and four totals, and a tree view whose flat rows carry level and parent code.
 */
using Dapper;
using Npgsql;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Talroria.Edge.Reports;

internal static partial class LedgerBooksApi
{
    public sealed partial record Crumb;

    public sealed record GroupWiseResult(
        string From, string To, string Group, string GroupName,
        IReadOnlyList<Crumb> Path,
        IReadOnlyList<GroupRow> Rows,
        decimal Opening, decimal Debit, decimal Credit, decimal Closing);

    /// <summary>
    /// IsGroup marks whether a row is a group or a ledger, and ParentCode links it to its parent
    /// row.
    /// </summary>
    public sealed record GroupTreeRow(string Code, string Name, bool IsGroup, int Level, string ParentCode,
        string Nature, int Children, int Ledgers,
        decimal Opening, decimal Debit, decimal Credit, decimal Closing);

    /// <summary>
    /// Records the filters that shaped the tree, including the date range, branch, zero-row
    /// inclusion and depth limit.
    /// </summary>
    public sealed record GroupTreeResult(
        string From, string To, string Branch, bool IncludeZero, int MaxLevel, int Groups, int LedgerCount,
        IReadOnlyList<GroupTreeRow> Rows,
        decimal Opening, decimal Debit, decimal Credit, decimal Closing);

    internal sealed partial class TreeAcct { public Guid Id { get; set; } }
}
