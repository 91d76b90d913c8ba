/*
 * Registers the card fee, card settlement, bank-statement import and chargeback endpoints on the
 * given route builder, and holds the chargeback reverse and cancel handlers. Both handlers pass
 * the card settlement feature gate and the branch edge guard, take company and user from the
 * request scope, load the case for that company and check its status. They then update the
 * card_chargeback row, appending a note, write an audit entry and return the case as JSON.
 * Reversal also holds a per-case action lock and cancels the journal of the step being undone,
 * after checking whether the books are locked for that journal's date.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using SkiaSharp;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Merchant card fees, card settlements, card bank-statement imports and chargeback cases.
/// </summary>
public static partial class CardSettlementsApi
{
    /// <summary>
    /// Paths are relative to the builder passed in. The :guid constraint keeps literal segments
    /// such as "status", "unsettled" or "payments" from being read as ids.
    /// </summary>
    public static void MapTalroriaCardSettlements(this IEndpointRouteBuilder api)
    {
        api.MapGet("card-fees/settings", GetSettingsAsync);
        api.MapPut("card-fees/settings", SaveSettingsAsync);
        api.MapPost("card-fees/standard-accounts", CreateStandardAccountsAsync);
        api.MapPost("card-fees/month-end-accrual", AccrueMonth);

        api.MapGet("card-settlements/status", StatusAsync);
        api.MapGet("card-settlements/unsettled", UnsettledAsync);

        api.MapGet("card-settlements/csv-template", CsvTemplate);
        api.MapGet("card-settlements/reports/ageing", AgeingReportAsync);
        api.MapGet("card-settlements/reports/fees", FeesReportAsync);
        api.MapGet("card-settlements/reports/variance", VarianceReportAsync);
        api.MapGet("card-settlements/reports/clearing", ClearingReportAsync);
        api.MapGet("card-settlements/reports/chargebacks", ChargebackReportAsync);

        api.MapGet("card-chargebacks", ListChargebacksAsync);
        api.MapGet("card-chargebacks/payments", ChargebackPaymentsAsync);
        api.MapPost("card-chargebacks", OpenAsync);
        api.MapPost("card-chargebacks/{id:guid}/deduct", DeductChargebackAsync);
        api.MapPost("card-chargebacks/{id:guid}/win", WinChargebackAsync);
        api.MapPost("card-chargebacks/{id:guid}/lose", LoseChargebackAsync);
        // Undo a deduction or a resolution made in error - the journal is cancelled and remains,
        // and the case goes back a step.
        api.MapPost("card-chargebacks/{id:guid}/reverse", ReverseChargebackAsync);
        // Cancelling an open case logged in error - distinct from losing, which is a real cost.
        api.MapPost("card-chargebacks/{id:guid}/cancel", CancelChargebackAsync);

        api.MapGet("card-bank/imports", ListBankImportsAsync);
        api.MapGet("card-bank/imports/{id:guid}", GetBankImportAsync);
        api.MapPost("card-bank/imports", ImportBankStatementAsync);
        api.MapPost("card-bank/imports/{id:guid}/discard", DiscardBankImportAsync);
        api.MapPost("card-bank/lines/{lineId:guid}/confirm", ConfirmBankLineAsync);
        api.MapPost("card-bank/lines/{lineId:guid}/unmatch", UnmatchBankLineAsync);
        api.MapPost("card-bank/lines/{lineId:guid}/ignore", IgnoreBankLineAsync);

        api.MapGet("card-settlements", ListAsync);
        api.MapGet("card-settlements/{id:guid}", GetOneAsync);
        api.MapPost("card-settlements", Create);
        api.MapPost("card-settlements/import", ImportAsync);
        api.MapPut("card-settlements/{id:guid}", UpdateHeaderAsync);
        api.MapPost("card-settlements/{id:guid}/lines/{lineId:guid}/match", MatchLineAsync);
        api.MapPost("card-settlements/{id:guid}/lines/{lineId:guid}/unmatch", UnmatchLineAsync);
        api.MapPost("card-settlements/{id:guid}/accept-suggestions", AcceptSuggestionsAsync);
        api.MapPost("card-settlements/{id:guid}/post", PostAsync);
        api.MapPost("card-settlements/{id:guid}/reverse", ReverseAsync);
        api.MapPost("card-settlements/{id:guid}/discard", DiscardAsync);
    }

    /// <summary>
    /// Callers return any non-null result at once and carry on when it is null.
    /// </summary>
    private static IResult? Gate(Talroria.Contracts.IEntitlements ent) =>
        ApiErrors.FeatureGate(ent, Feature.CardSettlement);

    /// <summary>
    /// A null or empty string becomes the literal null, so the response body is still valid JSON.
    /// </summary>
    private static IResult Json(string? json) =>
        Results.Content(string.IsNullOrEmpty(json) ? "null" : json, "application/json");

    private static IResult NotEnabled() =>
        ApiErrors.Conflict("CARD_SETTLEMENT_OFF", "Card settlement is not switched on. Turn it on in Settings > Payment Modes > Merchant fees.");

    // ------------------------------------------------- chargebacks

    public static async Task<IResult> ReverseChargebackAsync(Guid id, ReasonRequest req, Talroria.Contracts.IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, Microsoft.Extensions.Configuration.IConfiguration cfg, IAuditWriter audit, IPostingEngine posting, CancellationToken ct)
    {
        if (Gate(ent) is { } g) return g;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } lg) return lg;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var reason = Blank(req?.Reason);
        // A missing request body or a missing reason stops here, because the reason goes into both
        // the case notes and the audit entry.
        if (reason is null) return ApiErrors.Validation("Say why the last step is being reversed.");

        // The lock is keyed by "cardchargeback" and the case id. A null result means another
        // request holds it, so the handler returns a busy conflict instead of waiting. The lock is
        // released when the handler exits.
        await using var held = await ActionLock.TryAcquireAsync(db, "cardchargeback", id, ct);
        if (held is null)
            return ApiErrors.Conflict("CARD_SETTLEMENT_BUSY", "This case is being changed by someone else right now.");

        await using var conn = await db.OpenConnectionAsync(ct);
        var (cb, err) = await LoadCaseAsync(conn, companyId, id, ct);
        if (err is not null) return err;
        if (cb.Status is not ("DEDUCTED" or "WON" or "LOST"))
            return ApiErrors.Conflict("CHARGEBACK_STATE", "Only a deducted, won or lost case has a step to reverse.");

        // The journal of the step being undone, and the state the case goes back to.
        var stepDocId = cb.Status == "DEDUCTED" ? cb.DeductDocId : cb.ResolveDocId;
        // Worked cases: a DEDUCTED case undoes DeductDocId and goes to OPEN. A WON or LOST case
        // with a deduction undoes ResolveDocId and goes to DEDUCTED. A WON or LOST case without a
        // deduction goes straight to OPEN.
        var back = cb.Status == "DEDUCTED" ? "OPEN" : (cb.DeductDocId is null ? "OPEN" : "DEDUCTED");

        // If the step has no journal, or its journal is already cancelled, only the case row
        // changes. A retry after a failed row update therefore does not try to cancel the journal
        // twice.
        if (stepDocId is { } jv && !await SystemJournal.IsCancelledAsync(conn, jv, ct))
        {
            // The books lock is checked against the journal's own document date, not today's date.
            var docDate = await conn.ExecuteScalarAsync<DateTime>(new CommandDefinition(
                "SELECT doc_date FROM doc WHERE id = @Id", new { Id = jv }, cancellationToken: ct));
            var books = await SystemJournal.BooksLockMessageAsync(conn, companyId, DateOnly.FromDateTime(docDate), ct);
            if (books is not null) return ApiErrors.Conflict("BOOKS_LOCKED", books);

            try
            {
                await posting.CancelAsync(jv, userId, ct);
            }
            catch (TalroriaPostingException e)
            {
                // A posting failure returns before the case row is touched, so the case keeps its
                // current status.
                return ApiErrors.FromPosting(e);
            }
        }

        if (cb.Status == "DEDUCTED")
        {
            // Undoing a deduction also drops the settlement link and sets the fee and fee VAT back
            // to zero. COALESCE means a null notes value becomes just the new text, while "x"
            // becomes "x | Reversed: reason".
            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE card_chargeback SET status = 'OPEN', deduct_source = NULL, deducted_on = NULL, deduct_doc_id = NULL, settlement_id = NULL, fee_amount = 0, fee_vat_amount = 0,
  notes = COALESCE(notes || ' | ', '') || @R, updated_by = @U WHERE id = @Id",
                new { Id = id, R = "Reversed: " + reason, U = userId }, cancellationToken: ct));
        }
        else
        {
            // Undoing a resolution leaves the deduction fields untouched, so a case sent back to
            // DEDUCTED still holds its deduction journal.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE card_chargeback SET status = @St, resolved_on = NULL, resolve_doc_id = NULL, notes = COALESCE(notes || ' | ', '') || @R, updated_by = @U WHERE id = @Id",
                new { Id = id, St = back, R = "Reversed: " + reason, U = userId }, cancellationToken: ct));
        }

        // From records the status before the reversal and To records the status it was moved back
        // to.
        await audit.WriteAsync("card.chargeback.reversed", "card_chargeback", id,
            new { cb.CaseNo, From = cb.Status, To = back, Reason = reason }, ct);
        return await CaseJsonAsync(conn, companyId, id, ct);
    }

    public static async Task<IResult> CancelChargebackAsync(Guid id, ReasonRequest req, Talroria.Contracts.IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, Microsoft.Extensions.Configuration.IConfiguration cfg, IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } g) return g;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } lg) return lg;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var (cb, err) = await LoadCaseAsync(conn, companyId, id, ct);
        if (err is not null) return err;
        // No action lock is taken here. The status = 'OPEN' condition in the update below guards
        // against a change made between this check and the write.
        if (cb.Status != "OPEN")
            return ApiErrors.Conflict("CHARGEBACK_STATE", "Only an open case can be cancelled.");

        var changed = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE card_chargeback SET status = 'CANCELLED', notes = COALESCE(notes || ' | ', '') || @R, updated_by = @U WHERE id = @Id AND status = 'OPEN'",
            new { Id = id, R = "Cancelled: " + (Blank(req?.Reason) ?? "no reason"), U = userId }, cancellationToken: ct));

        // A count of zero means another request moved the case first. In that case no audit is
        // written, but the case's current state is still returned.
        if (changed > 0)
            await audit.WriteAsync("card.chargeback.cancelled", "card_chargeback", id, new { cb.CaseNo }, ct);
        return await CaseJsonAsync(conn, companyId, id, ct);
    }
}
