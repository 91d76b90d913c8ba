using System.Security.Cryptography;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Text.Json;
using Dapper;
using Konscious.Security.Cryptography;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Talroria.Edge.Domain;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;
using ZXing;
using ZXing.QrCode;
using SkiaSharp;
using Microsoft.AspNetCore.Cors.Infrastructure;
#pragma warning disable CA1416 // Windows-only deployment
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json.Serialization;
using Microsoft.Extensions.FileProviders;
using Npgsql.NameTranslation;

namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    /// <summary>Updates a contract in place: its identity and the entries already written against it stay;
    /// its services are rewritten from the date the changes apply from.</summary>
    private static async Task<IResult> ScUpdateAsync(Guid id, ServiceContractsApi.ScContractRequest req, IEntitlements ent, RequestScope scope, NpgsqlDataSource dataSource, CancellationToken ct)
    {
        if (Gate(ent) is { } g) return g;
        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        await using NpgsqlConnection db = await dataSource.OpenConnectionAsync(ct);
        var found = await db.QuerySingleOrDefaultAsync<(string Status, Guid PartyId, string Title, DateOnly Start, DateOnly End, string TermKind, string Frequency, string Timing, int? BillingDay, string Basis, bool Prorate, string InvoiceMode, bool AutoRenew, int RenewalNoticeDays, decimal RenewalUpliftPct, string Anchor)?>(new CommandDefinition(
            "SELECT status, party_id, title, start_date, end_date, term_kind, billing_frequency, billing_timing, billing_day, billing_basis, prorate, invoice_mode, auto_renew, renewal_notice_days, renewal_uplift_pct,\r\n       period_anchor\r\nFROM sc_contract WHERE id = @Id AND company_id = @C AND NOT is_deleted", new { Id = id, C = companyId }, cancellationToken: ct));
        if (found == null) return ApiErrors.NotFound("contract not found.");
        var current = found.Value;
        if (current.Status == "CANCELLED") return ApiErrors.Conflict("CONTRACT_CLOSED", "A cancelled contract cannot be changed.");
        (ScContractRequest, IResult?) resolved = await ResolveBranchPickAsync(db, companyId, req, ct);
        if (resolved.Item2 is { } pickFail) return pickFail;
        req = resolved.Item1;
        // The contract id was already matched to this company by the read above, so this lookup
        // needs no company filter.
        var oldBranch = await db.ExecuteScalarAsync<Guid?>(new CommandDefinition("SELECT branch_id FROM sc_contract WHERE id = @Id", new { Id = id }, cancellationToken: ct));
        Guid? branchMove = null;
        // When the contract has no branch yet, oldBranch is null, so any requested branch counts
        // as a move.
        if (req.BranchId is Guid newBranch && newBranch != oldBranch)
        {
            // Only an administrator moves a contract to another branch.
            if ((await scope.UserAsync(ct))?.IsAdmin == false)
                return Results.Json(new ApiError("PERMISSION_DENIED", "Only an administrator changes the branch of a contract.", null, null), statusCode: 403);
            // A DRAFT's branch just moves; a running or cancelled contract that already has a branch
            // keeps it, since its invoices are booked there.
            if (oldBranch != null && current.Status != "DRAFT")
                return ApiErrors.Conflict("CONTRACT_LOCKED", "The branch of a running contract cannot change (its invoices are booked there). Cancel it and raise a new one in the other branch.");
            string? active = await ActiveBranchAsync(db, companyId, newBranch, ct);
            if (active == null) return ApiErrors.Validation("That branch is not an active branch of this company.");
            branchMove = newBranch;
        }
        var cv = new ContractValues(current.PartyId, current.Title, current.Start, current.End, current.TermKind, current.Frequency,
            current.Timing, current.BillingDay, current.Basis, current.Prorate, current.InvoiceMode, current.AutoRenew,
            current.RenewalNoticeDays, current.RenewalUpliftPct, current.Anchor);
        // Once the contract runs, its customer and its start date cannot change.
        if (current.Status != "DRAFT")
        {
            if (req.PartyId.HasValue && req.PartyId != cv.PartyId)
                return ApiErrors.Conflict("CONTRACT_LOCKED", "The customer of a running contract cannot change. Cancel it and raise a new one.");
            string? lockedDoc = Blank(req.StartDate);
            // This check runs only when the request's start date parses. It refuses only a parsed
            // date that differs from the stored start.
            if (lockedDoc != null && TryDate(lockedDoc, out var lockedStart) && lockedStart != current.Start)
                return ApiErrors.Conflict("CONTRACT_LOCKED", "The start date of a running contract cannot change.");
        }
        IResult? fail = await CheckReferencesAsync(db, companyId, req, ct);
        if (fail != null) return fail;
        var (v, err) = await ValidateContractAsync(db, companyId, req, cv, ct);
        if (err != null) return err;
        // A running contract cannot be set to end in the past.
        if (current.Status != "DRAFT" && v.End < Today())
            return ApiErrors.Validation("The end date of a running contract cannot be moved into the past.");
        // A running contract amends from the date the changes apply from (today unless given, never
        // before its start and never after its end). A DRAFT has no effective date.
        DateOnly? effective = null;
        // Only a running contract gets an effective date. A DRAFT is rewritten as a whole.
        if (current.Status != "DRAFT")
        {
            var eff = Today();
            // eff stays today when no date is given. An unparseable date is refused rather than
            // falling back to today.
            if (Blank(req.EffectiveDate) is { } ed && !TryDate(ed, out eff))
                return ApiErrors.Validation("The date the changes apply from must be a date (yyyy-MM-dd).");
            // An effective date before the start is moved up to the start rather than refused. A
            // date after the end is refused on the next line.
            if (eff < current.Start) eff = current.Start;
            if (eff > v.End) return ApiErrors.Validation($"The changes cannot start after the contract ends ({Dmy(v.End)}).");
            effective = eff;
        }
        // services stays null when the request omits them, and the stored services are then left
        // untouched. An empty list is still validated and written.
        List<ServiceValues>? services = null;
        if (req.Services != null)
        {
            var (sv, serr) = await ValidateServicesAsync(db, companyId, v.PartyId, req.Services, ct);
            if (serr != null) return serr;
            services = sv;
        }
        await using NpgsqlTransaction tx = await db.BeginTransactionAsync(ct);
        // Take the per-contract billing lock, then recheck the incumbent against the
        // pre-check - a concurrent invoice run/complete that started between the two would otherwise
        // SLIP PAST the new schedule (it bills under the lock before the rewrite commits).
        var fresh = await db.QuerySingleOrDefaultAsync<(string Status, DateOnly End)?>(new CommandDefinition(
            "SELECT status, end_date FROM sc_contract WHERE id = @Id FOR UPDATE", new { Id = id }, tx, cancellationToken: ct));
        // Per-contract billing advisory lock.
        await db.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_xact_lock(hashtext('sc_billing:' || @K::text))", new { K = id }, tx, cancellationToken: ct));
        // Status and end date are compared again only after the row lock and the billing lock are
        // held. An invoice run that committed between the first read and these locks would
        // otherwise bill against the old schedule while this rewrite replaced it. Returning here,
        // or at any later error, disposes the open transaction and rolls back the branch move and
        // every other write.
        if (fresh == null || fresh.Value.Status != current.Status || fresh.Value.End != current.End)
            return ApiErrors.Conflict("CHANGED_MEANWHILE", "The contract was changed meanwhile; open it again.");
        // A branch move rewrites the contract and every visit of it still in another branch.
        if (branchMove is Guid newBranchId)
        {
            await db.ExecuteAsync(new CommandDefinition(
                "UPDATE sc_contract SET branch_id = @B, updated_by = @U WHERE id = @Id",
                new { B = newBranchId, U = userId, Id = id }, tx, cancellationToken: ct));
            // IS DISTINCT FROM also moves visits whose branch is null. Visits already in the
            // target branch are left out of the update.
            await db.ExecuteAsync(new CommandDefinition(
                "UPDATE sc_visit SET branch_id = @B, updated_by = @U WHERE contract_id = @Id AND branch_id IS DISTINCT FROM @B",
                new { B = newBranchId, U = userId, Id = id }, tx, cancellationToken: ct));
        }
        // The invoices already raised on this contract.
        var billed = (await db.QueryAsync<(string Kind, DateOnly PeriodFrom, DateOnly PeriodTo)>(new CommandDefinition(
            "SELECT kind, period_from, period_to FROM sc_billing WHERE contract_id = @Id AND NOT is_deleted ORDER BY period_from",
            new { Id = id }, tx, cancellationToken: ct))).ToList();
        if (billed.Count > 0)
        {
            // Once the closing invoice has been raised, the end date is settled.
            if (v.End != current.End && billed.Any(b => b.Kind == "CLOSING"))
                return ApiErrors.Conflict("BILLING_LOCKED", "The final per-visit invoice was already raised; the end date cannot change now. Renew the contract for the extra time.");
            // Invoices already exist, with their full lines baked in: the billing rule may no longer
            // be rewritten. Renew (auto_renew) or cancel the contract and open a new one to bill differently.
            if (v.Frequency != cv.Frequency || v.Timing != cv.Timing || v.BillingDay != cv.BillingDay
                || v.Basis != cv.Basis || v.Prorate != cv.Prorate || v.Anchor != cv.Anchor)
                return ApiErrors.Conflict("BILLING_LOCKED", "Invoices were already raised on this contract's billing rule (frequency, timing, billing day, basis, part periods, period start). Renew or cancel it and start a new contract to bill differently.");
            // Invoices may be deleted out of order, so the latest period end is taken rather than
            // the last row.
            var billedThrough = billed.Max(b => b.PeriodTo);
            // Shortening is allowed only down to the last billed day itself.
            if (v.End < billedThrough)
                return ApiErrors.Conflict("BILLING_LOCKED", $"The contract is billed up to {Dmy(billedThrough)}; the end date cannot be earlier (issue a credit note for the unused part, then cancel with that effective date).");
            // A last period billed as a part period (the contract ends mid-period) fixes the end date.
            bool lastPeriodPartBilled = billed.Any(b => b.PeriodTo == current.End)
                && ServiceContractSchedule.Periods(current.Start, current.End, cv.Frequency, cv.Anchor)
                    .Any(p => p.NominalTo > current.End);
            if (v.End != current.End && lastPeriodPartBilled)
                return ApiErrors.Conflict("BILLING_LOCKED", "The last period was already invoiced as a part period; the end date cannot change now. Renew the contract for the extra time.");
        }
        // The last day already billed, if any.
        DateOnly? billedThroughEnd = billed.Count > 0 ? billed.Max(b => b.PeriodTo) : null;
        // COALESCE keeps the stored quotation, order, salesman, team, payment term and notes when
        // the request leaves them out. The other columns are always overwritten from the validated
        // values.
        await db.ExecuteAsync(new CommandDefinition(
            "UPDATE sc_contract SET party_id = @P, title = @Title, quotation_doc_id = COALESCE(@Q, quotation_doc_id), order_doc_id = COALESCE(@O, order_doc_id),\r\n  salesman_id = COALESCE(@Sm, salesman_id), team_id = COALESCE(@T, team_id), term_kind = @Term, start_date = @Start, end_date = @End,\r\n  billing_frequency = @Freq, billing_timing = @Timing, billing_day = @Day, billing_basis = @Basis, prorate = @Prorate, invoice_mode = @Mode,\r\n  payment_term_id = COALESCE(@Pt, payment_term_id), auto_renew = @Auto, renewal_notice_days = @Notice, renewal_uplift_pct = @Uplift,\r\n  notes = COALESCE(@Notes, notes), period_anchor = @Anchor, updated_by = @U\r\nWHERE id = @Id",
            new { Id = id, P = v.PartyId, v.Title, Q = req.QuotationDocId, O = req.OrderDocId, Sm = req.SalesmanId, T = req.TeamId, Term = v.TermKind, v.Start, v.End, Freq = v.Frequency,
                  v.Timing, Day = v.BillingDay, Basis = v.Basis, v.Prorate, Mode = v.InvoiceMode, Pt = req.PaymentTermId, Auto = v.AutoRenew,
                  Notice = v.NoticeDays, Uplift = v.Uplift, Notes = Blank(req.Notes), v.Anchor, U = userId }, tx, cancellationToken: ct));
        int setupCount = 0; int metaCount = 0; int resourceGateCount = 0;
        if (services != null)
        {
            try { (setupCount, metaCount, resourceGateCount) = await WriteServicesAsync(db, tx, companyId, id, services, userId, ct,
                effective, current.Start, billedThroughEnd, v.Basis); }
            catch (ScWriteRefused r) { return r.ToResult(); }
        }
        // An active contract generates its visits from today.
        (int visits, int generatedEntries) = current.Status == "ACTIVE"
            ? await GenerateVisitsAsync(db, tx, companyId, id, Today(), userId, ct) : (0, 0);
        // Visits, services and contract fields become visible together here, or not at all.
        await tx.CommitAsync(ct);
        // Invoices that already run past the change date keep their old lines; the caller is told.
        string? notice = null;
        // The notice appears only when a running contract had services actually rewritten and the
        // invoices reach the change date or beyond. Example: billed through 31 March with a change
        // applying from 1 March gives a notice. A change applying from 1 April gives none.
        if (effective is DateOnly changeDate && (setupCount != 0 || metaCount != 0 || resourceGateCount != 0)
            && billedThroughEnd is DateOnly coveredTo && coveredTo >= changeDate)
            notice = $"Invoices already cover up to {Dmy(coveredTo)}, after the change date {Dmy(changeDate)}: those invoices keep the old lines and fees. "
                + "Issue a credit note for any part no longer due (or a separate invoice for added work).";
        return Results.Ok(new { id, visits, generatedEntries, setupCount, metaCount, effectiveDate = effective is DateOnly applied ? Iso(applied) : null, notice });
    }

}
#pragma warning restore CA1416
