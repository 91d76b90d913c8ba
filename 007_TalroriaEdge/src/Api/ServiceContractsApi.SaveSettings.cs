/*
 * Validates a service-contract settings request, normalises it and stores it as one JSON value per
 * company in app_setting, keeping the contract numbering prefix in sc_numbering in step. All
 * checks that need no data run before a connection is opened. Only the automatic-billing user
 * check queries the database. Both writes share one transaction, so settings and prefix are
 * committed together, and the normalised record is returned.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

// Service Contracts — the contract's own settings: numbering, default billing, holidays, reminders, photos.
public static partial class ServiceContractsApi
{
    // --- settings (app_setting) ---

    public static async Task<IResult> SaveSettingsAsync(RequestScope scope, IEntitlements ent, NpgsqlDataSource db, ScSettings req, CancellationToken ct)
    {
        if (Gate(ent) is { } blocked) return blocked;
        // A null prefix becomes empty and fails the length test; " ab-1 " is stored as "AB-1".
        // char.IsLetterOrDigit also accepts non-ASCII letters.
        var prefix = (req.ContractPrefix ?? "").Trim().ToUpperInvariant();
        if (prefix.Length is < 1 or > 10 || prefix.Any(ch => !(char.IsLetterOrDigit(ch) || ch is '-' or '/' or '_')))
            return ApiErrors.Validation("The contract prefix is 1 to 10 letters, digits, '-', '/' or '_'.");
        // The match is case-sensitive and a null value is not in the list, so "year" and null are
        // both rejected.
        if (new[] { "YEAR", "HALF_YEAR", "QUARTER", "MONTH", "CUSTOM" }.Contains(req.DefaultTermKind) == false)
            return ApiErrors.Validation("default term must be YEAR, HALF_YEAR, QUARTER, MONTH or CUSTOM.");
        if (!BillingFrequencies.Contains(req.DefaultBillingFrequency))
            return ApiErrors.Validation("The default invoice must be Monthly, Quarterly, Every six months or Yearly.");
        if (req.DefaultBillingTiming is not ("ADVANCE" or "ARREARS"))
            return ApiErrors.Validation("The default timing must be after the period (arrears) or at the start of the period (advance).");
        if (req.DefaultBillingBasis is not ("FIXED" or "VISITS"))
            return ApiErrors.Validation("The default amount must be a fixed monthly fee or completed visits x visit rate.");
        if (req.DefaultInvoiceMode is not ("DRAFT" or "AUTO"))
            return ApiErrors.Validation("The default must be to make drafts for review or to post automatically.");
        if (req.InvoiceDocType is not ("SI" or "PFI"))
            return ApiErrors.Validation("the contract invoice is a tax invoice (SI) or a proforma first (PFI).");
        if (req.AutoBillingHour is < 0 or > 23) return ApiErrors.Validation("the billing hour is 0 to 23.");
        if (req.HolidayRule is not ("IGNORE" or "SKIP" or "NEXT_WORKING_DAY"))
            return ApiErrors.Validation("the holiday rule is IGNORE, SKIP or NEXT_WORKING_DAY.");
        // The parsed days, joined with commas, replace the raw text in the stored record.
        var days = ServiceContractSchedule.ParseWeekdays(req.WorkingWeekdays);
        if (days.Length == 0) return ApiErrors.Validation("Choose at least one working day.");
        var holidays = new List<string>();
        // A null holiday list counts as empty. Each date is rewritten through Iso so the later
        // Distinct and OrderBy compare one text form.
        foreach (var h in req.Holidays ?? [])
        {
            if (!TryDate(h, out var hd)) return ApiErrors.Validation($"holiday '{h}' must be yyyy-MM-dd.");
            holidays.Add(Iso(hd));
        }
        // The limit counts entries before duplicates are removed, so 401 copies of one date are
        // still rejected.
        if (holidays.Count > 400) return ApiErrors.Validation("At most 400 holidays.");
        if (req.ReminderDaysBefore is < 0 or > 14) return ApiErrors.Validation("the reminder is sent 0 to 14 days before the visit.");
        if (req.RenewalNoticeDays is < 0 or > 365) return ApiErrors.Validation("renewal notice is 0 to 365 days.");
        // The value is in KB: 10240 KB is the 10 MB in the message.
        if (req.MaxPhotoKb is < 100 or > 10240) return ApiErrors.Validation("the photo limit is 100 KB to 10 MB.");
        if (req.NotifyCrewMinutesBefore is < 0 or > 1440) return ApiErrors.Validation("the crew reminder is 0 (off) to 1440 minutes before the visit.");
        if (req.DailyDigestHour is < 0 or > 23) return ApiErrors.Validation("the morning summary hour is 0 to 23.");
        if ((req.ReminderText?.Length ?? 0) > 1000 || (req.CompletionText?.Length ?? 0) > 1000)
            return ApiErrors.Validation("message texts are at most 1000 characters.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The billing user is checked only when automatic billing is on; otherwise
        // AutoBillingUserId is stored as sent.
        if (req.AutoBilling)
        {
            // The user who creates the invoices must be an active user of the company with the right to create one.
            if (req.AutoBillingUserId == null) return ApiErrors.Validation("Automatic billing creates the invoices as a user: pick that user (it needs the right to create sales invoices).");
            // The query also receives the invoice type and whether posting is automatic. A missing
            // row or a non-null Problem text rejects the request.
            var row = (await BillingUsersQueryAsync(conn, companyId, req.AutoBillingUserId, ct, req.InvoiceDocType, req.DefaultInvoiceMode == "AUTO")).FirstOrDefault();
            if (row is null) return ApiErrors.Validation("That user is not an active user of this company.");
            if (row.Problem is { } problem) return ApiErrors.Validation(problem);
        }
        // The stored JSON and the response both use this copy, so the caller sees exactly what was
        // saved. Blank is applied to both message texts.
        var merged = req with
        {
            ContractPrefix = prefix,
            WorkingWeekdays = string.Join(',', days),
            Holidays = holidays.Distinct().OrderBy(x => x).ToList(),
            ReminderText = Blank(req.ReminderText),
            CompletionText = Blank(req.CompletionText)
        };
        await using var tx = await conn.BeginTransactionAsync(ct);
        // Upsert keyed on company and settings key; resetting is_deleted revives a soft-deleted
        // row.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO app_setting (company_id, key, value, updated_by) VALUES (@C, @K, @V::jsonb, @U)\r\nON CONFLICT (company_id, key) DO UPDATE SET value = EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by, updated_at = now()",
            new { C = companyId, K = SettingsKey, V = System.Text.Json.JsonSerializer.Serialize(merged, Json), U = userId }, tx, cancellationToken: ct));
        // The conflict target covers only rows not deleted. An update changes only prefix and
        // updated_by, so an existing row keeps its own pad, and 5 applies only to new rows.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO sc_numbering (company_id, kind, prefix, pad, updated_by) VALUES (@C, 'CONTRACT', @P, 5, @U)\r\nON CONFLICT (company_id, kind) WHERE NOT is_deleted DO UPDATE SET prefix = EXCLUDED.prefix, updated_by = EXCLUDED.updated_by",
            new { C = companyId, P = prefix, U = userId }, tx, cancellationToken: ct));
        // If either statement throws, the transaction is disposed uncommitted and neither write
        // persists.
        await tx.CommitAsync(ct);
        return Results.Ok(merged);
    }
}
