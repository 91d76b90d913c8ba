using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Guards that a document only references ACTIVE masters. An inactive master is excluded
/// from new documents; a request that names one fails with MASTER_INACTIVE (HTTP 422).
///
/// - Returns (SR/PR/CN) are never checked.
/// - SETTLEMENTS: RV/PV may reference a customer/supplier that has since turned inactive,
///   to collect/pay off its open balance. A party on such a voucher passes when the voucher
///   carries allocations, or when the party still has a nonzero gl_entry balance. Every
///   other master on the same document is checked as for any other voucher.
/// - ADJUSTMENT documents: party references are not checked.
/// </summary>
internal static class MasterActiveGuard
{
    public const string ErrorCode = "MASTER_INACTIVE";

    /// SQL predicates over the transaction-local 'talroria.allow_inactive' setting:
    ///   'ALL'   = every check is relaxed.
    ///   'PARTY' = only party checks are relaxed.
    /// An unset value checks normally.
    internal const string AllowAll =
        "COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL'";

    internal const string AllowParty =
        "COALESCE(current_setting('talroria.allow_inactive', true), '') IN ('ALL', 'PARTY')";

    internal static Task SetLenientAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        string mode, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "SELECT set_config('talroria.allow_inactive', @Mode, true)",
            new { Mode = mode }, tx, cancellationToken: ct));

    internal static IResult Refuse(string what, string display) =>
        Results.Json(
            new ApiError(ErrorCode,
                Cap(what) + " " + display + " is inactive, so it cannot be used on a new document. Make it active in its master, or pick another."),
            statusCode: 422);

    private sealed record Spec(string Table, string Label, bool CompanyScoped,
        string CodeSql, string NameSql);

    /// <summary>Table name -> the table to probe, the user facing noun, a SQL expression for
    /// its business code, and its display name. Every name is a STATIC literal of this map,
    /// never request data, so building dynamic SQL from it cannot inject.</summary>
    private static readonly Dictionary<string, Spec> Specs = new(StringComparer.Ordinal)
    {
        ["party"] = new("party", "party", true, "code", "name"),
        ["item"] = new("item", "item", true, "code", "name"),
        ["warehouse"] = new("warehouse", "warehouse", true, "code", "name"),
        ["account"] = new("account", "account", true, "code", "name"),
        ["cost_center"] = new("cost_center", "cost centre", true, "code", "name"),
        ["job_center"] = new("job_center", "job centre", true, "code", "name"),
        ["project_center"] = new("project_center", "project centre", true, "code", "name"),
        // A price list row may have a NULL code; COALESCE keeps the match honest for such a row.
        ["price_list"] = new("price_list", "price list", true, "COALESCE(code, '')", "name"),
        ["payment_term"] = new("payment_term", "payment term", true, "code", "name"),
        ["payment_mode"] = new("payment_mode", "payment mode", true, "code", "name"),
        ["bank_account"] = new("bank_account", "bank account", true, "COALESCE(code, '')", "name"),
        ["tax_code"] = new("tax_code", "tax code", false, "code", "name"),
        ["employee"] = new("employee", "employee", true, "code", "name"),
        ["rack"] = new("rack", "rack", true, "code", "COALESCE(description, code)"),
        ["currency"] = new("currency", "currency", false, "code", "name"),
    };

    internal sealed class Refs
    {
        internal Refs Id(string table, Guid? id)
        {
            if (id is { } guid && guid != Guid.Empty) Slot(table).Item1.Add(guid);
            return this;
        }

        internal Refs Code(string table, string? code)
        {
            var cleaned = Clean(code);
            if (cleaned != null) Slot(table).Item2.Add(cleaned);
            return this;
        }

        internal IEnumerable<KeyValuePair<string, (HashSet<Guid> Ids, HashSet<string> Codes)>> All =>
            _by;

        internal bool Remove(string table) => _by.Remove(table);

        private (HashSet<Guid> Ids, HashSet<string> Codes) Slot(string table)
        {
            if (!_by.TryGetValue(table, out var slot))
                _by[table] = slot = (new HashSet<Guid>(), new HashSet<string>(StringComparer.Ordinal));
            return slot;
        }

        // Codes are trimmed and upper-cased, then matched ordinally against UPPER(code).
        private static string? Clean(string? code) =>
            string.IsNullOrWhiteSpace(code) ? null : code.Trim().ToUpperInvariant();

        private readonly Dictionary<string, (HashSet<Guid> Ids, HashSet<string> Codes)> _by =
            new(StringComparer.Ordinal);
    }

    /// <summary>The head references a saved document carries (columns and extra).</summary>
    private sealed record StoredHead(
        string DocType, Guid? PartyId, Guid? WarehouseId, Guid? PriceListId,
        string? CostCenterCode, string? JobCenterCode, string? ProjectCenterCode,
        string? PaymentTermCode, string? PriceListCode, string? SalespersonCode,
        string? BuyerCode, string? BankAccountCode, string? Source);

    private sealed record StoredLine(Guid? ItemId, Guid? WarehouseId, Guid? TaxCodeId);

    private sealed record StoredPayment(Guid? ModeId, Guid? BankAccountId);

    /// <summary>A journal line read from extra.lines. PartyId stays a string here; a value
    /// that is not a GUID is skipped.</summary>
    private sealed record StoredJvLine(
        string? AccountCode, string? CostCenterCode, string? JobCenterCode,
        string? ProjectCenterCode, string? TaxCode, string? PartyId);

    /// <summary>Reads the saved document's references off doc/doc_line/doc_payment/
    /// doc.extra and checks them all against the active flag of their masters.</summary>
    internal static async Task<IResult?> CheckStoredDocAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId,
        CancellationToken ct)
    {
        var head = await conn.QuerySingleOrDefaultAsync<StoredHead>(new CommandDefinition(
            // Source tells an ADJUSTMENT document apart from an ordinary one.
            """
            SELECT doc_type AS DocType, party_id AS PartyId, warehouse_id AS WarehouseId, price_list_id AS PriceListId,
                   extra->>'costCenterCode' AS CostCenterCode, extra->>'jobCenterCode' AS JobCenterCode,
                   extra->>'projectCenterCode' AS ProjectCenterCode, extra->>'paymentTermCode' AS PaymentTermCode,
                   extra->>'priceListCode' AS PriceListCode, extra->>'salespersonCode' AS SalespersonCode,
                   extra->>'buyerCode' AS BuyerCode, extra->>'bankAccountCode' AS BankAccountCode,
                   COALESCE(extra->>'source', '') AS Source
            FROM doc WHERE id = @DocId AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        if (head == null || head.DocType is "SR" or "PR" or "CN") return null;

        var settles = head.DocType is "RV" or "PV";
        var adjustment = string.Equals(head.Source, "ADJUSTMENT", StringComparison.OrdinalIgnoreCase);
        var refs = new Refs();
        if (!adjustment) refs.Id("party", head.PartyId);
        refs.Id("warehouse", head.WarehouseId).Id("price_list", head.PriceListId)
            .Code("cost_center", head.CostCenterCode).Code("job_center", head.JobCenterCode)
            .Code("project_center", head.ProjectCenterCode).Code("payment_term", head.PaymentTermCode)
            .Code("price_list", head.PriceListCode).Code("employee", head.SalespersonCode)
            .Code("employee", head.BuyerCode).Code("bank_account", head.BankAccountCode);

        var lines = await conn.QueryAsync<StoredLine>(new CommandDefinition(
            "SELECT item_id AS ItemId, warehouse_id AS WarehouseId, tax_code_id AS TaxCodeId\n" +
            "FROM doc_line WHERE doc_id = @DocId AND NOT is_deleted",
            new { DocId = docId }, tx, cancellationToken: ct));
        foreach (var line in lines)
            refs.Id("item", line.ItemId).Id("warehouse", line.WarehouseId).Id("tax_code", line.TaxCodeId);

        var payments = await conn.QueryAsync<StoredPayment>(new CommandDefinition(
            "SELECT mode_id AS ModeId, bank_account_id AS BankAccountId\n" +
            "FROM doc_payment WHERE doc_id = @DocId AND NOT is_deleted",
            new { DocId = docId }, tx, cancellationToken: ct));
        foreach (var payment in payments)
            refs.Id("payment_mode", payment.ModeId).Id("bank_account", payment.BankAccountId);

        var jvLines = await conn.QueryAsync<StoredJvLine>(new CommandDefinition(
            // A line with allocations, or any line of an ADJUSTMENT document, yields no party.
            "SELECT l->>'accountCode' AS AccountCode, l->>'costCenterCode' AS CostCenterCode,\n" +
            "       l->>'jobCenterCode' AS JobCenterCode, l->>'projectCenterCode' AS ProjectCenterCode,\n" +
            "       l->>'taxCode' AS TaxCode,\n" +
            "       CASE WHEN l ? 'allocations' OR @Adjustment THEN NULL ELSE l->>'partyId' END AS PartyId\n" +
            "FROM doc d, LATERAL jsonb_array_elements(CASE WHEN jsonb_typeof(d.extra->'lines') = 'array' THEN d.extra->'lines' ELSE '[]'::jsonb END) l\n" +
            "WHERE d.id = @DocId",
            new { DocId = docId, Adjustment = adjustment }, tx, cancellationToken: ct));
        foreach (var line in jvLines)
        {
            refs.Code("account", line.AccountCode).Code("cost_center", line.CostCenterCode)
                .Code("job_center", line.JobCenterCode).Code("project_center", line.ProjectCenterCode)
                .Code("tax_code", line.TaxCode);
            if (Guid.TryParse(line.PartyId, out var partyId)) refs.Id("party", partyId);
        }

        // A settlement voucher that carries allocations settles its party legs, so those
        // parties pass even if inactive.
        if (settles)
        {
            var hasWork = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT COALESCE(jsonb_typeof(extra->'allocations') = 'array' AND jsonb_array_length(extra->'allocations') > 0, false)\n" +
                "FROM doc WHERE id = @DocId",
                new { DocId = docId }, tx, cancellationToken: ct));
            return await CheckAsync(conn, tx, companyId, refs, partySettles: hasWork, settlementVoucher: true, ct);
        }
        return await CheckAsync(conn, tx, companyId, refs, partySettles: false, settlementVoucher: false, ct);
    }

    private static async Task<IResult?> CheckAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Refs refs, bool partySettles, bool settlementVoucher, CancellationToken ct)
    {
        var found = new List<string>();
        foreach (var (table, slot) in refs.All)
        {
            if (slot.Ids.Count == 0 && slot.Codes.Count == 0) continue;
            var spec = Specs[table];
            var scope = spec.CompanyScoped ? " AND company_id = @CompanyId" : "";
            var rows = (await conn.QueryAsync<Hit>(new CommandDefinition(
                $"SELECT {spec.CodeSql} AS Code, {spec.NameSql} AS Name\n" +
                $"FROM {spec.Table}\n" +
                $"WHERE (id = ANY(@Ids) OR UPPER({spec.CodeSql}) = ANY(@Codes))\n" +
                $"  AND NOT is_active AND NOT is_deleted{scope}\n" +
                "ORDER BY 1\nLIMIT 3",
                new { Ids = slot.Ids.ToArray(), Codes = slot.Codes.ToArray(), CompanyId = companyId },
                tx, cancellationToken: ct))).ToList();
            if (rows.Count == 0) continue;

            // Settlement parties: they pass when the voucher settles allocations, or when each
            // of them still has a nonzero open balance to collect or pay off.
            if (table == "party" && settlementVoucher)
            {
                if (partySettles) continue;
                var allowed = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    "SELECT NOT EXISTS (\n" +
                    "  SELECT 1 FROM party p\n" +
                    "  WHERE (p.id = ANY(@Ids) OR UPPER(p.code) = ANY(@Codes)) AND p.company_id = @CompanyId\n" +
                    "    AND NOT p.is_active AND NOT p.is_deleted\n" +
                    "    AND COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g\n" +
                    "      WHERE g.company_id = @CompanyId AND g.party_id = p.id AND NOT g.is_deleted), 0) = 0)",
                    new { Ids = slot.Ids.ToArray(), Codes = slot.Codes.ToArray(), CompanyId = companyId },
                    tx, cancellationToken: ct));
                if (allowed) continue;
            }
            foreach (var hit in rows)
                found.Add(spec.Label + " " + (string.IsNullOrWhiteSpace(hit.Code) ? hit.Name : hit.Code + " - " + hit.Name));
        }
        if (found.Count == 0) return null;

        var shown = string.Join("; ", found.Take(5));
        return Results.Json(
            new ApiError(ErrorCode,
                found.Count == 1
                    ? Cap(found[0]) + " is inactive, so it cannot be used on a new document. Make it active in its master, or pick another."
                    : "These records are inactive, so they cannot be used on a new document: " + shown + ". Make them active in their masters, or pick others."),
            statusCode: 422);
    }

    private static string Cap(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>The guard for documents submitted over the API. Covers the document's own
    /// claimed references. On a settlement voucher with allocations, its party references
    /// are treated as settlement legs and pass.</summary>
    internal static async Task<IResult?> CheckRequestAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, string docType, DocSubmitRequest req, CancellationToken ct)
    {
        if (docType is "SR" or "PR" or "CN") return null;
        var settlementVoucher = docType is "RV" or "PV";
        var adjustment = string.Equals(req.Source, "ADJUSTMENT", StringComparison.OrdinalIgnoreCase);

        var refs = new Refs();
        refs.Id("party", req.PartyId).Code("party", req.PartyCode);
        refs.Code("warehouse", req.WarehouseCode).Code("warehouse", req.FromWarehouseCode)
            .Code("warehouse", req.ToWarehouseCode).Code("warehouse", req.TransitWarehouseCode);
        refs.Code("price_list", req.PriceListCode).Code("payment_term", req.PaymentTermCode)
            .Code("employee", req.SalespersonCode).Code("employee", req.BuyerCode);
        refs.Code("cost_center", req.CostCenterCode).Code("job_center", req.JobCenterCode)
            .Code("project_center", req.ProjectCenterCode).Code("bank_account", req.BankAccountCode);
        refs.Code("payment_mode", req.ModeCode).Code("tax_code", req.TaxCode);
        foreach (var account in new[]
                 { req.AccountCode, req.FromAccountCode, req.ToAccountCode, req.OffsetAccountCode,
                   req.ExpenseAccountCode, req.ChargesAccountCode, req.ClearingAccountCode,
                   req.DifferenceAccountCode })
            refs.Code("account", account);
        if (req.Payments != null)
            foreach (var payment in req.Payments) refs.Code("payment_mode", payment.ModeCode);
        if (req.Lines != null)
        {
            foreach (var line in req.Lines)
            {
                refs.Code("item", line.ItemCode).Code("warehouse", line.WarehouseCode)
                    .Code("tax_code", line.TaxCode).Code("account", line.AccountCode)
                    .Code("cost_center", line.CostCenterCode).Code("job_center", line.JobCenterCode)
                    .Code("project_center", line.ProjectCenterCode);
                if (line.Allocations is not { Count: > 0 }
                    && !adjustment) refs.Id("party", line.PartyId).Code("party", line.PartyCode);
            }
        }
        // An ADJUSTMENT document's party references are not checked.
        if (adjustment) refs.Remove("party");

        return await CheckAsync(conn, tx, companyId, refs,
            partySettles: settlementVoucher && req.Allocations is { Count: > 0 },
            settlementVoucher, ct);
    }

    private sealed record Hit(string Code, string Name);
}
