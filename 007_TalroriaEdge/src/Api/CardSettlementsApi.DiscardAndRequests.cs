/*
 * Cancels a draft or matched card settlement and frees its line matches, and declares the request
 * records and Dapper row shapes used by bank-line and chargeback handling. DiscardAsync runs in a
 * fixed order: the entitlement and branch checks, then a per-settlement action lock, then one
 * transaction that cancels the header and clears is_live on its lines, then an audit entry once
 * the commit has succeeded.
 */
using System.Data.Common;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>Settlement: card batches, bank-statement import, and
/// matching. Create a daily card batch, add its transactions (matched to till
/// receipts, net posted down merchant clearing, difference → merchant fees + VAT),
/// or import an acquirer file; confirm/reject bank lines to reconcile the bank
/// feed; carry card chargebacks to the working account then deduct the fee from
/// a bank lodgement.</summary>
public static partial class CardSettlementsApi
{
    public sealed record ImportBankRequest(string BankAccountCode, string Content, string FileName, string Notes);

    /// <summary>
    /// Lists the settlement ids that a bank line is being confirmed against.
    /// </summary>
    public sealed record ConfirmBankLineRequest(List<Guid> SettlementIds);
    /// <summary>
    /// Dapper fills this by matching column names or aliases to property names, so a renamed query
    /// column leaves the property at its default.
    /// </summary>
    private sealed class BankLineRow
    {
        public Guid Id { get; set; }
        public Guid ImportId { get; set; }
        public DateTime? ValueDate { get; set; }
        public DateTime? BookingDate { get; set; }
        public decimal Amount { get; set; }
        public string MatchStatus { get; set; } = "";
        public Guid[] Suggested { get; set; }
        public Guid[] Matched { get; set; }
        public Guid[] ReconIds { get; set; }
        public Guid BankAccountId { get; set; }
        public string? StatementRef { get; set; }
        public string? FileName { get; set; }
        public DateTime? ToDate { get; set; }
    }

    public static async Task<IResult> DiscardAsync(Guid id, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, Microsoft.Extensions.Configuration.IConfiguration cfg,
        IAuditWriter audit, CancellationToken ct)
    {
        // Each guard returns a ready response when it blocks, so nothing runs past a failed check.
        if (Gate(ent) is { } gate) return gate;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } es) return es;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The lock is keyed by the "cardsettle" scope and the settlement id, so two callers can't
        // change the same settlement at once. A null result means another caller holds it.
        await using var held = await ActionLock.TryAcquireAsync(db, "cardsettle", id, ct);
        if (held is null) return ApiErrors.Conflict("CARD_SETTLEMENT_BUSY", "This settlement is being posted or changed by someone else right now.");
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The status and ownership filters sit inside the UPDATE, so the state check and the
        // cancel happen in one statement. A missing, deleted, foreign-company, posted or already
        // cancelled row all give n = 0.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE card_settlement SET status = 'CANCELLED', cancelled_at = now(), cancelled_by = @UserId, cancel_reason = 'Discarded before posting', updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND status IN ('DRAFT','MATCHED') AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId, UserId = userId }, tx, cancellationToken: ct));
        // Returning here disposes the uncommitted transaction, which Npgsql rolls back, so nothing
        // from this call is saved.
        if (n == 0) return ApiErrors.Conflict("SETTLEMENT_STATE", "Only a draft settlement can be discarded. Reverse a posted one instead.");
        // Free the match so the rows can be settled properly.
        await conn.ExecuteAsync(new CommandDefinition("UPDATE card_settlement_line SET is_live = false WHERE settlement_id = @Id",
            new { Id = id }, tx, cancellationToken: ct));
        // The audit entry is written only after the commit, so a failed commit leaves no audit
        // record.
        await tx.CommitAsync(ct);
        await audit.WriteAsync("card.settlement.discarded", "card_settlement", id, null, ct);
        return Results.Ok(new { ok = true });
    }

    public sealed record OpenChargebackRequest(Guid PaymentModeId, Guid? DocPaymentId, decimal? Amount, string ReasonCode, string OpenedOn, string RespondBy, string? Notes);

    public sealed record DeductChargebackRequest(string Source, string Date, string BankAccountCode, Guid? SettlementId, decimal? Fee, decimal? FeeVat);
    public sealed record ResolveChargebackRequest(string Date, string BankAccountCode);

    private sealed partial class CbRow
    {
        public Guid Id { get; set; }
        public string CaseNo { get; set; } = "";
        public string Status { get; set; } = "";
        public Guid PaymentModeId { get; set; }
        public Guid? DocPaymentId { get; set; }
        public Guid? DocId { get; set; }
        public Guid? SettlementId { get; set; }
        public decimal Amount { get; set; }
        public decimal FeeAmount { get; set; }
        public decimal FeeVatAmount { get; set; }
        public string? DeductSource { get; set; }
        public string? BankGlCode { get; set; }
        public DateTime? DeductedOn { get; set; }
        public Guid? DeductDocId { get; set; }
        public Guid? ResolveDocId { get; set; }
    }
}
