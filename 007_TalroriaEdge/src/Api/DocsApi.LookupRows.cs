/*
 * Holds the private data shapes used inside DocsApi. The mutable classes have parameterless
 * construction and settable properties, which suits Dapper's by-name column mapping. The
 * positional records and the record struct carry values as immutable groups with value equality.
 * Properties initialised to "" or to a number read that value until assigned. String properties
 * without an initialiser stay null until assigned.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    private sealed partial record ServiceOrderContext;
    /// <summary>
    /// Pairs the two amounts with a nullable IResult. InsurerOwned defaults to false when a caller
    /// omits it.
    /// </summary>
    private sealed record DocDiscounts(decimal Before, decimal After, JsonObject Extra,
        bool WriteColumn = false, decimal? BeforePct = null, IResult? Error = null, bool InsurerOwned = false);
    private sealed class StoredDiscountRow
    {
        /// <summary>
        /// Before and After are non-nullable, so an unassigned amount is 0. The percentages are
        /// nullable, so an absent percentage stays distinct from 0%.
        /// </summary>
        public decimal Before { get; set; }
        public decimal After { get; set; }
        public decimal? BeforePct { get; set; }
        public decimal? AfterPct { get; set; }
        public bool InsurerOwned { get; set; }
    }
    /// <summary>A price list's code + currency.</summary>
    private sealed class PriceListCodeRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Currency { get; set; } = "";
    }
    /// <summary>The prefetched currency settings of a document.</summary>
    private readonly record struct DocCurrencyContext(string Currency, decimal FxRate, int DocDecimals,
        string BaseCurrency, int BaseDecimals)
    {
        /// <summary>
        /// The comparison is OrdinalIgnoreCase, so Currency "usd" against BaseCurrency "USD" gives
        /// true.
        /// </summary>
        public bool IsBaseCurrency =>
            string.Equals(Currency, BaseCurrency, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>A currency's <c>decimals</c> row.</summary>
    private sealed class CurrencyDecimalsRow
    {
        public string Code { get; set; } = "";
        /// <summary>
        /// Reads 2 unless the property is assigned.
        /// </summary>
        public int Decimals { get; set; } = 2;
    }
    /// <summary>
    /// A document's stored <c>(currency, fx_rate)</c>.
    /// </summary>
    private sealed class StoredDocCurrencyRow
    {
        /// <summary>
        /// No initialiser, so this is null until assigned, unlike the "" defaults elsewhere.
        /// </summary>
        public string Currency { get; set; }
        /// <summary>
        /// Starts at 1m, so an unassigned rate is 1 rather than 0.
        /// </summary>
        public decimal FxRate { get; set; } = 1m;
    }
    /// <summary>
        /// A return's original invoice — its doc type, status, currency and header money.
        /// </summary>
    private sealed class ReturnOriginRow
    {
        public string DocType { get; set; } = "";
        public string Status   { get; set; } = "";
        /// <summary>
        /// Null until assigned, while DocType and Status start as "".
        /// </summary>
        public string Currency { get; set; }
        public decimal Gross { get; set; }
        public decimal Discount { get; set; }
    }
    private sealed class PaymentTermRow
    {
        public string Code { get; set; } = "";
        public int Days { get; set; }
    }
    /// <summary>Minimal (id, code) row.</summary>
    private sealed class CodeIdRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
    }
    /// <summary>A child document's surface keys — type, status and branch.</summary>
    private sealed class DocChildSurfaceRow
    {
        public Guid Id { get; set; }
        public string Type { get; set; } = "";
        public string Status { get; set; } = "";
        /// <summary>
        /// Nullable, so a document without a branch reads as null here.
        /// </summary>
        public Guid? BranchId { get; set; }
        public bool IsGarageDoc { get; set; }
    }
    private sealed class DocAttachmentRow
    {
        public Guid Id { get; set; }
        public string Filename { get; set; } = "";
        /// <summary>
        /// Mime, UploadedBy and Kind have no initialiser and can be null. UploadedAt is kept as a
        /// string, not a date type.
        /// </summary>
        public string Mime     { get; set; }
        public long   Size     { get; set; }
        public string UploadedAt { get; set; } = "";
        public string UploadedBy { get; set; }
        public string Kind      { get; set; }
        public Guid?  LineKey   { get; set; }
    }
    private sealed class DocAttachmentFileRow
    {
        public string Filename { get; set; } = "";
        public string Mime { get; set; }
        /// <summary>
        /// Starts as an empty array, so an unassigned file reads as zero bytes rather than null.
        /// </summary>
        public byte[] Bytes { get; set; } = [];
    }
    private sealed class ItemRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string ItemType { get; set; } = "";
        /// <summary>
        /// The base unit is non-nullable, while the sales and purchase units below are nullable ids
        /// with codes that may be null.
        /// </summary>
        public Guid BaseUomId { get; set; }
        public string BaseUomCode { get; set; } = "";
        public Guid? SalesUomId { get; set; }
        public string SalesUomCode { get; set; }
        public Guid? PurchaseUomId { get; set; }
        public string PurchaseUomCode { get; set; }
        public decimal StandardCost { get; set; }
        public Guid VatCodeId { get; set; }
        public string VatCode { get; set; } = "";
        public string VatKind { get; set; } = "";
        public bool TrackSerial { get; set; }
        public Guid? RcmCategoryId { get; set; }
        public decimal TaxRate { get; set; }
        /// <summary>
        /// The three limits and LastAvgCost are nullable, so an absent limit stays distinct from 0.
        /// </summary>
        public decimal? MaxDiscountPct { get; set; }
        public decimal? MinMarginPct { get; set; }
        public decimal? MinSellingPrice { get; set; }
        public decimal? LastAvgCost { get; set; }
    }
}
