/*
 * Builds payment-means XML elements from a comma-separated mode list, and queues an order's
 * outbound e-invoice. Queueing checks the entitlement, resolves company and user from the request
 * scope, and loads settings on one connection. It returns null when the feature is missing,
 * settings are disabled or invalid, or queueing throws.
 */
using System.Security.Cryptography;
using System.Xml.Linq;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class EInvoiceApi {
    private static IEnumerable<XElement> BuildPaymentMeans(
        string? modes, XNamespace cac, XNamespace cbc
    ) {
        // Modes are trimmed, uppercased and deduplicated; a null or empty list yields one CREDIT
        // entry. Example: " card,CARD, bank" gives CARD then BANK.
        IEnumerable<string> codes = (modes ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(m => m.ToUpperInvariant())
            .Distinct(StringComparer.Ordinal)
            .DefaultIfEmpty("CREDIT");

        foreach (string mode in codes) {
            (string code, string note) = mode switch {
                "CASH" => ("10", "Cash"),
                "CHEQUE" => ("20", "Cheque"),
                "CARD" => ("48", "Bank card"),
                "BANK" => ("30", "Credit transfer"),
                "CREDIT" => ("30", "Credit transfer"),
                "COUPON" => ("ZZZ", "Coupon"),
                "WALLET" => ("ZZZ", "Digital wallet"),
                _ => ("ZZZ", mode),
            };

            // The method is a lazy iterator, so elements are built only when the caller enumerates
            // them.
            yield return new XElement(cac + "PaymentMeans",
                new XElement(cbc + "PaymentMeansCode", code),
                new XElement(cbc + "InstructionNote", note));
        }
    }

    private static async Task<EInvoiceQueueResultDto?> QueueOrderDocumentAsync(
        IEntitlements ent, RequestScope scope, CancellationToken ct,
        NpgsqlDataSource db, Guid id
    ) {
        if (!ent.Has(Feature.EInvoice)) {
            return null;
        }

        Guid cmp = await scope.CompanyIdAsync(ct);
        Guid usr = await scope.UserIdAsync(ct);

        await using NpgsqlConnection cn =
            await db.OpenConnectionAsync(ct);

        EInvoiceSettingsDto settings =
            await LoadSettingsAsync(cn, cmp, ct);
        if (!settings.Enabled || ValidateSettings(settings) != null) {
            return null;
        }

        // Once ct is cancelled, exceptions other than EInvoiceQueueException propagate instead of
        // becoming null.
        try {
            return await QueueOutboundAsync(id, db, cmp, usr, settings, ct);
        } catch (EInvoiceQueueException) {
            // Queueing failures yield no result instead of failing the caller.
            return null;
        } catch (Exception) when (!ct.IsCancellationRequested) {
            // Unexpected failure on the queueing side: leave the order intact.
            return null;
        }
    }

    private interface IAspConnector {
        Task<AspSubmitResult> SubmitAsync(
            AspSubmitRequest request, CancellationToken ct
        );
    }
}
