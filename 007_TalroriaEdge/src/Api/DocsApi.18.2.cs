/*
 * Declares the private data shapes shared by the document endpoints. These include row classes
 * that hold values read back for documents, items, attachments, currencies and payment terms, and
 * records that carry discount and currency state between steps. None of them has behaviour beyond
 * holding values, apart from one derived currency check. Text and byte properties start as empty
 * rather than null.
 */
using System.Data.Common;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Dapper;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.FileProviders;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Bundles a document's before and after discount amounts, an extra JSON object, a flag for
    /// writing the column, an optional before percentage and an optional IResult; InsurerOwned
    /// defaults to false, so callers may leave it out.
    /// </summary>
    private sealed record DocDiscounts(decimal Before, decimal After,
        System.Text.Json.Nodes.JsonObject Extra, bool WriteColumn,
        decimal? BeforePct, IResult? Error, bool InsurerOwned = false);

    /// <summary>
    /// Stored discount state, with both percentages nullable so an absent percentage stays distinct
    /// from zero.
    /// </summary>
    private sealed class StoredDiscountRow
    {
        public decimal Before { get; set; }
        public decimal After { get; set; }
        public decimal? BeforePct { get; set; }
        public decimal? AfterPct { get; set; }
        public bool InsurerOwned { get; set; }
    }

    private sealed class PriceListCodeRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Currency { get; set; } = "";
    }

    /// <summary>
    /// A readonly record struct, so two contexts with equal fields compare equal; it keeps decimal
    /// places for the document currency and the base currency apart.
    /// </summary>
    private readonly record struct DocCurrencyContext(string Currency, decimal FxRate, int DocDecimals,
        string BaseCurrency, int BaseDecimals)
    {
        /// <summary>
        /// The comparison ignores case, so Currency "eur" with BaseCurrency "EUR" gives true; a
        /// null Currency is never equal to a non-null BaseCurrency.
        /// </summary>
        public bool IsBaseCurrency => string.Equals(Currency, BaseCurrency, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class CurrencyDecimalsRow
    {
        public string Code { get; set; } = "";
        /// <summary>
        /// Stays 2 when no value is assigned.
        /// </summary>
        public int Decimals { get; set; } = 2;
    }

    private sealed class StoredDocCurrencyRow
    {
        public string? Currency { get; set; }
        /// <summary>
        /// Stays 1 when no rate is assigned, while Currency may remain null.
        /// </summary>
        public decimal FxRate { get; set; } = 1;
    }

    private sealed class PaymentTermRow
    {
        public int Days { get; set; }
        public string Code { get; set; } = "";
    }

    private sealed class CodeIdRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
    }

    private sealed class DocChildSurfaceRow
    {
        public Guid Id { get; set; }
        public string Type { get; set; } = "";
        public string Status { get; set; } = "";
        public Guid? BranchId { get; set; }
        public bool IsGarageDoc { get; set; }
    }

    private sealed class DocAttachmentRow
    {
        public Guid Id { get; set; }
        public string Filename { get; set; } = "";
        public string? Mime { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// Held as a string, not a date type, so its format is whatever the value was given as.
        /// </summary>
        public string UploadedAt { get; set; } = "";
        public string? UploadedBy { get; set; }
        public string? Kind { get; set; }
        /// <summary>
        /// Optional link to a single line; null leaves it unset.
        /// </summary>
        public Guid? LineKey { get; set; }
    }

    private sealed class DocAttachmentFileRow
    {
        public string Filename { get; set; } = "";
        public string? Mime { get; set; }
        /// <summary>
        /// Starts as an empty array, so reading it before assignment gives length 0 instead of
        /// null.
        /// </summary>
        public byte[] Bytes { get; set; } = Array.Empty<byte>();
    }

    /// <summary>
    /// An item with its base unit always present, while the sales and purchase units and the
    /// category are nullable and may be absent.
    /// </summary>
    private sealed class ItemRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string ItemType { get; set; } = "";
        public Guid BaseUomId { get; set; }
        public string BaseUomCode { get; set; } = "";
        public Guid? SalesUomId { get; set; }
        public string? SalesUomCode { get; set; }
        public Guid? PurchaseUomId { get; set; }
        public string? PurchaseUomCode { get; set; }
        public decimal StandardCost { get; set; }
        public Guid VatCodeId { get; set; }
        public string VatCode { get; set; } = "";
        public string VatKind { get; set; } = "";
        public bool TrackSerial { get; set; }
        public Guid? RcmCategoryId { get; set; }
        public decimal TaxRate { get; set; }
    }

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
        string Description,
        decimal Rate,
        decimal DiscPct,
        decimal VatAmt,
        decimal LineTotal,
        Guid? DiscountRuleId,
        string Extra,
        string[]? SerialNos = null,
        Guid? RcmCategoryId = null,
        decimal? RcmTaxableValue = null,
        string? RcmStatementEn = null,
        string? RcmStatementAr = null,
        string? BatchNo = null,
        string? ExpiryDate = null,
        Guid? LineKey = null,
        string? LineHash = null);
}
