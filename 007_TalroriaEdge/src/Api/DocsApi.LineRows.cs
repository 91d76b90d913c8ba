/*
 * Nested private types of the partial DocsApi class that hold the resolved data of the documents
 * endpoint. Item lines and reverse-charge results are immutable positional records. Lookup rows
 * for units, tax rates, reverse-charge categories and branches are mutable classes with settable
 * properties. A prepared inter-account transfer keeps its legs and totals in private readonly
 * fields.
 */
using Microsoft.AspNetCore.Http;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Every parameter after Extra defaults to null, so callers may omit serials, reverse-charge
    /// details, batch, expiry, line key and hash.
    /// </summary>
    private sealed partial record ResolvedItemLine(
        int LineNo,
        ItemRow Item,
        decimal Qty,
        Guid UomId,
        decimal Factor,
        Guid TaxCodeId,
        Guid WarehouseId,
        Guid? RackId,
        Guid? RefLineId,
        string? Description,
        decimal Rate,
        decimal DiscPct,
        decimal VatAmt,
        decimal LineTotal,
        Guid? DiscountRuleId,
        string? Extra,
        string[]? SerialNos = null,
        Guid? RcmCategoryId = null,
        decimal? RcmTaxableValue = null,
        string? RcmStatementEn = null,
        string? RcmStatementAr = null,
        string? BatchNo = null,
        string? ExpiryDate = null,
        Guid? LineKey = null,
        string? LineHash = null);

    private sealed class UomFactorRow
    {
        public Guid Id { get; set; }
        public decimal Factor { get; set; }
    }

    private sealed class TaxRateRow
    {
        public Guid Id { get; set; }
        public decimal Rate { get; set; }
        /// <summary>
        /// Kind defaults to an empty string, so it is not null unless null is assigned to it.
        /// </summary>
        public string Kind { get; set; } = "";
    }

    private sealed class RcmCategoryRow
    {
        public Guid Id { get; set; }
        public string? StatementEn { get; set; }
        public string? StatementAr { get; set; }
        public string Code { get; set; } = "";
    }

    private sealed class BranchRow
    {
        public Guid Id { get; set; }
        public Guid? DefaultWarehouseId { get; set; }
    }

    private sealed partial record PreparedInterAccountTransfer
    {
        /// <summary>
        /// The readonly field fixes only the list reference, so entries can still be added to legs
        /// after construction.
        /// </summary>
        private readonly List<Dictionary<string, object>> legs = new();
        private readonly decimal totalDebit;
        private readonly decimal totalCredit;
        private readonly decimal amount;
        private readonly string? currency;
        private readonly bool isCrossCurrency;
        private readonly string? fromAccount;
        private readonly string? toAccount;
        private readonly string? memo;
    }
}
