using System.Data;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Api.Garage;

// ─── Guard the edit path against inactive master records ─────────
// Inactive MASTER records must not be addressable on a LIVE document (active
// records only). Deactivation already blocks SAVE/POST (POST → the server gates
// below + GarageDocDirect.PostAsync); this closes the gap on the
// EDIT → SAVE → POST path, which previously carried the doc's stored (possibly
// now-inactive) refs straight through — the client strips the inactive ones from
// the load cache, so a legacy doc *can* hold one. Reopening your OWN inactive
// pick as the CURRENT pick is allowed (ex-* refs are unchanged-only).
internal static class GarageInactiveRefusal
{
    // Rows for vehicle, employee and payment mode lookups.
    private sealed record Ref(Guid Id, string Name, bool IsActive);

    // People entities the client renders as "inactive — make them active ...". The row KIND picks
    // the noun ("Customer"/"Supplier"/"Technician"/…); an unknown kind still refuses (safe fallback,
    // never an exception). MASTER_INACTIVE is the single contract code for every guarded entity.
    private static readonly HashSet<string> People = new(StringComparer.OrdinalIgnoreCase)
    {
        "Customer", "Supplier", "Technician", "Employee", "Insurer", "User", "Advisor",
    };
    public const string Code = "MASTER_INACTIVE";

    /// <summary>
    /// The kind chooses the pronoun: people kinds read "make them active", everything else reads
    /// "make it active".
    /// </summary>
    public static string Words(string kind, string name) =>
        People.Contains(kind)
            ? $"{kind} {name} is inactive — make them active to use them again"
            : $"{kind} {name} is inactive — make it active to use it again";

    /// <summary>
    /// Every refusal uses the same 422 body with the single MASTER_INACTIVE code; only the message
    /// text varies by kind.
    /// </summary>
    public static IResult Refuse(string kind, string name) => TypedResults.Json(
        new ApiError(Code, Words(kind, name), null, null),
        statusCode: StatusCodes.Status422UnprocessableEntity);

    // Purchase-side doctypes: a BOTH party on one of these is named as the supplier.
    private static readonly HashSet<string> PurchaseTypes = new(StringComparer.Ordinal)
        { "PO", "PI", "PR", "GRN", "PV", "PRQ", "EXP", "AP" };

    // ───── the REQUEST check (save / the save half of print / another user's EDITED copy) ─────
    // A document's EXISTING refs (stored) are fine UNCHANGED — only a CHANGE toward an inactive
    // one is refused (umbrella: do not invalidate saved documents). existingDocId = null is a new
    // doc (everything IS a change); otherwise the stored line/payment facts are compared to the
    // request too — e.g. another device edited and saved a copy whose item/mode was deactivated
    // since, and Sync now carries whole documents, so the copy can genuinely land.
    internal static async Task<IResult?> CheckRequestAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, string docType, DocSubmitRequest req, Guid? existingDocId, CancellationToken ct)
    {
        // The ex* values and sets hold what the stored document already references; they stay
        // empty for a new document, so every reference counts as a change.
        Guid? exParty = null, exVehicle = null, exSales = null;
        string? exBay = null;
        var exItems = new HashSet<string>(StringComparer.Ordinal);
        var exModes = new HashSet<Guid>();
        if (existingDocId is { } ex)
        {
            // Reads the stored header scoped to the company; if no row comes back, every ex* value
            // stays null and the request is judged as a brand-new document.
            var stored = await conn.QuerySingleOrDefaultAsync<(Guid? partyId, Guid? assetId, Guid? salesmanId, string? bay)?>(new CommandDefinition(
                "SELECT party_id, garage_vehicle_id, salesman_id, NULLIF(btrim(extra->>'bay'), '') FROM doc WHERE id = @Id AND company_id = @CompanyId",
                new { Id = ex, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
            if (stored is { } s) (exParty, exVehicle, exSales, exBay) = s;
            foreach (var code in await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT i.code FROM doc_line l JOIN item i ON i.id = l.item_id WHERE l.doc_id = @Id AND NOT l.is_deleted",
                new { Id = ex }, transaction: tx, cancellationToken: ct)))
                exItems.Add(code);
            foreach (var m in await conn.QueryAsync<Guid>(new CommandDefinition(
                "SELECT mode_id FROM doc_payment WHERE doc_id = @Id AND mode_id IS NOT NULL AND NOT is_deleted",
                new { Id = ex }, transaction: tx, cancellationToken: ct)))
                exModes.Add(m);
        }

        // PARTY CHANGED AND INACTIVE → refuse; a CHANGE is anywhere the party header lands — PartyId,
        // or (the client's own case) a PartyCode typed/picked WITHOUT its id, which the server
        // resolves to an id in GarageDocAccountingService.
        if (req.PartyId != null || !string.IsNullOrWhiteSpace(req.PartyCode))
        {
            // Matches either the given id or the trimmed code; a blank code is sent as null so the
            // code branch cannot match.
            var p = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Name, string Kind, bool IsActive)?>(new CommandDefinition(
                """
                SELECT id, COALESCE(NULLIF(btrim(name), ''), code), kind, is_active FROM party
                WHERE company_id = @CompanyId AND NOT is_deleted AND (id = @Id OR (@Code::text IS NOT NULL AND code = @Code))
                """,
                new { CompanyId = companyId, Id = req.PartyId, Code = string.IsNullOrWhiteSpace(req.PartyCode) ? null : req.PartyCode.Trim() },
                transaction: tx, cancellationToken: ct));
            // Refused only when the resolved party is inactive and differs from the stored one, so
            // a document reopened with its own now-inactive party still saves. If both PartyId and
            // PartyCode match different rows, QuerySingleOrDefault throws rather than picking one.
            if (p is { IsActive: false } px && px.Id != exParty)
            {
                // A BOTH party is called "Supplier" only on purchase doctypes; every other kind,
                // unknown ones included, falls back to "Customer".
                var word = px.Kind == "SUPPLIER" || (px.Kind == "BOTH" && PurchaseTypes.Contains(docType))
                    ? "Supplier" : "Customer";
                return Refuse(word, px.Name);
            }
        }

        // Only a vehicle that differs from the stored one is looked up; an unchanged vehicle
        // passes even if it is now inactive.
        if (req.AssetId is { } aId && aId != exVehicle)
        {
            const string vehicleSql = "SELECT id AS Id, COALESCE(plate_display, code) AS Name, is_active AS IsActive FROM garage_vehicle " +
                               "WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted";
            // A vehicle id that is missing, deleted or from another company gives null and is not
            // refused here.
            var v = await conn.QuerySingleOrDefaultAsync<Ref>(new CommandDefinition(
                vehicleSql, new { Id = aId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
            if (v is { IsActive: false }) return Refuse("Vehicle", v.Name);
        }
        if (!string.IsNullOrWhiteSpace(req.SalespersonCode))
        {
            const string salespersonSql = "SELECT id AS Id, name AS Name, is_active AS IsActive FROM employee " +
                               "WHERE company_id = @CompanyId AND NOT is_deleted AND code = @Code";
            var e = await conn.QuerySingleOrDefaultAsync<Ref>(new CommandDefinition(
                salespersonSql, new { CompanyId = companyId, Code = req.SalespersonCode.Trim() }, transaction: tx, cancellationToken: ct));
            // The advisor is refused only when it is inactive and not the one already stored on
            // the document.
            if (e is { IsActive: false } && e.Id != exSales) return Refuse("Advisor", e.Name);
        }

        // Bay: only when the JC bay ACTUALLY changed, and validate the trimmed
        // bay against saved inactive_bays (case-insensitive). Empty means cleared and always passes.
        if (docType == "JC")
        {
            var bay = req.JobCard?.Bay?.Trim();
            // The stored bay is trimmed and blank-nulled in SQL and the request bay is trimmed
            // here, so "Bay 2 " against a stored "Bay 2" counts as unchanged. The comparison is
            // ordinal, so a case-only change is treated as a change and then checked
            // case-insensitively.
            if (!string.IsNullOrWhiteSpace(bay) && !string.Equals(bay, exBay, StringComparison.Ordinal))
            {
                var inactive = (await GarageWorkshopSettings.ReadAsync(conn, tx, companyId, ct)).InactiveBays;
                // InactiveBays can be null when settings hold none, and then any bay passes.
                if (inactive != null && inactive.Contains(bay, StringComparer.OrdinalIgnoreCase))
                    return Refuse("Bay", bay);
            }
        }

        // payment modes: the main ModeCode + each payment row
        var modeCodes = new List<string>();
        // Mode codes are trimmed and upper-cased so a header mode and a payment row written in
        // different case hit the same code.
        if (!string.IsNullOrWhiteSpace(req.ModeCode)) modeCodes.Add(req.ModeCode.Trim().ToUpperInvariant());
        foreach (var pr in req.Payments ?? new List<DocPaymentRequest>())
            if (!string.IsNullOrWhiteSpace(pr.ModeCode)) modeCodes.Add(pr.ModeCode.Trim().ToUpperInvariant());
        if (modeCodes.Count > 0)
        {
            const string modesSql = "SELECT id AS Id, name AS Name, is_active AS IsActive FROM payment_mode " +
                               "WHERE company_id = @CompanyId AND NOT is_deleted AND code = ANY(@Codes) AND NOT is_active";
            var inactive = (await conn.QueryAsync<Ref>(new CommandDefinition(
                    modesSql, new { CompanyId = companyId, Codes = modeCodes.ToArray() }, transaction: tx, cancellationToken: ct)))
                .FirstOrDefault(m => !exModes.Contains(m.Id));
            if (inactive != null) return Refuse("Payment mode", inactive.Name);
        }

        // items: distinct request line codes; refuse if any is inactive — EXCEPT one this same
        // document already carries at a LIVE line (re-saving an unchanged line on an inactive
        // item must not brick the doc). Adding a NEW inactive item still refuses.
        var lineCodes = (req.Lines ?? new List<DocSubmitLine>())
            .Where(l => !string.IsNullOrWhiteSpace(l.ItemCode)).Select(l => l.ItemCode.Trim()).Distinct(StringComparer.Ordinal).ToArray();
        if (lineCodes.Length > 0)
        {
            const string itemsSql = "SELECT code, COALESCE(NULLIF(btrim(name), ''), code) FROM item " +
                               "WHERE company_id = @CompanyId AND NOT is_deleted AND code = ANY(@Codes) AND NOT is_active";
            var inactiveItems = (await conn.QueryAsync<(string Code, string Name)>(new CommandDefinition(
                itemsSql, new { CompanyId = companyId, Codes = lineCodes }, transaction: tx, cancellationToken: ct))).ToList();
            // Items the stored document already carries on a live line are let through, so
            // re-saving an unchanged line on an inactive item is allowed; only the first newly
            // added inactive item is named.
            var changed = inactiveItems.Where(i => !exItems.Contains(i.Code)).ToList();
            if (changed.Count > 0) return Refuse("Part or service", changed[0].Name);
        }
        // Null means nothing on the request is refused and the caller may proceed.
        return null;
    }

    // ───── the STORED check (Post path — the doc's stored refs are loaded anyway) ─────
    internal static async Task<IResult?> CheckStoredAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid docId, CancellationToken ct)
    {
        var doc = await conn.QuerySingleOrDefaultAsync<(string DocType, Guid? PartyId, Guid? GarageVehicleId)?>(new CommandDefinition(
            "SELECT doc_type, party_id, garage_vehicle_id FROM doc WHERE id = @Id AND company_id = @CompanyId",
            new { Id = docId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // A missing document is not refused here; it yields null so the caller's own not-found
        // handling applies.
        if (doc is not { } d) return null;

        // On the post path stored refs get no exemption: anything on the document that is now
        // inactive refuses.
        if (await CheckPartyAndCarAsync(conn, tx, d.DocType, d.PartyId, d.GarageVehicleId, ct) is { } hit) return hit;

        // Line items: any live line whose item is now inactive refuses, naming that item.
        const string lineItemSql = "SELECT COALESCE(NULLIF(btrim(i.name), ''), i.code) FROM doc_line l JOIN item i ON i.id = l.item_id " +
                           "WHERE l.doc_id = @Id AND NOT l.is_deleted AND NOT i.is_active ORDER BY l.line_no LIMIT 1";
        // The ORDER BY line_no in the query makes the first offending line the one named in the
        // message.
        var badItem = await conn.QueryFirstOrDefaultAsync<string?>(new CommandDefinition(lineItemSql, new { Id = docId }, transaction: tx, cancellationToken: ct));
        if (badItem is not null) return Refuse("Part or service", badItem);

        const string paymentModeSql = "SELECT pm.name FROM doc_payment dp JOIN payment_mode pm ON pm.id = dp.mode_id " +
                          "WHERE dp.doc_id = @Id AND NOT dp.is_deleted AND NOT pm.is_active LIMIT 1";
        var badMode = await conn.QueryFirstOrDefaultAsync<string?>(new CommandDefinition(paymentModeSql, new { Id = docId }, transaction: tx, cancellationToken: ct));
        return badMode is null ? null : Refuse("Payment mode", badMode);
    }

    // Party and vehicle on the document: either one now inactive refuses, naming it.
    internal static async Task<IResult?> CheckPartyAndCarAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        string docType, Guid? partyId, Guid? vehicleId, CancellationToken ct)
    {
        if (partyId is { } pid)
        {
            // Looked up by id only; a deleted party is still checked for IsActive here.
            var p = await conn.QuerySingleOrDefaultAsync<(string Name, string Kind, bool IsActive)?>(new CommandDefinition(
                "SELECT COALESCE(NULLIF(btrim(name), ''), code), kind, is_active FROM party WHERE id = @Id",
                new { Id = pid }, transaction: tx, cancellationToken: ct));
            if (p is { IsActive: false } pr)
            {
                var word = pr.Kind == "SUPPLIER" || (pr.Kind == "BOTH" && PurchaseTypes.Contains(docType))
                    ? "Supplier" : "Customer";
                return Refuse(word, pr.Name);
            }
        }
        if (vehicleId is { } vid)
        {
            // Unlike the request check, this lookup filters on neither company nor is_deleted and
            // relies on the id alone.
            const string vehicleSql = "SELECT id AS Id, COALESCE(plate_display, code) AS Name, is_active AS IsActive FROM garage_vehicle WHERE id = @Id";
            var v = await conn.QuerySingleOrDefaultAsync<Ref>(new CommandDefinition(vehicleSql, new { Id = vid }, transaction: tx, cancellationToken: ct));
            if (v is { IsActive: false }) return Refuse("Vehicle", v.Name);
        }
        return null;
    }
}
