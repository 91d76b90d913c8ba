/*
 * Declares the private data shapes the e-invoice API uses: an immutable invoice document of a
 * header plus numbered lines, and two classes with settable properties, one for a company's
 * identity and one for a recent document with its queue state.
 */
using Npgsql;
using System.IO.Compression;
using System.Xml.Schema;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class EInvoiceApi
{
    private sealed partial record EInvoiceDocHeader;

    private sealed record EInvoiceLine(
        int LineNo, string? ItemCode, string Description,
        decimal Qty, string UnitCode, decimal Rate, decimal VatAmt,
        decimal LineTotal, string TaxCategoryCode, decimal TaxRate);

    /// <summary>
    /// Lines is a List, so record equality compares the list reference, not its items.
    /// </summary>
    private sealed record EInvoiceDoc(EInvoiceDocHeader Header, List<EInvoiceLine> Lines);

    private sealed class CompanyIdentityRow
    {
        /// <summary>
        /// Name starts as an empty string rather than null, unlike the other identity fields.
        /// </summary>
        public string Name { get; set; } = "";
        public string? LegalName { get; set; }
        public string? Trn { get; set; }
        public string? Tin { get; set; }
        public string? EmirateCode { get; set; }
        public string? Address { get; set; }
        public string? PeppolParticipantId { get; set; }
        public string? EndpointSchemeId { get; set; }
    }

    private sealed class RecentDocRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public string DocDate { get; set; } = "";
        /// <summary>
        /// Currency is AED unless set, and DocDate is held as text, not a date type.
        /// </summary>
        public string Currency { get; set; } = "AED";
        public string? Party { get; set; }
        public decimal Total { get; set; }
        public Guid? QueueId { get; set; }
        public string? QueueStatus { get; set; }
        public string? ErrorText { get; set; }
        public string? PartyType { get; set; }
        public string? GarageType { get; set; }
    }
}
