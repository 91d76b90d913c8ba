using Talroria.Contracts;

namespace Talroria.Edge.Api;

// Row shapes of the card-settlement queries, written from the SQL that fills them
// (PoolAsync, ClearingTiesSql) and from the day-end checks that build them.
public static partial class CardSettlementsApi
{
    /// <summary>One unsettled card payment of PoolAsync; IsFcy and Booked are set after the read.</summary>
    internal sealed class PoolRow
    {
        public Guid PaymentId { get; set; }
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public DateTime DocDate { get; set; }
        public string? RefNo { get; set; }
        public decimal PayAmount { get; set; }
        public decimal FxRate { get; set; }
        public string Currency { get; set; } = "";
        public Guid? BranchId { get; set; }
        public string? PartyName { get; set; }
        public Guid ModeId { get; set; }
        public bool IsFcy { get; set; }
        public decimal Booked { get; set; }
        public DateOnly Date => DateOnly.FromDateTime(DocDate);
    }

    /// <summary>One payment mode's clearing tie (ClearingTiesSql).</summary>
    internal sealed class ClearingRow
    {
        public string ModeCode { get; set; } = "";
        public string ClearingAccountCode { get; set; } = "";
        public decimal GlBalance { get; set; }
        public decimal LegacyBalance { get; set; }
        public decimal Unsettled { get; set; }
        /// <summary>Clearing balance since the cutover less the card sales not yet settled.</summary>
        public decimal Difference => GlBalance - Unsettled;
    }

    /// <summary>A day-end check row: a zero count reports OK whatever severity is given.</summary>
    private static DayEndCheckDto CheckRow(string key, string title, int count, string source,
        string okText, string issueText, string severity, string? link) =>
        new(key, title, count == 0 ? "OK" : severity, count, count == 0 ? okText : issueText, link);
}

// Request bodies of the create and import routes, written from the handlers that read them
// (CardSettlementsApi.Create.cs Create, CardSettlementsApi.StatementImport.cs ImportAsync).
public static partial class CardSettlementsApi
{
    public sealed record QuickSettleRequest(
        Guid PaymentModeId, List<Guid>? PaymentIds, string? StatementDate, string? ValueDate,
        string? PeriodFrom, string? PeriodTo, string? StatementRef, string? AcquirerInvoiceNo, string? Notes,
        decimal? StatementGross, decimal? StatementRefund, decimal Fee, decimal FeeVat,
        decimal Chargeback, decimal OtherDeduction, decimal Net, string? DifferenceReason, string? VarianceReason);

    public sealed record ImportBody(
        Guid PaymentModeId, string? Csv, string? FileName, string? StatementDate, string? ValueDate,
        string? StatementRef, string? AcquirerInvoiceNo, string? Notes);
}
