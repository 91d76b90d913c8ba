/*
 * Handles a contract-creation request for one company. It passes an entitlement gate, then runs
 * settings lookups and checks on a single connection, then uses a transaction to number the
 * contract and insert its header and service lines. Each check returns its own error result early,
 * so nothing is written unless all of them pass. Later steps read the request as earlier steps
 * rewrote it, so their order matters.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api
{
    public static partial class ServiceContractsApi
    {
        // Creates a DRAFT contract: company defaults fill blank terms, then references, branch, contract rules and service lines are
        // checked before the header and its lines are written in one transaction.
        private static async Task<IResult> CreateContractAsync(IEntitlements ent, RequestScope scope, CancellationToken ct, NpgsqlDataSource db, ScContractRequest req)
        {
            // A non-null gate result is returned unchanged, so a request without the entitlement
            // stops before any database work.
            var gate = Gate(ent);
            if (gate is not null) return gate;
            var companyId = await scope.CompanyIdAsync(ct);
            var userId = await scope.UserIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);

            var settings = await LoadSettingsAsync(conn, companyId, ct, null);
            // A default applies only where Blank yields null. RenewalNoticeDays uses ?? directly,
            // so an explicit 0 is kept.
            req = req with
            {
                TermKind = Blank(req.TermKind) ?? settings.DefaultTermKind,
                BillingFrequency = Blank(req.BillingFrequency) ?? settings.DefaultBillingFrequency,
                BillingTiming = Blank(req.BillingTiming) ?? settings.DefaultBillingTiming,
                BillingBasis = Blank(req.BillingBasis) ?? settings.DefaultBillingBasis,
                InvoiceMode = Blank(req.InvoiceMode) ?? settings.DefaultInvoiceMode,
                RenewalNoticeDays = req.RenewalNoticeDays ?? settings.RenewalNoticeDays
            };

            var refErr = await CheckReferencesAsync(conn, companyId, req, ct);
            if (refErr is not null) return refErr;

            // The branch pick can rewrite the request, so req is replaced before validation and
            // before the branch step reads BranchId.
            var (picked, pickErr) = await ResolveBranchPickAsync(conn, companyId, req, ct);
            if (pickErr is not null) return pickErr;
            req = picked;

            var (cv, err) = await ValidateContractAsync(conn, companyId, req, null, ct);
            if (err is not null) return err;

            // A null service list is validated as empty rather than rejected.
            var (services, svcErr) = await ValidateServicesAsync(conn, companyId, cv.PartyId, req.Services ?? new List<ScServiceRequest>(), ct);
            if (svcErr is not null) return svcErr;

            // The order document takes precedence over the quotation when both are given.
            var (branchId, branchErr) = await NewContractBranchAsync(conn, companyId, req.OrderDocId ?? req.QuotationDocId, scope, ct, req.BranchId);
            if (branchErr is not null) return branchErr;

            await using var tx = await conn.BeginTransactionAsync(ct);
            var contractNo = await NextContractNoAsync(conn, tx, companyId, userId, ct);
            // The header always starts as DRAFT, with created_by and updated_by both set to the
            // caller. The id comes back via RETURNING for the service lines and the response.
            var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                "INSERT INTO sc_contract (company_id, branch_id, contract_no, party_id, title, quotation_doc_id, order_doc_id, salesman_id, team_id, status, term_kind, start_date, end_date,\r\n  billing_frequency, billing_timing, billing_day, billing_basis, prorate, invoice_mode, payment_term_id, auto_renew, renewal_notice_days, renewal_uplift_pct, notes,\r\n  period_anchor, created_by, updated_by)\r\nVALUES (@C, @B, @No, @P, @Title, @Q, @O, @Sm, @T, 'DRAFT', @Term, @Start, @End, @Freq, @Timing, @Day, @Basis, @Prorate, @Mode, @Pt, @Auto, @Notice, @Uplift, @Notes, @Anchor, @U, @U)\r\nRETURNING id",
                new
                {
                    C = companyId, B = branchId, No = contractNo, P = cv.PartyId, Title = cv.Title, Q = req.QuotationDocId, O = req.OrderDocId,
                    Sm = req.SalesmanId, T = req.TeamId, Term = cv.TermKind, Start = cv.Start, End = cv.End, Freq = cv.Frequency, Timing = cv.Timing,
                    Day = cv.BillingDay, Basis = cv.Basis, Prorate = cv.Prorate, Mode = cv.InvoiceMode, Pt = req.PaymentTermId, Auto = cv.AutoRenew,
                    Notice = cv.NoticeDays, Uplift = cv.Uplift, Notes = Blank(req.Notes), Anchor = cv.Anchor, U = userId
                },
                tx, cancellationToken: ct));
            await WriteServicesAsync(conn, tx, companyId, id, services, userId, ct, null, null, null, "FIXED");
            // If anything before the commit throws, disposing the uncommitted transaction discards
            // the header and lines together.
            await tx.CommitAsync(ct);
            return Results.Ok(new { id, contractNo });
        }
    }
}
