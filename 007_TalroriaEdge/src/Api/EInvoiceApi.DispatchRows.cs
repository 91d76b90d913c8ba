/*
 * Declares the private record shapes used by the e-invoice dispatch and inbound code: a queued
 * document with its XML and attempt count, a row holding only an attempt count, the request sent
 * to a provider, the provider's three-way outcome, and an existing inbound draft.
 */
using System.Data.Common;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Xml;
using Dapper;
using Microsoft.AspNetCore.Http;

namespace Talroria.Edge.Api;

internal static partial class EInvoiceApi
{
    private sealed partial record ArchiveStored;

    /// <summary>
    /// XmlHash is nullable, so a queued row may carry XML without a stored hash.
    /// </summary>
    private sealed record DispatchQueueRow(
        Guid QueueId,
        Guid DocId,
        string DocNo,
        Guid InvoiceUuid,
        string AspCode,
        string IdempotencyKey,
        int Attempts,
        string Xml,
        string? XmlHash);

    private sealed record DispatchLockRow(int Attempts);

    /// <summary>
    /// Unlike the queue row, PayloadHash here is required.
    /// </summary>
    private sealed record AspSubmitRequest(
        Guid QueueId,
        Guid DocId,
        string DocNo,
        Guid InvoiceUuid,
        string AspCode,
        string IdempotencyKey,
        string PayloadHash,
        string Xml);

    /// <summary>
    /// The factories produce three states and never set Accepted and Rejected together: accepted,
    /// rejected, or failed with both flags false and only ErrorText set.
    /// </summary>
    private sealed record AspSubmitResult(
        bool Accepted,
        bool Rejected,
        string? ProviderMessageId,
        string? Message,
        string? ErrorText)
    {
        public static AspSubmitResult AsAccepted(string? providerMessageId, string? message)
            => new(true, false, providerMessageId, message, null);

        public static AspSubmitResult AsRejected(string? providerMessageId, string? errorText)
            => new(false, true, providerMessageId, null, errorText);

        public static AspSubmitResult AsFailed(string? errorText)
            => new(false, false, null, null, errorText);
    }

    private sealed record InboundExisting(
        Guid QueueId,
        Guid DraftDocId,
        string DraftDocNo,
        string? SupplierCode,
        string? SupplierName,
        Guid InvoiceUuid,
        string? InvoiceNo);
}
