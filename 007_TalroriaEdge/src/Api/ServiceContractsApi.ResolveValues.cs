/*
 * Builds one validated set of service-contract values by laying a request over a stored contract,
 * and writes a customer-facing service report PDF for a visit into a per-company shares folder.
 * Each request field wins when given, else the stored value, else a fixed default. The first
 * invalid field ends the merge with an error result instead of an exception. The report path loads
 * the payload, renders it through the print templates with a plain-page fallback, and turns any
 * failure except cancellation into a pair of nulls.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Edge.Auth;
using Talroria.Edge.Domain;
using Talroria.Edge.Printing;

namespace Talroria.Edge.Api;

/// <summary>Service contracts: validating a contract's values and rendering the service report (SVR).</summary>
public static partial class ServiceContractsApi
{
    /// <summary>Merges a contract request over the existing values (if any) and validates the result.</summary>
    private static async Task<(ContractValues? Values, IResult? Error)> ResolveContractValuesAsync(
        ScContractRequest req, ContractValues? existing, NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // The customer comes from the request or the stored contract, and must be a live party of
        // this company; a deleted or foreign party reads as not found.
        var partyId = req.PartyId ?? existing?.PartyId;
        if (partyId is null) return (null, ApiErrors.Validation("Pick the customer."));
        if (!await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM party WHERE id = @P AND company_id = @C AND NOT is_deleted)",
                new { P = partyId, C = companyId }, cancellationToken: ct)))
            return (null, ApiErrors.NotFound("customer not found."));

        // Request text that Blank turns into null falls through to the stored value, then to the
        // default; the same chain applies to frequency, timing, basis, anchor and mode below.
        var term = Blank(req.TermKind)?.ToUpperInvariant() ?? existing?.TermKind ?? "YEAR";
        if (term is not ("YEAR" or "HALF_YEAR" or "QUARTER" or "MONTH" or "CUSTOM"))
            return (null, ApiErrors.Validation("term must be YEAR, HALF_YEAR, QUARTER, MONTH or CUSTOM."));

        DateOnly start;
        if (Blank(req.StartDate) is { } startText)
        {
            if (!TryDate(startText, out start)) return (null, ApiErrors.Validation("start date must be yyyy-MM-dd."));
        }
        else if (existing is not null) start = existing.Start;
        else return (null, ApiErrors.Validation("Pick the start date."));

        // A stored end is kept only when the request changes neither term nor start. Editing just
        // the start of a YEAR contract therefore recomputes the end with TermEnd. A CUSTOM term
        // keeps its stored end, or fails on a new contract.
        DateOnly end;
        if (Blank(req.EndDate) is { } endText)
        {
            if (!TryDate(endText, out end)) return (null, ApiErrors.Validation("end date must be yyyy-MM-dd."));
        }
        else if (existing is not null && Blank(req.TermKind) is null && Blank(req.StartDate) is null) end = existing.End;
        else if (term != "CUSTOM") end = TermEnd(start, term);
        else if (existing is not null) end = existing.End;
        else return (null, ApiErrors.Validation("A custom term needs an end date."));

        // An end equal to the start passes. Start plus exactly ten years passes, and one day more
        // is rejected.
        if (end < start) return (null, ApiErrors.Validation("The end date cannot be before the start date."));
        if (end > start.AddYears(10)) return (null, ApiErrors.Validation("A contract cannot run longer than 10 years."));

        var frequency = Blank(req.BillingFrequency)?.ToUpperInvariant() ?? existing?.Frequency ?? "MONTHLY";
        if (!BillingFrequencies.Contains(frequency))
            return (null, ApiErrors.Validation("Invoice must be Monthly, Quarterly, Every six months or Yearly."));

        var timing = Blank(req.BillingTiming)?.ToUpperInvariant() ?? existing?.Timing ?? "ARREARS";
        if (timing is not ("ADVANCE" or "ARREARS"))
            return (null, ApiErrors.Validation("When must be 'After the period (arrears)' or 'At the start of the period (advance)'."));

        var basis = Blank(req.BillingBasis)?.ToUpperInvariant() ?? existing?.Basis ?? "FIXED";
        if (basis is not ("FIXED" or "VISITS"))
            return (null, ApiErrors.Validation("Amount must be 'Fixed monthly fee' or 'Completed visits x visit rate'."));

        var anchor = Blank(req.PeriodAnchor)?.ToUpperInvariant() ?? existing?.Anchor ?? "START";
        if (!ServiceContractSchedule.PeriodAnchors.Contains(anchor))
            return (null, ApiErrors.Validation("Periods must be 'From the start date' or 'Calendar months'."));

        // A null billing day skips the range check, because the null pattern matches neither
        // bound.
        var billingDay = req.BillingDay ?? existing?.BillingDay;
        if (billingDay is < 1 or > 28) return (null, ApiErrors.Validation("billing day must be 1 to 28."));
        // A billing day left out of the request falls back to the stored one, so moving such a
        // contract to ADVANCE fails here.
        if (billingDay.HasValue && timing == "ADVANCE")
            return (null, ApiErrors.Validation("A billing day applies to invoices raised in arrears; in advance the invoice is dated the first day of the period."));

        var mode = Blank(req.InvoiceMode)?.ToUpperInvariant() ?? existing?.InvoiceMode ?? "DRAFT";
        if (mode is not ("DRAFT" or "AUTO"))
            return (null, ApiErrors.Validation("'Invoices are' must be 'Make drafts for review' or 'Post automatically'."));

        // Both bounds are inclusive: 0 and 365 days, and uplift -50 and 100 percent, are accepted.
        var noticeDays = req.RenewalNoticeDays ?? existing?.NoticeDays ?? 30;
        if (noticeDays < 0 || noticeDays > 365) return (null, ApiErrors.Validation("renewal notice must be 0 to 365 days."));

        var uplift = req.RenewalUpliftPct ?? existing?.Uplift ?? 0m;
        if (uplift < -50m || uplift > 100m) return (null, ApiErrors.Validation("renewal uplift must be between -50 and 100 percent."));

        var title = Blank(req.Title) ?? existing?.Title;
        // Proration defaults to on and auto-renew to off when neither the request nor the stored
        // contract sets them.
        var prorate = req.Prorate ?? existing?.Prorate ?? true;
        var autoRenew = req.AutoRenew ?? existing?.AutoRenew ?? false;

        // Exactly one element of the tuple is non-null; callers branch on Error.
        return (new ContractValues(partyId.Value, title, start, end, term, frequency, timing, billingDay, basis,
            prorate, mode, autoRenew, noticeDays, uplift, anchor), null);
    }

    /// <summary>Renders a visit's service report to a PDF in the shares folder; returns its path and the photos note.</summary>
    private static async Task<(string? Pdf, string? Note)> RenderVisitReportAsync(NpgsqlConnection conn, Guid companyId, Guid visitId, CancellationToken ct)
    {
        // Cancellation propagates to the caller; any other exception becomes (null, null), as does
        // a missing payload.
        try
        {
            // Force a fresh render so the PDF reflects the current print-template configuration.
            ShareRenderHookForTests?.Invoke(visitId);
            var data = await Printing.ServiceContractPayload.ServiceReportAsync(conn, companyId, visitId, "", ct, forCustomer: true);
            if (data is null) return (null, null);
            // When the template renderer returns null, a plain page built from the same payload is
            // written instead.
            var pdf = await RenderScPdfAsync(conn, companyId, "SVR", data, null, null, ct) ?? PlainPagePdf("SVR", data);

            // The folder is keyed by company and visit, so each render of a visit lands in the
            // same place. A repeat with the same document number overwrites the earlier file.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talroria", "shares",
                companyId.ToString("N"), $"svr-{visitId:N}");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, ShareFileName((string?)data.Resolve("doc.docNo")));
            await File.WriteAllBytesAsync(path, pdf, ct);
            // An empty or non-string photos note is returned as null.
            return (path, data.Resolve("doc.photosNote") is string note && note.Length > 0 ? note : null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (null, null);
        }
    }
}
