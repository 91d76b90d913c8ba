/*
 * Validates and reports customer advance receipts (ADR) that are linked to a sales order or
 * quotation, and the deduction of such advances on a sales invoice. ValidateOnSaveAsync and
 * CheckAsync run on the caller's connection and transaction, and both end in CheckRoomAsync.
 * CheckRoomAsync checks the linked document, then compares the before-VAT value of this advance
 * plus the others already taken against the order's total less VAT. For an invoice,
 * CheckInvoiceAdvancesAsync accepts a picked advance only if its order lies in the invoice's
 * ancestry, which AncestorsAsync gathers by following line and document references.
 * CheckCancelAsync blocks cancelling an order that still has live advances, and the read handlers
 * return remaining room, an invoice's applied-advance summary taken from its ledger lines, and
 * advance tax invoice particulars.
 */
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;

using Dapper;

using Npgsql;

using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Advance against a sales order or quotation.
///
/// The advance is an ADR receipt whose ref doc is the order (doc.ref_doc_id).
/// Only ADR may point at an order: it is a receipt of money against that
/// order.  A receipt with no order linked is an ordinary advance.
///
/// An invoice may also carry a deduction of advances (extra.advanceApplications,
/// saved by the editor); each of those advances must have been taken against
/// a document the invoice was raised from.
///
/// The ceilings enforced below are the same ones the advance-room endpoint
/// reports: the order's total before VAT, less the assessable value of the
/// advances already taken against it.
/// </summary>
static class AdvanceOrderLink
{
    /// <summary>
    /// The rate of the advance's own tax code; where the code is gone, the
    /// preferred standard-rated code; otherwise zero.
    /// </summary>
    private const string RateSql = """
        COALESCE(
          (SELECT t.rate FROM tax_code t WHERE t.code = d.extra->>'taxCode' AND NOT t.is_deleted),
          (SELECT t.rate FROM tax_code t WHERE t.kind = 'SR' AND t.rate > 0 AND t.is_active AND NOT t.is_deleted
            ORDER BY CASE WHEN t.code = 'SR5' THEN 0 ELSE 1 END, t.rate DESC, t.code LIMIT 1),
          0)
        """;

    /// <summary>
    /// Registers only the advance-room read; SummaryEndpointAsync and InvoiceEndpointAsync are
    /// plain handlers that this method does not route.
    /// </summary>
    internal static void MapTalroriaAdvanceOrderLink(this IEndpointRouteBuilder api)
    {
        api.MapGet("/docs/{id:guid}/advance-room", RoomAsync);
    }

    /// <summary>
    /// Checks an advance linked to an order at save time.  Returns null when
    /// the advance passes, or an error result the editor reports verbatim.
    /// </summary>
    internal static async Task<IResult?> ValidateOnSaveAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, string docType, Guid? refDocId, Guid partyId, string currency, decimal gross,
        string? taxCode, Guid? existingDocId, int decimals, CancellationToken ct)
    {
        // No order linked, or an empty GUID, means an ordinary advance, which has no ceiling to
        // check and passes at once.
        if (refDocId is null || refDocId == Guid.Empty) return null;
        // Only ADR may carry the link; any other document type with a ref doc is refused before
        // any lookup is made.
        if (docType != "ADR")
            return ApiErrors.Validation("Only a customer advance receipt can be linked to a sales order or quotation.");

        // The rate stays null when no tax code is given or the code is missing or soft-deleted,
        // since the scalar query then finds no row; CheckRoomAsync falls back to DefaultRateAsync
        // in that case.
        decimal? rate = taxCode is null
            ? null
            : await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
                "SELECT rate FROM tax_code WHERE code = @Code AND NOT is_deleted",
                new { Code = taxCode }, tx, cancellationToken: ct));

        // existingDocId is passed as the advance to leave out, so re-saving an advance does not
        // count its own stored value against the room it is asking for.
        return await CheckRoomAsync(conn, tx, companyId, existingDocId, refDocId.Value, partyId,
                                    currency, gross, rate, decimals, ct);
    }

    /// <summary>
    /// Re-checks a stored document from its own row: a linked ADR is tested for order room again,
    /// and a sales invoice has its picked advances tested against its ancestry. Any other type, a
    /// document not found for this company, or an ADR without order or party passes with null.
    /// </summary>
    internal static async Task<IResult?> CheckAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid docId, CancellationToken ct)
    {
        GateRow? d = await conn.QuerySingleOrDefaultAsync<GateRow>(new CommandDefinition(
            "SELECT d.doc_type AS DocType, d.party_id AS PartyId, d.currency AS Currency, d.grand_total AS GrandTotal,\n" +
            "       d.ref_doc_id AS RefDocId, d.extra->>'taxCode' AS TaxCode, d.extra::text AS Extra\n" +
            "FROM doc d WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted",
            new { Id = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        if (d is null) return null;

        // Both the order link and the party are required; an ADR lacking either is treated as an
        // ordinary advance and passes.
        if (d.DocType == "ADR" && d.RefDocId is { } orderId && d.PartyId is { } partyId)
        {
            decimal? rate = d.TaxCode is null
                ? null
                : await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
                    "SELECT rate FROM tax_code WHERE code = @Code AND NOT is_deleted",
                    new { Code = d.TaxCode }, tx, cancellationToken: ct));

            // Decimals come from the document's own currency, so the tolerance and rounding in the
            // room check match its money.
            int decimals = await DecimalsAsync(conn, tx, d.Currency, ct);

            // docId is excluded from the advances already taken, because the row being checked is
            // itself stored and may already be submitted.
            return await CheckRoomAsync(conn, tx, companyId, docId, orderId, partyId,
                                        d.Currency, d.GrandTotal, rate, decimals, ct);
        }
        // Extra is read as text and parsed here; an invoice with no picked advances, or with extra
        // that is not JSON, passes.
        if (d.DocType == "SI" && !string.IsNullOrWhiteSpace(d.Extra))
        {
            var picks = ParsePickedAdvanceIds(d.Extra);
            if (picks.Count == 0) return null;
            return await CheckInvoiceAdvancesAsync(conn, tx, companyId, docId, picks, ct);
        }
        return null;
    }

    /// <summary>
    /// A sales order or quotation that still carries live advances cannot be
    /// cancelled; the advances have to be cancelled first.
    /// </summary>
    internal static async Task<IResult?> CheckCancelAsync(NpgsqlDataSource db, Guid companyId, Guid docId,
        string docType, CancellationToken ct)
    {
        // Only orders and quotations can hold advances, so other types pass unchecked. The method
        // opens its own connection, outside any caller transaction.
        if (docType is not ("SO" or "SQ")) return null;
        await using var conn = await db.OpenConnectionAsync(ct);

        // Live advances are submitted or amended ADRs pointing directly at this document; drafts
        // and cancelled receipts do not block the cancel.
        var advances = (await conn.QueryAsync<(string DocNo, decimal GrandTotal)>(new CommandDefinition(
            "SELECT d.doc_no, d.grand_total\n" +
            "FROM doc d\n" +
            "WHERE d.company_id = @CompanyId AND d.doc_type = 'ADR' AND d.ref_doc_id = @DocId\n" +
            "  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted\n" +
            "ORDER BY d.doc_date, d.doc_no",
            new { CompanyId = companyId, DocId = docId }, cancellationToken: ct))).ToList();
        if (advances.Count == 0) return null;

        string what = docType == "SQ" ? "quotation" : "order";
        // Every blocking receipt is named in date order with its gross, e.g. a gross of 1050
        // appears as (1,050.00), so the user sees each one to cancel first.
        string list = string.Join(", ", advances.Select(a => $"{a.DocNo} ({a.GrandTotal:#,##0.00})"));
        return ApiErrors.Conflict("ADVANCE_ON_ORDER", $"Advance {list} was taken against this {what}. Cancel the advance first - that gives the money back and reverses the VAT declared when it " +
            $"was received - and then cancel the {what}.");
    }

    /// <summary>
    /// The order an advance is linked to must exist, be a submitted sales
    /// order or quotation of the same customer and currency, not be a
    /// superseded quotation, carry value, and still have room before VAT for
    /// this advance beside the others already taken against it.
    /// </summary>
    private static async Task<IResult?> CheckRoomAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid? selfId, Guid orderId, Guid partyId, string currency, decimal gross,
        decimal? ratePct, int decimals, CancellationToken ct)
    {
        // The checks run in a fixed order and the first failure is returned, so a missing or
        // wrong-type document is reported before status, party, currency or value.
        SourceRow? src = await LoadSourceAsync(conn, tx, companyId, orderId, ct);
        if (src is null)
            return ApiErrors.Validation("The sales order or quotation this advance refers to no longer exists.");

        string what = src.DocType == "SQ" ? "quotation" : "order";
        if (src.DocType is not ("SO" or "SQ"))
            return ApiErrors.Validation("An advance can only be raised against a sales order or a sales quotation.");
        if (src.Status is not ("SUBMITTED" or "AMENDED"))
            return ApiErrors.Validation($"Sales {what} {src.DocNo} is {src.Status}; submit it before taking an advance against it.");
        // Compares against the advance's party; an order with a null party never matches and is
        // refused.
        if (src.PartyId != partyId)
            return ApiErrors.Conflict("ADVANCE_ORDER_PARTY", $"Sales {what} {src.DocNo} belongs to a different customer.");
        // Currency codes compare without regard to case, so usd and USD count as the same
        // currency.
        if (!string.Equals(src.Currency, currency, StringComparison.OrdinalIgnoreCase))
            return ApiErrors.Validation($"Sales {what} {src.DocNo} is in {src.Currency}; the advance must be in the same currency.");

        // A quotation replaced by a newer revision is refused through QuotationRevisions, and its
        // error result is returned as it stands.
        if (src.DocType == "SQ" &&
            await QuotationRevisions.RejectIfSupersededAsync(conn, tx, companyId, src.Id, "advanced against", ct) is { } superseded)
            return superseded;

        // The ceiling is the order's value before VAT, e.g. grand total 10,500 with VAT 500 gives
        // 10,000. It is not clamped here, so a zero or negative value fails the tolerance test
        // next.
        decimal ceiling = src.GrandTotal - src.VatTotal;
        if (ceiling <= AdvanceOrderMath.Tolerance(decimals))
            return ApiErrors.Conflict("ADVANCE_ORDER_NO_VALUE", $"Sales {what} {src.DocNo} carries no value, so there is nothing to take an advance against.");

        // An advance without a usable tax code is valued at the default standard rate, the same
        // fallback RateSql applies to stored advances.
        decimal rate = ratePct ?? await DefaultRateAsync(conn, tx, ct);
        // selfId keeps the advance under check out of the already-taken total, so a re-save is not
        // counted twice.
        List<AdvanceLine> advances = await AdvancesOfAsync(conn, tx, companyId, orderId, selfId, decimals, ct);
        decimal already = advances.Sum(a => a.Assessable);
        // Both sides are compared before VAT: the proposed gross is reduced to its assessable
        // value at the rate, as each stored advance was in AdvancesOfAsync.
        decimal proposed = AdvanceOrderMath.AssessableOf(gross, rate, decimals);
        if (!AdvanceOrderMath.ExceedsCeiling(ceiling, already, proposed, decimals)) return null;

        // The error quotes the room left both before and including VAT; at rate 5 a room of 1,000
        // is shown as 1,000 * 105 / 100 = 1,050 gross, rounded to the currency's decimals.
        decimal room = AdvanceOrderMath.Room(ceiling, already);
        decimal roomGross = MoneyMath.Round(room * (100m + rate) / 100m, decimals);
        return ApiErrors.Conflict("ADVANCE_OVER_ORDER", $"Sales {what} {src.DocNo} covers {Money(ceiling, decimals)} before VAT and {Money(already, decimals)} has already been taken as advance, " +
            $"so at most {Money(room, decimals)} before VAT ({Money(roomGross, decimals)} including VAT) can still be advanced against it.");
    }

    /// <summary>
    /// The invoice's deduction (extra.advanceApplications) is a request while
    /// it rides in extra: the ids are read and the advances re-read from their
    /// own rows.  Each advance's own order or quotation must be one this
    /// invoice was raised from, directly or through the chain of documents
    /// it derives from.
    /// </summary>
    private static async Task<IResult?> CheckInvoiceAdvancesAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid invoiceId, List<Guid> picks, CancellationToken ct)
    {
        // The inner join on the advance's ref doc drops picks that are not ADRs of this company,
        // are deleted, or have no live linked document; those are not restricted by this check.
        var linked = (await conn.QueryAsync<LinkedAdvanceRow>(new CommandDefinition(
            "SELECT a.id AS Id, a.doc_no AS DocNo, a.ref_doc_id AS LinkId, s.doc_no AS LinkDocNo, s.doc_type AS LinkType\n" +
            "FROM doc a JOIN doc s ON s.id = a.ref_doc_id AND NOT s.is_deleted\n" +
            "WHERE a.id = ANY(@Ids) AND a.company_id = @CompanyId AND a.doc_type = 'ADR' AND NOT a.is_deleted",
            new { Ids = picks.ToArray(), CompanyId = companyId }, tx, cancellationToken: ct)))
            .ToList();
        if (linked.Count == 0) return null;

        // The ancestry is computed once and reused for every picked advance.
        var ancestors = await AncestorsAsync(conn, tx, companyId, invoiceId, ct);
        foreach (var r in linked)
        {
            // The first advance whose order is outside the invoice's ancestry fails the whole
            // check; later advances are not examined or reported.
            if (ancestors.Contains(r.LinkId)) continue;
            string what = r.LinkType == "SQ" ? "quotation" : "order";
            return ApiErrors.Conflict("ADVANCE_OTHER_ORDER", $"Advance {r.DocNo} was taken against sales {what} {r.LinkDocNo}. It can only be applied on an invoice raised from that {what}, " +
                "not on this one.");
        }
        return null;
    }

    /// <summary>
    /// Every document this one derives from: the documents whose lines it
    /// carries, the document it refers to, and theirs in turn, plus every
    /// revision of any sales quotation among them (they share the
    /// quoteRootId).  Ids only.
    /// </summary>
    private static async Task<HashSet<Guid>> AncestorsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid docId, CancellationToken ct)
    {
        // The recursive query starts from the documents owning the lines this document's lines
        // copy (via ref_line_id) and from its own ref doc, then repeats both steps from each
        // document found. UNION drops rows already produced, so a chain that loops back stops
        // growing and the recursion ends. The start document is not itself a seed.
        var ids = (await conn.QueryAsync<Guid>(new CommandDefinition(
            """
            WITH RECURSIVE up(id) AS (
              SELECT sl.doc_id
              FROM doc_line l JOIN doc_line sl ON sl.id = l.ref_line_id AND NOT sl.is_deleted
              WHERE l.doc_id = @InvoiceId AND NOT l.is_deleted
              UNION
              SELECT d.ref_doc_id FROM doc d WHERE d.id = @InvoiceId AND d.ref_doc_id IS NOT NULL
              UNION
              SELECT x.id FROM up
              CROSS JOIN LATERAL (
                SELECT sl.doc_id AS id
                FROM doc_line l JOIN doc_line sl ON sl.id = l.ref_line_id AND NOT sl.is_deleted
                WHERE l.doc_id = up.id AND NOT l.is_deleted
                UNION
                SELECT d.ref_doc_id FROM doc d WHERE d.id = up.id AND d.ref_doc_id IS NOT NULL
              ) x
            )
            SELECT id FROM up WHERE id IS NOT NULL
            """,
            new { InvoiceId = docId }, tx, cancellationToken: ct))).ToHashSet();
        // The document itself joins the lookup below, so a quotation with no
        // ancestors still gathers its own revisions.

        // One quotation and its revisions share a root, so the same advance
        // qualifies under each of them.
        var more = await conn.QueryAsync<Guid>(new CommandDefinition(
            """
            WITH roots AS (
              SELECT DISTINCT COALESCE(NULLIF(q.extra->>'quoteRootId', ''), q.id::text) AS root
              FROM doc q WHERE q.id = ANY(@Ids) AND q.doc_type = 'SQ' AND q.company_id = @CompanyId
            )
            SELECT d.id FROM doc d
            WHERE d.company_id = @CompanyId AND d.doc_type = 'SQ' AND NOT d.is_deleted
              AND (d.id::text IN (SELECT root FROM roots) OR d.extra->>'quoteRootId' IN (SELECT root FROM roots))
            """,
            new { Ids = ids.Append(docId).ToArray(), CompanyId = companyId }, tx, cancellationToken: ct));
        // A quotation's root is its quoteRootId, or its own id when that key is missing or empty;
        // every live quotation whose id or quoteRootId equals a root joins the set, and
        // HashSet.Add ignores ids already present.
        foreach (var id in more) ids.Add(id);
        return ids;
    }

    /// <summary>
    /// Reads the docId of each entry in extra.advanceApplications; entries without a docId or with
    /// a value that is not a GUID are skipped, duplicates are kept, and a missing or non-array
    /// property gives an empty list.
    /// </summary>
    private static List<Guid> ParsePickedAdvanceIds(string extra)
    {
        var ids = new List<Guid>();
        try
        {
            using var j = JsonDocument.Parse(extra);
            if (j.RootElement.TryGetProperty("advanceApplications", out var apps) &&
                apps.ValueKind == JsonValueKind.Array)
            {
                foreach (var a in apps.EnumerateArray())
                    if (a.TryGetProperty("docId", out var p) && Guid.TryParse(p.GetString(), out var id))
                        ids.Add(id);
            }
        }
        catch (JsonException) { /* extra is schemaless and may not be JSON */ }
        return ids;
    }

    internal static async Task<IResult> RoomAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // The feature gate runs before the company or user is resolved and before any connection
        // is opened.
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } gate) return gate;
        Guid companyId = await scope.CompanyIdAsync(ct);
        TalroriaUser actor = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        SourceRow? src = await LoadSourceAsync(conn, null, companyId, id, ct);
        if (src is null) return ApiErrors.NotFound($"Document {id} not found.");
        // The type test comes before the access rule, so an id that is not a sales order or
        // quotation is refused as invalid rather than by access.
        if (src.DocType is not ("SO" or "SQ"))
            return ApiErrors.Validation("Advances are raised against a sales order or a sales quotation.");
        if (DocsApi.RequireDocAccess(actor, src.DocType, "view", src.BranchId) is { } denied) return denied;

        int decimals = await DecimalsAsync(conn, null, src.Currency, ct);
        // Unlike CheckRoomAsync, the reported ceiling is clamped at zero, so an order whose VAT
        // exceeds its total shows a ceiling of 0 rather than a negative figure.
        decimal ceiling = Math.Max(0m, src.GrandTotal - src.VatTotal);
        // No advance is excluded and no transaction is used; the figures are a read-only snapshot
        // for display.
        List<AdvanceLine> advances = await AdvancesOfAsync(conn, null, companyId, id, null, decimals, ct);
        decimal already = advances.Sum(a => a.Assessable);

        // A superseded quotation is reported by the number of the revision that replaced it rather
        // than refused, unlike the save-time check.
        string? supersededBy = null;
        if (src.DocType == "SQ")
        {
            QuotationRevisions.SupersedingRow? sup =
                await QuotationRevisions.SupersededByAsync(conn, null, companyId, id, ct);
            if (sup is not null) supersededBy = sup.DocNo;
        }

        // Each listed advance carries its VAT as gross minus assessable, e.g. gross 1,050 with
        // assessable 1,000 shows 50.
        return Results.Ok(new AdvanceRoomDto(src.Id, src.DocNo, src.DocType, src.Status, src.PartyId,
            src.Currency, ceiling, already, AdvanceOrderMath.Room(ceiling, already),
            advances.Select(a => new AdvanceOfOrderDto(a.Id, a.DocNo, a.Date, a.Status, a.Gross,
                a.Assessable, a.Gross - a.Assessable)).ToList(), supersededBy));
    }

    /// <summary>
    /// Access is judged on the document's own type and branch; any document may be asked for, and
    /// one that is not a submitted or amended invoice with an applied advance gets
    /// InvoiceAdvanceSummaryDto.None.
    /// </summary>
    internal static async Task<IResult> SummaryEndpointAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } gate) return gate;
        Guid companyId = await scope.CompanyIdAsync(ct);
        TalroriaUser actor = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var head = await conn.QuerySingleOrDefaultAsync<(string DocType, Guid? BranchId)?>(new CommandDefinition(
            "SELECT doc_type AS DocType, branch_id AS BranchId FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (head is null) return ApiErrors.NotFound($"Document {id} not found.");
        if (DocsApi.RequireDocAccess(actor, head.Value.DocType, "view", head.Value.BranchId) is { } denied) return denied;

        var summary = await SummaryAsync(conn, companyId, id, ct);
        return Results.Ok(summary ?? InvoiceAdvanceSummaryDto.None);
    }

    /// <summary>
    /// The net advance applied against a sales invoice, read from the
    /// "Advance applied" and "Advance VAT reversed" ledger lines of its
    /// latest posting.  Values are translated at the rate each advance
    /// itself travelled at.  Null for anything but a submitted or amended
    /// sales invoice that carries an applied advance.
    /// </summary>
    internal static async Task<InvoiceAdvanceSummaryDto?> SummaryAsync(NpgsqlConnection conn, Guid companyId,
        Guid docId, CancellationToken ct)
    {
        InvoiceRow? d = await conn.QuerySingleOrDefaultAsync<InvoiceRow>(new CommandDefinition(
            "SELECT doc_type AS DocType, status AS Status, grand_total AS GrandTotal, currency AS Currency, fx_rate AS FxRate\n" +
            "FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = docId, CompanyId = companyId }, cancellationToken: ct));
        // Only a live sales invoice can carry an applied advance; drafts, cancelled invoices and
        // other types give null.
        if (d is null || d.DocType != "SI" || d.Status is not ("SUBMITTED" or "AMENDED"))
            return null;

        // Sums debit minus credit per advance and narration over this invoice's non-reversal
        // ledger lines numbered after its latest reversal entry, which is its current posting;
        // with no reversal the COALESCE to 0 keeps every line, and an earlier reversed posting
        // does not add in.
        var rows = (await conn.QueryAsync<LegRow>(new CommandDefinition(
            "SELECT g.against_doc_id AS AdvanceId, g.narration AS Narration, SUM(g.debit - g.credit) AS Amount\n" +
            "FROM gl_entry g\n" +
            "WHERE g.doc_id = @Id AND NOT g.is_deleted AND NOT g.is_reversal\n" +
            "  AND g.narration IN ('Advance applied', 'Advance VAT reversed')\n" +
            "  AND g.entry_no > COALESCE((SELECT MAX(r.entry_no) FROM gl_entry r\n" +
            "                             WHERE r.doc_id = @Id AND r.is_reversal AND NOT r.is_deleted), 0)\n" +
            "GROUP BY g.against_doc_id, g.narration",
            new { Id = docId }, cancellationToken: ct))).ToList();

        // netBase is the total applied in base currency over all rows, including any row with no
        // against_doc_id.
        decimal netBase = rows.Where(r => r.Narration == "Advance applied").Sum(r => r.Amount);
        // No positive applied amount means no summary; this also keeps the proration below from
        // dividing by zero.
        if (netBase <= 0m) return null;
        // vatBase is the total VAT reversed, shared out below in proportion to what each advance
        // had applied.
        decimal vatBase = rows.Where(r => r.Narration == "Advance VAT reversed").Sum(r => r.Amount);

        int decimals = await DecimalsAsync(conn, null, d.Currency, ct);

        var ids = rows.Where(r => r.AdvanceId.HasValue && r.Narration == "Advance applied")
                      .Select(r => r.AdvanceId!.Value).ToArray();
        // Each applied advance's own fx rate, 1 when its row stores none; with no ids no query is
        // run.
        var fxById = ids.Length == 0
            ? new Dictionary<Guid, decimal>()
            : (await conn.QueryAsync<(Guid Id, decimal FxRate)>(new CommandDefinition(
                "SELECT id, COALESCE(fx_rate, 1) FROM doc WHERE id = ANY(@Ids)",
                new { Ids = ids }, cancellationToken: ct)))
              .ToDictionary(x => x.Id, x => x.FxRate);

        decimal net = 0m, vat = 0m;
        var byId = new Dictionary<Guid, (decimal Net, decimal Vat)>();
        foreach (var r in rows.Where(r => r.AdvanceId.HasValue && r.Narration == "Advance applied"))
        {
            // An advance whose row was not found is translated at the invoice's own fx rate
            // instead.
            decimal fx = fxById.TryGetValue(r.AdvanceId!.Value, out var f) ? f : d.FxRate;
            decimal piece = AdvanceOrderMath.ToDocument(r.Amount, fx, decimals);
            // VAT reversed is shared by each advance's part of the applied total: with netBase
            // 1,000, vatBase 50 and this row at 300, its share is 50 * 300 / 1,000 = 15 before
            // translation.
            decimal reversed = AdvanceOrderMath.ToDocument(vatBase * r.Amount / netBase, fx, decimals);
            net += piece;
            vat += reversed;
            byId[r.AdvanceId!.Value] = byId.TryGetValue(r.AdvanceId.Value, out var kv)
                ? (kv.Net + piece, kv.Vat + reversed)
                : (piece, reversed);
        }

        // The balance comes from the invoice total and the translated advance and VAT via
        // AdvanceOrderMath.BalanceNet.
        decimal balance = AdvanceOrderMath.BalanceNet(d.GrandTotal, net, vat);

        // Applied advances are listed oldest first with the number of the document they were taken
        // against (null when none) and the latest non-cancelled ATI or ATP document referring to
        // the advance, if any.
        var applied = ids.Length == 0
            ? new List<AppliedAdvanceDto>()
            : (await conn.QueryAsync<AppliedAdvanceDto>(new CommandDefinition(
                "SELECT a.id AS DocId, a.doc_no AS DocNo, s.doc_no AS SourceDocNo, a.doc_date::text AS Date,\n" +
                "       (SELECT t.doc_no FROM doc t WHERE t.ref_doc_id = a.id AND t.doc_type IN ('ATI', 'ATP') AND t.status <> 'CANCELLED' AND NOT t.is_deleted\n" +
                "        ORDER BY t.doc_date DESC, t.doc_no DESC LIMIT 1) AS TaxInvoiceNo\n" +
                "FROM doc a LEFT JOIN doc s ON s.id = a.ref_doc_id\n" +
                "WHERE a.id = ANY(@Ids) ORDER BY a.doc_date, a.doc_no",
                new { Ids = ids }, cancellationToken: ct))).ToList();

        // For net 1,000, VAT 50 and balance 9,500 at two decimals this reads: Less: Advance
        // 1,000.00 / Less: VAT on advance 50.00 / Balance Net Value 9,500.00.
        string walkthrough = $"Less: Advance {Money(net, decimals)} / Less: VAT on advance {Money(vat, decimals)} / Balance Net Value {Money(balance, decimals)}";

        // The applied advances by their advance tax invoice number where one
        // is on file, by the receipt number when not.
        string references = string.Join(", ", applied.Select(a => a.TaxInvoiceNo ?? a.DocNo));

        // true marks a summary that carries an applied advance, alongside the invoice total and
        // currency.
        return new InvoiceAdvanceSummaryDto(true, net, vat, balance, d.GrandTotal, d.Currency, applied,
            walkthrough, references);
    }

    internal static async Task<IResult> InvoiceEndpointAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // This handler is gated on the Sales feature, while the room and summary reads need
        // Accounting.
        if (ApiErrors.FeatureGate(ent, Feature.Sales) is { } gate) return gate;
        Guid companyId = await scope.CompanyIdAsync(ct);
        TalroriaUser actor = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var head = await conn.QuerySingleOrDefaultAsync<(string DocType, Guid? BranchId)?>(new CommandDefinition(
            "SELECT doc_type AS DocType, branch_id AS BranchId FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (head is null) return ApiErrors.NotFound($"Document {id} not found.");
        if (DocsApi.RequireDocAccess(actor, head.Value.DocType, "view", head.Value.BranchId) is { } denied) return denied;

        // A non-ADR document passes the access check but yields no particulars, and is then
        // refused as invalid.
        AdvanceTaxInvoiceDto? particulars = await InvoiceParticularsAsync(conn, companyId, id, ct);
        return particulars is null ? ApiErrors.Validation("Only a customer advance receipt has advance tax invoice particulars.") : Results.Ok(particulars);
    }

    internal static async Task<AdvanceTaxInvoiceDto?> InvoiceParticularsAsync(NpgsqlConnection conn,
        Guid companyId, Guid docId, CancellationToken ct)
    {
        // The left join reads the linked order's type, number and date in the same query; a
        // deleted or missing order leaves them null, and the receipt is then described as
        // unlinked.
        AdrRow? d = await conn.QuerySingleOrDefaultAsync<AdrRow>(new CommandDefinition(
            "SELECT d.doc_type AS DocType, d.status AS Status, d.doc_date::text AS DocDate, d.currency AS Currency,\n" +
            "       d.taxable AS Taxable, d.vat_total AS VatTotal, d.grand_total AS Gross,\n" +
            "       d.extra->>'taxCode' AS TaxCode, d.ref_doc_id AS RefDocId,\n" +
            "       o.doc_type AS OrderType, o.doc_no AS OrderNo, o.doc_date::text AS OrderDate\n" +
            "FROM doc d LEFT JOIN doc o ON o.id = d.ref_doc_id AND NOT o.is_deleted\n" +
            "WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted",
            new { Id = docId, CompanyId = companyId }, cancellationToken: ct));
        if (d is null || d.DocType != "ADR") return null;

        int decimals = await DecimalsAsync(conn, null, d.Currency, ct);
        // The rate is 0 when the tax code is blank, missing or soft-deleted.
        decimal rate = string.IsNullOrWhiteSpace(d.TaxCode)
            ? 0m
            : (await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
                "SELECT rate FROM tax_code WHERE code = @Code AND NOT is_deleted",
                new { Code = d.TaxCode }, cancellationToken: ct))) ?? 0m;

        // A still-draft receipt carries no split of its own; show the split it
        // is about to post under.
        decimal taxable = d.Taxable;
        decimal vat = d.VatTotal;
        if (d.Status == "DRAFT")
        {
            // Only a draft is recomputed from gross and rate; a submitted receipt shows the
            // taxable value and VAT stored on its row.
            vat = AdvanceOrderMath.VatOf(d.Gross, rate, decimals);
            taxable = AdvanceOrderMath.AssessableOf(d.Gross, rate, decimals);
        }
        // Any VAT above zero makes the document a tax invoice with titles to match; otherwise it
        // prints as a plain advance receipt.
        bool carriesVat = vat > 0m;

        string against;
        string englishText;
        if (d.OrderNo is not null)
        {
            string kind = d.OrderType == "SQ" ? "Sales Quotation" : "Sales Order";
            // A date pattern that is not one of the allowed ones falls back
            // to the default.
            var regional = await TemplatePayload.RegionalAsync(conn, companyId, ct);
            string datePattern = Array.IndexOf(DisplaySettingsDto.Allowed, regional.DateFormat) >= 0
                ? regional.DateFormat : DisplaySettingsDto.Defaults.DateFormat;
            against = $"Advance against {kind} {d.OrderNo} ({ChequeDetails.PatternDate(d.OrderDate, datePattern)})";
            // Up to four line texts are read, the description or else the item name, and blanks
            // are dropped. Reading one more than the three shown tells whether more exist, e.g.
            // five non-blank lines yield three texts and a trailing ", ...".
            var items = (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT COALESCE(NULLIF(l.description, ''), i.name, '')\n" +
                "FROM doc_line l LEFT JOIN item i ON i.id = l.item_id\n" +
                "WHERE l.doc_id = @Id AND NOT l.is_deleted ORDER BY l.line_no LIMIT 4",
                new { Id = d.RefDocId }, cancellationToken: ct)))
                .Where(x => x.Length > 0).ToList();
            englishText = items.Count == 0 ? against : against + " - " + string.Join(", ", items.Take(3)) + (items.Count > 3 ? ", ..." : "");
        }
        else
        {
            against = "Advance payment received on account (no order or quotation linked)";
            englishText = "Advance payment received";
        }

        // The rate follows the VAT amount with at most two decimals, e.g. 5 shows as (5%) and 7.5
        // as (7.5%); with no rate only the amount is shown.
        string vatPercent = rate <= 0m ? Money(vat, decimals) : $"{Money(vat, decimals)} ({rate:0.##}%)";
        // The Arabic title is chosen by the same carriesVat test as the English one, and the
        // number label follows it.
        return new AdvanceTaxInvoiceDto(carriesVat,
            carriesVat ? "TAX INVOICE (ADVANCE)" : "ADVANCE RECEIPT", carriesVat ? "فاتورة ضريبية (دفعة مقدمة)" : "سند قبض دفعة مقدمة",
            carriesVat ? "Tax Invoice No" : "Receipt No", d.TaxCode, rate, taxable, vat, d.Gross, d.Currency,
            d.DocDate, against, englishText, vatPercent);
    }

    /// <summary>
    /// Reads the head fields the room checks need, for this company and excluding deleted rows;
    /// null when no row matches.
    /// </summary>
    private static Task<SourceRow?> LoadSourceAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid id, CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<SourceRow>(new CommandDefinition(
            "SELECT id AS Id, doc_type AS DocType, doc_no AS DocNo, status AS Status, party_id AS PartyId,\n" +
            "       currency AS Currency, grand_total AS GrandTotal, vat_total AS VatTotal, branch_id AS BranchId\n" +
            "FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));

    /// <summary>
    /// The live advances taken against an order or any document it derives
    /// from (including every revision of a quotation among them), oldest
    /// first, optionally leaving one advance out.
    /// </summary>
    private static async Task<List<AdvanceLine>> AdvancesOfAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid orderId, Guid? exceptId, int decimals, CancellationToken ct)
    {
        // The order's ancestry is included, so an advance taken on the quotation an order came
        // from, or on any revision of it, uses the same room. The order is added itself because
        // the ancestry need not contain its start.
        var ids = await AncestorsAsync(conn, tx, companyId, orderId, ct);
        ids.Add(orderId);
        // RateSql is embedded as a correlated subquery on alias d and values each advance at its
        // own tax code's rate, else the preferred standard rate, else 0. ExceptId is cast to uuid
        // so a null parameter still has a type.
        var rows = (await conn.QueryAsync<AdvanceRaw>(new CommandDefinition(
            "SELECT d.id AS Id, d.doc_no AS DocNo, d.doc_date::text AS Date, d.status AS Status,\n" +
            "       d.grand_total AS Gross, " + RateSql + " AS Rate\n" +
            "FROM doc d\n" +
            "WHERE d.company_id = @CompanyId AND d.doc_type = 'ADR' AND NOT d.is_deleted\n" +
            "  AND d.status IN ('SUBMITTED', 'AMENDED') AND d.ref_doc_id = ANY(@OrderIds)\n" +
            "  AND (@ExceptId::uuid IS NULL OR d.id <> @ExceptId)\n" +
            "ORDER BY d.doc_date, d.doc_no",
            new { CompanyId = companyId, OrderIds = ids.ToArray(), ExceptId = exceptId },
            tx, cancellationToken: ct))).ToList();

        return rows.Select(r => new AdvanceLine(r.Id, r.DocNo, r.Date, r.Status, r.Gross,
            AdvanceOrderMath.AssessableOf(r.Gross, r.Rate, decimals))).ToList();
    }

    /// <summary>
    /// Applies the same preference as RateSql's fallback: SR5 first, then the highest positive
    /// active standard rate, ties broken by code; 0 when none exists.
    /// </summary>
    private static async Task<decimal> DefaultRateAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, CancellationToken ct)
        => await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            "SELECT rate FROM tax_code WHERE kind = 'SR' AND rate > 0 AND is_active AND NOT is_deleted\n" +
            "ORDER BY CASE WHEN code = 'SR5' THEN 0 ELSE 1 END, rate DESC, code LIMIT 1",
            null, tx, cancellationToken: ct)) ?? 0m;

    private static async Task<int> DecimalsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        string currency, CancellationToken ct)
    {
        int? decimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals FROM currency WHERE code = @Code AND NOT is_deleted",
            new { Code = currency }, tx, cancellationToken: ct));
        // A currency not on file is treated as having 2 decimals before
        // MoneyMath.NormalizeDecimals is applied.
        return MoneyMath.NormalizeDecimals(decimals ?? 2);
    }

    /// <summary>
    /// Formats with thousands separators and the given number of decimals in the invariant culture,
    /// e.g. 1234.5 at 2 gives 1,234.50; negative decimals count as 0, and any trailing point is
    /// trimmed.
    /// </summary>
    private static string Money(decimal v, int decimals)
        => v.ToString("#,##0." + new string('0', Math.Max(0, decimals)), CultureInfo.InvariantCulture).TrimEnd('.');

    /// <summary>
    /// Dapper maps the aliased columns of CheckAsync's query onto these properties; Extra holds the
    /// raw extra JSON as text.
    /// </summary>
    private sealed class GateRow
    {
        public string DocType { get; set; } = "";
        public Guid? PartyId { get; set; }
        public string Currency { get; set; } = "";
        public decimal GrandTotal { get; set; }
        public Guid? RefDocId { get; set; }
        public string? TaxCode { get; set; }
        public string? Extra { get; set; }
    }

    /// <summary>
    /// The head of a referenced order or quotation as LoadSourceAsync reads it, including its
    /// branch for access checks.
    /// </summary>
    private sealed class SourceRow
    {
        public Guid Id { get; set; }
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string Status { get; set; } = "";
        public Guid? PartyId { get; set; }
        public string Currency { get; set; } = "";
        public decimal GrandTotal { get; set; }
        public decimal VatTotal { get; set; }
        public Guid? BranchId { get; set; }
    }

    /// <summary>
    /// One stored advance with its rate as resolved by RateSql, before it is reduced to its
    /// assessable value.
    /// </summary>
    private sealed class AdvanceRaw
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        public decimal Gross { get; set; }
        public decimal Rate { get; set; }
    }

    /// <summary>
    /// An advance with Assessable, its value before VAT at its own rate, which the room checks sum.
    /// </summary>
    private sealed record AdvanceLine(Guid Id, string DocNo, string Date, string Status,
        decimal Gross, decimal Assessable);

    /// <summary>
    /// A picked advance joined to the document it was taken against; LinkId is the id tested
    /// against the invoice's ancestry.
    /// </summary>
    private sealed class LinkedAdvanceRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public Guid LinkId { get; set; }
        public string LinkDocNo { get; set; } = "";
        public string LinkType { get; set; } = "";
    }

    private sealed class InvoiceRow
    {
        public string DocType { get; set; } = "";
        public string Status { get; set; } = "";
        public string Currency { get; set; } = "";
        public decimal GrandTotal { get; set; }
        public decimal FxRate { get; set; } = 1m;
    }

    /// <summary>
    /// The receipt row with its linked order's fields; the order columns are null when nothing live
    /// is linked.
    /// </summary>
    private sealed class AdrRow
    {
        public string DocType { get; set; } = "";
        public string Status { get; set; } = "";
        public string DocDate { get; set; } = "";
        public string Currency { get; set; } = "";
        public decimal Taxable { get; set; }
        public decimal VatTotal { get; set; }
        public decimal Gross { get; set; }
        public string? TaxCode { get; set; }
        public Guid? RefDocId { get; set; }
        public string? OrderType { get; set; }
        public string? OrderNo { get; set; }
        public string? OrderDate { get; set; }
    }

    /// <summary>
    /// One ledger group read by SummaryAsync: the advance it is against, the narration, and debit
    /// minus credit summed.
    /// </summary>
    private sealed class LegRow
    {
        public Guid? AdvanceId { get; set; }
        public string Narration { get; set; } = "";
        public decimal Amount { get; set; }
    }
}
