/*
 * Holds the working types the posting engine uses while costing stock movements. ChargePlan
 * collects charge allocations, charge lines keyed by id, per-line claimed amounts, legs and
 * received groups. ChargeAlloc values are fixed once built, except CogsAmount, which can be filled
 * in later. SettleChunk pairs an OpenSlice with a ReceiptLineState and a quantity, and works out
 * how far the actual value differs from the provisional one.
 */
namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    private sealed record ReceivedGroup(Guid ItemId, Guid WarehouseId, string CostMethod,
        CalcLine Anchor, decimal Amount, decimal Qty, IReadOnlyList<Guid> StockLineIds, IReadOnlyList<Guid> StockDocIds);

    // ---- Charge plan: value construction --------

    private sealed class ChargeAlloc
    {
        public Guid ChargeLineId { get; init; }
        public Guid TargetDocId { get; init; }
        public Guid TargetLineId { get; init; }
        public Guid ItemId { get; init; }
        public Guid WarehouseId { get; init; }
        public Guid? TypeId { get; init; }
        public string Basis { get; init; } = "VALUE";
        public decimal Amount { get; init; }
        /// <summary>
        /// Unlike the other members, CogsAmount has a setter, so it can be changed after the
        /// allocation is created.
        /// </summary>
        public decimal CogsAmount { get; set; }
        public bool Direct { get; init; }
    }

    private sealed class ChargePlan
    {
        public static ChargePlan Empty { get; } = new();
        public List<ChargeAlloc> Allocations { get; } = [];
        public Dictionary<Guid, ChargeLineInfo> Lines { get; } = [];
        public Dictionary<Guid, decimal> ClaimedByLine { get; } = [];
        public List<ChargeLeg> Legs { get; } = [];
        public decimal VatNonRecoverable { get; set; }
        public decimal RcmNonRecoverable { get; set; }
        public Dictionary<Guid, decimal> DirectAlloc { get; } = [];
        public List<ReceivedGroup> Received { get; } = [];
        /// <summary>
        /// A line counts as a charge only when it is a key in Lines; entries in ClaimedByLine or
        /// DirectAlloc alone do not make it one.
        /// </summary>
        public bool IsCharge(Guid lineId) => Lines.ContainsKey(lineId);
    }

    // ---- True-Up Resolver -------------------------------------------------------

    private sealed class TrueUpCtx
    {
        public bool Enabled;
        public string Source = "LAST_PURCHASE";
        public string Settle = "AUTO";
        public string Basis = "MATCHED";
        /// <summary>
        /// The default automatic time is 22:00.
        /// </summary>
        public TimeSpan AutoTime = new TimeSpan(22, 0, 0);
        public bool RequireConfirm;
        public bool AutoEnabled;
        public Dictionary<Guid, string> Groups = []; // item-group id -> "" (Default) | "ON"
        public readonly Dictionary<Guid, (Guid? group, decimal truncate, bool on)> Items = [];
        public Dictionary<Guid, Guid?> GroupParents;
        /// <summary>
        /// Starts as null, which stays distinct from an explicit false.
        /// </summary>
        public bool? LedgerHasRows;
        /// <summary>
        /// True when the setting is Enabled or at least one group is set to "ON"; a group stored as
        /// "" does not count, and Items entries are never checked here.
        /// </summary>
        public bool Any => Enabled || Groups.Values.Any(v => v == "ON");
    }

    // ---- Close stock --------------------------------------------------------------

    private sealed class OpenSlice
    {
        public Guid SaleDocLineId { get; set; }
        public Guid SaleDocId { get; set; }
        public string SaleDocNo { get; set; } = "";
        public DateTime SaleDocDate { get; set; }
        public Guid? SaleBranchId { get; set; }
        public string SaleDocType { get; set; }
        public Guid ItemId { get; set; }
        public Guid WarehouseId { get; set; }
        public Guid? SerialUnitId { get; set; }
        public decimal OpenQty { get; set; }
        public decimal OpenProv { get; set; }
        public decimal ProvRate { get; set; }
        public decimal LineBaseQty { get; set; }
        /// <summary>The sale's calendar day.</summary>
        public DateOnly SaleDate => DateOnly.FromDateTime(SaleDocDate);
        /// <summary>The sale's branch; an unbranched sale reads as Guid.Empty.</summary>
        public Guid BranchId => SaleBranchId ?? Guid.Empty;
        /// <summary>The receipt layer a layer-costed slice is carried on; null when it is not tied to one.</summary>
        public Guid? CarryingBasis { get; set; }
    }

    private sealed record ReceiptLineState(Guid LineId, Guid DocId, string DocNo, DateTime DocDate, Guid ItemId, Guid WarehouseId, string Method,
        decimal Qty, decimal Value, decimal SettledQty, decimal SettledValue, IReadOnlyList<string>? Serials = null)
    {
        public IReadOnlyList<string> SerialNos => Serials ?? Array.Empty<string>();
        public bool HasSerial(string serialNo) => SerialNos.Contains(serialNo, StringComparer.Ordinal);
        /// <summary>The receipt's calendar day.</summary>
        public DateOnly Date => DateOnly.FromDateTime(DocDate);
    }

    private sealed record SettleChunk(OpenSlice Slice, ReceiptLineState Line, decimal Qty, decimal ProvValue, decimal ActualValue)
    {
        /// <summary>
        /// Positive when the actual value is above the provisional one: provisional 100 and actual
        /// 112 give 12, while actual 95 gives -5.
        /// </summary>
        public decimal Delta => ActualValue - ProvValue;
        /// <summary>
        /// Divides the actual value by Qty and rounds it with MoneyMath.Round4. A zero or negative
        /// Qty returns 0 instead of dividing.
        /// </summary>
        public decimal ActualRate => Qty > 0 ? MoneyMath.Round4(ActualValue / Qty) : 0m;
    }
}
