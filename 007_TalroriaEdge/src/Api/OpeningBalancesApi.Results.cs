/*
 * Declares the data shapes that the opening-balance code exchanges and reads. The public records
 * cover planned changes, plan results and item-opening requests. The private row classes have
 * settable properties with defaults, which suits Dapper's name-based mapping of Npgsql query
 * columns. Stored item openings split into a document row tied to one warehouse and line rows that
 * point back to it through DocId.
 */
namespace Talroria.Edge.Api;

internal static partial class OpeningBalancesApi
{
    public sealed partial record OpeningPostResult
    {
    }

    /// <summary>
    /// Before and After are nullable, so a change may leave either side empty. Blockers must always
    /// be passed, while Warnings defaults to null when omitted.
    /// </summary>
    public sealed record OpeningChange(
        string Kind,
        string Key,
        string Label,
        string Action,
        decimal? Before,
        decimal? After,
        string? DocNo,
        Guid? DocId,
        List<string> Blockers,
        List<string>? Warnings = null);

    /// <summary>
    /// CanApply is stored rather than derived from the changes' Blockers, so whoever builds a
    /// result must keep the two consistent.
    /// </summary>
    public sealed record OpeningPlanResult(
        string? FiscalYear,
        bool Preview,
        bool CanApply,
        List<OpeningChange> Changes,
        List<OpeningPostItem> Items);

    /// <summary>
    /// The empty-string defaults remain only when a query does not select that column.
    /// </summary>
    private sealed class AccountRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string AccountType { get; set; } = "";
        public bool IsGroup { get; set; }
        public bool IsActive { get; set; }
    }

    private sealed class PartyLookupRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public int CreditDays { get; set; }
        public bool IsActive { get; set; }
    }

    private sealed class BillRow
    {
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string? Ref { get; set; }
        public string? BillDate { get; set; }
        public string? DueDate { get; set; }
        public decimal Amount { get; set; }
        public decimal Settled { get; set; }
        public string Status { get; set; } = "";
        public string PartyCode { get; set; } = "";
        public string PartyName { get; set; } = "";
        public string PartyKind { get; set; } = "";
        public string Currency { get; set; } = "";
        public string ControlAccount { get; set; } = "";
        /// <summary>
        /// FxRate starts at 1m, a neutral multiplier, if the query supplies no rate column.
        /// </summary>
        public decimal FxRate { get; set; } = 1m;
        public decimal AmountDoc { get; set; }
        public string Narration { get; set; } = "";
    }

    /// <summary>
    /// Only WarehouseCode and Qty are required. ExpiryDate is kept as text, so turning it into a
    /// date is left to the code that reads it.
    /// </summary>
    public sealed record ItemOpeningRowRequest(
        string WarehouseCode,
        decimal Qty,
        string? UomCode = null,
        decimal? Rate = null,
        string? BatchNo = null,
        string? ExpiryDate = null,
        List<string>? SerialNos = null);

    /// <summary>
    /// Every member defaults to null, so a request can omit any of them, including Rows and
    /// Preview.
    /// </summary>
    public sealed record ItemOpeningRequest(
        List<ItemOpeningRowRequest>? Rows = null,
        string? AsOf = null,
        string? FiscalYear = null,
        bool? Preview = null);

    private sealed class ItemOpeningDocRow
    {
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string DocDate { get; set; } = "";
        public string Status { get; set; } = "";
        public string DocType { get; set; } = "";
        public Guid WarehouseId { get; set; }
        public string WarehouseCode { get; set; } = "";
        public string? ClaimKey { get; set; }
    }

    /// <summary>
    /// Lines join to their document by DocId. Npgsql maps a PostgreSQL text array column onto
    /// SerialNos.
    /// </summary>
    private sealed class ItemOpeningLineRow
    {
        public Guid DocId { get; set; }
        public string ItemCode { get; set; } = "";
        public decimal Qty { get; set; }
        public string? UomCode { get; set; }
        public decimal Factor { get; set; }
        public decimal Rate { get; set; }
        public string? BatchNo { get; set; }
        public string? ExpiryDate { get; set; }
        public string[]? SerialNos { get; set; }
    }
}
