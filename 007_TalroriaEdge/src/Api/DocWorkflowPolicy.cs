using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// The document-flow policy engine and the Document Workflow settings endpoints.
///
/// <para>
/// The engine answers <em>what is this conversion allowed to do right now</em>.
/// </para>
/// </summary>
public static partial class DocWorkflowPolicy
{
    public const bool EngineV2 = true;

    static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>Sources whose documents are not held to the required-source rule.</summary>
    internal static readonly System.Collections.Generic.HashSet<string> ExemptSources =
        new(System.StringComparer.OrdinalIgnoreCase) { "POS", "VAN", "FIELD", "IMPORT", "OPENING" };

    /// <summary>Only these types are pulled from another document. A journal never is.</summary>
    static readonly System.Collections.Generic.HashSet<string> TargetTypes =
        new(System.StringComparer.Ordinal) { "SO", "DN", "PFI", "SI", "SR", "GRN", "PI", "PR" };

    /// <summary>The conversions that consume a source line – the ones the partial rules look at.</summary>
    static readonly System.Collections.Generic.HashSet<string> ConsumingSteps =
        new(System.StringComparer.Ordinal)
        {
            "SQ>SO", "SQ>DN", "SQ>SI", "SO>DN", "SO>SI", "DN>SI", "PO>GRN", "PO>PI", "GRN>PI", "SI>SR", "PI>PR",
        };

    /// <summary>Quotation, order, purchase order, delivery note, goods receipt: the transactional documents a user can close.</summary>
    static readonly System.Collections.Generic.HashSet<string> ClosableTypes =
        new(System.StringComparer.Ordinal) { "SQ", "SO", "PO", "DN", "GRN" };

    /// <summary>
    /// The keys the check rewrites inside doc.extra.wf on every run.
    /// </summary>
    static readonly string[] GateKeys = ["multiOk", "mixedOk", "allowFrom", "exceptions", "reasons"];

    // ------------------------------------------------------------------ policy storage

    /// <summary>
    /// The stored policy, or null when the company has none.
    /// </summary>
    public static async Task<DocFlowPolicyDto?> LoadStoredAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting\r\nWHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = "docflow.policy" }, tx, cancellationToken: ct));
        return Parse(json);
    }

    public static DocFlowPolicyDto? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var parsed = JsonSerializer.Deserialize<DocFlowPolicyDto>(json, JsonOpts) ?? DocFlowPolicyDto.Defaults;
            return parsed.Normalized();
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Steps that never get a multiOk stamp.</summary>
    static bool LegacyMulti(string step) => step is "DN>SI" or "GRN>PI";

    static string N(decimal v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    // ------------------------------------------------------------------ rows and results

    sealed class HeaderRow
    {
        public string DocType { get; init; } = "";
        public string Status { get; init; } = "";
        public string DocNo { get; init; } = "";
        public string DocDate { get; init; } = "";
        public Guid? PartyId { get; init; }
        public string? PartyCode { get; init; }
        public string? PartyType { get; init; }
        public Guid? BranchId { get; init; }
        public string? BranchCode { get; init; }
        public decimal DocDiscount { get; init; }
        public string? Source { get; init; }
    }

    sealed class LineRow
    {
        public Guid LineId { get; init; }
        public int LineNo { get; init; }
        public decimal Qty { get; init; }
        public Guid? UomId { get; init; }
        public decimal Factor { get; init; }
        public decimal Rate { get; init; }
        public decimal DiscPct { get; init; }
        public string[]? SerialNos { get; init; }
        public string? Reason { get; init; }
        public Guid? RefLineId { get; init; }
        public decimal? CurAllowance { get; init; }
        public Guid? SrcLineId { get; init; }
        public decimal? SrcQty { get; init; }
        public decimal? SrcConsumed { get; init; }
        public decimal OwnConsumed { get; init; }
        public Guid? SrcUomId { get; init; }
        public decimal? SrcFactor { get; init; }
        public decimal? SrcRate { get; init; }
        public decimal? SrcDiscPct { get; init; }
        public string[]? SrcSerials { get; init; }
        public Guid? SrcRefLineId { get; init; }
        public Guid? SrcDocId { get; init; }
        public string? SrcDocNo { get; init; }
        public string? SrcDocType { get; init; }
        public string? SrcDate { get; init; }
        public Guid? SrcBranchId { get; init; }
        public Guid? SrcWarehouseId { get; init; }
        public int? SrcTerms { get; init; }
        public Guid? SrcPriceListId { get; init; }
        public Guid? SrcSalesmanId { get; init; }
        public string? SrcLocation { get; init; }
        public decimal? SrcDocDiscount { get; init; }
        public string? SrcValidUntil { get; init; }
        public bool SrcClosed { get; init; }
        public string? SrcStatus { get; init; }
        public string? SrcUpdateStock { get; init; }
    }

    /// <summary>What the check found: blocks, warnings, manager exceptions and the notes kept on the document.</summary>
    sealed class Findings
    {
        public readonly List<SubmitWarningDto> Blocks = new();
        public readonly List<SubmitWarningDto> Warns = new();
        public readonly Dictionary<string, decimal> Exceptions = new(StringComparer.Ordinal);
        public readonly List<string> Reasons = new();

        public void Add(string action, string code, string message, string? kind = null, decimal measure = 0m)
        {
            if (action == "WARN")
            {
                Warns.Add(new SubmitWarningDto(code, "WARN", message));
                return;
            }
            if (action == "APPROVAL" && kind is not null)
            {
                decimal m = Math.Max(Math.Round(measure, 4), 0.01m);
                Exceptions[kind] = Math.Max(Exceptions.GetValueOrDefault(kind), m);
                Reasons.Add(message + " A manager approves this.");
                return;
            }
            Blocks.Add(new SubmitWarningDto(code, "BLOCK", message));
        }

        public void Block(string code, string message)
        {
            Blocks.Add(new SubmitWarningDto(code, "BLOCK", message));
        }
    }

    /// <summary>The wf stamps a check run leaves on the document and its lines.</summary>
    sealed class Stamps
    {
        public bool MixedOk;
        public bool? NoStock;
        public readonly SortedSet<string> MultiOk = new(StringComparer.Ordinal);
        public readonly SortedSet<string> AllowFrom = new(StringComparer.Ordinal);
        public readonly Dictionary<Guid, decimal> Allowances = new();
    }

    sealed class MatchLine
    {
        public Guid Id { get; init; }
        public decimal Qty { get; init; }
        public decimal Factor { get; init; }
        public decimal Rate { get; init; }
        public Guid? RefLineId { get; init; }
        public string DocNo { get; init; } = "";
        public string DocType { get; init; } = "";
    }
}
