/*
 * Declares private data holders nested in the posting engine. Immutable records carry settlement
 * chunks with provisional and actual values, receipt candidates, landed-cost pending rows,
 * over-consumed sale lines, credit-term top-up contributions and adjustment picks. A settable row
 * class and a grouping wrapper complete the set.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using Talroria.Contracts;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    private sealed record ReceiptCandidate(CalcLine Line, Guid ItemId, Guid WarehouseId, string Method, StockMove Move);

    /// <summary>
    /// Keeps a reference to the given sequence, so each enumeration re-runs that sequence rather
    /// than a copy.
    /// </summary>
    private sealed class Grouping : IGrouping<Guid?, OpenSlice>
    {
        private readonly IEnumerable<OpenSlice> _items;
        public Grouping(Guid? key, IEnumerable<OpenSlice> items) { Key = key; _items = items; }
        public Guid? Key { get; }
        public IEnumerator<OpenSlice> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    private sealed record LandedPending(Guid ItemId, Guid WarehouseId,
        IReadOnlyList<Guid> GrnLines, decimal Share, decimal GrnQty, decimal SettledQty);

    private sealed class TrueUpNetRow
    {
        public Guid ItemId { get; set; }
        public Guid WarehouseId { get; set; }
        public Guid SaleDocId { get; set; }
        public Guid SaleLineId { get; set; }
        public Guid? ReceiptDocId { get; set; }
        public Guid? ReceiptLineId { get; set; }
        public Guid? SerialUnitId { get; set; }
        public decimal Qty { get; set; }
        public decimal Prov { get; set; }
        public decimal Actual { get; set; }
        public decimal Effect { get; set; }
        public decimal ProvRate { get; set; }
        /// <summary>
        /// Nullable, unlike ProvRate, so a missing actual rate stays distinct from zero.
        /// </summary>
        public decimal? ActualRate { get; set; }
        public decimal LineBaseQty { get; set; }
    }

    private sealed record OverLine(Guid LineId, Guid DocId, string DocNo, string ItemCode, Guid? Unit,
        decimal Sold, decimal Settled);

    private sealed record CtuContribution(Guid CtuId, string CtuNo, DateTime CtuDate, DateTime At, decimal Qty);

    private sealed partial record AdjustPick(Guid DocId, decimal Amount, string AccountType);
}
