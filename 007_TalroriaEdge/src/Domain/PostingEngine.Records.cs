/*
 * Nested private records give the engine immutable data shapes that compare by value and are built
 * through positional constructors.
 */
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>
    /// No range is enforced here on the percentages, the rate or the life in months.
    /// </summary>
    private sealed record CategoryRow(
        Guid Id, string Code, Guid AssetAccountId, Guid AccumAccountId,
        Guid ExpenseAccountId, string DefaultMethod, int DefaultLifeMonths,
        decimal DefaultResidualPct, decimal DefaultRbRate);

    /// <summary>
    /// Dates stay unparsed strings, and the nullable ids and FxRate let a charge omit them.
    /// </summary>
    private sealed record ChargeSpec(
        string Key, Guid? TypeId, Guid? AccountId, string Description,
        decimal Amount, Guid? TaxCodeId, string Payer, Guid? SupplierId,
        string SupplierInvoiceNo, string SupplierInvoiceDate, string Date,
        string Currency, decimal? FxRate, Guid? PayModeId, bool Capitalise,
        string Basis, decimal RecoverablePct);

    /// <summary>
    /// Weight and Volume may be null, and record equality compares the two id lists by reference.
    /// </summary>
    private sealed record CapTarget(
        Guid Key, CalcLine Line, Guid ItemId, Guid WarehouseId,
        string CostMethod, decimal Value, decimal BaseQty, decimal? Weight,
        decimal? Volume, bool Direct, IReadOnlyList<Guid> StockLineIds,
        IReadOnlyList<Guid> StockDocIds);
}
