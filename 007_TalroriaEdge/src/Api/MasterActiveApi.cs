/*
 * Maps a PATCH …/active route and a GET …/usage route for every entry in the Masters table, so
 * each master kind follows the same flow. The request scope supplies the company and user, the row
 * is loaded (not deleted, and limited to the caller's company where the entry says so), and then
 * the entitlement gate is applied. A deactivation first runs BlockAsync, whose message becomes a
 * validation error, and then WarningsAsync, whose non-empty list turns an unconfirmed request into
 * a 409 carrying that list. The usage route runs the same two checks but writes nothing, so the
 * confirm dialog sees what a deactivation would report. Each Master entry supplies the table name
 * and SQL fragments spliced into every query, and Row carries the flags the hard rules switch on.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

// Sets / clears a master's IsActive flag: one patch endpoint per master kind,
// gated by its own entitlement, acting on an existing, not-deleted row of the
// caller's company. A usage endpoint next to it reports what still depends on
// the record, for the confirm dialog.
//
// Some masters carry a hard rule on top of that, checked before any
// confirmation is asked for, because a confirm answer can never override them:
// - the company's base currency
// - the only branch / the only warehouse left active
// - an account flagged as a system account
// - a default price list or a default payment term, which needs another one of
//   the same kind made default first
internal static class MasterActiveApi
{
    // One mapped master: its kind, route segment, table, whether rows are
    // scoped to the company, the SQL for its code (cheque_format has no code
    // column, so the code is NULL), the SQL for its display name (rack falls
    // back to its code, designation uses its title), the entitlement that
    // gates it, and the label used in messages.
    private static readonly Master[] Masters =
    [
        new("party", "parties", "party", true,
            "code", "name", Feature.Party, "party"),
        new("item", "items", "item", true,
            "code", "name", Feature.Item, "item"),
        new("item-group", "items/masters/group", "item_group", true,
            "code", "name", Feature.Item, "item group"),
        new("item-category", "items/masters/category", "item_category", true,
            "code", "name", Feature.Item, "item category"),
        new("item-brand", "items/masters/brand", "item_brand", true,
            "code", "name", Feature.Item, "item brand"),
        new("uom", "items/masters/uom", "uom", false,
            "code", "name", Feature.Item, "unit of measure"),
        new("tax-code", "tax-codes", "tax_code", false,
            "code", "name", Feature.TaxStatutory, "tax code"),
        new("warehouse", "warehouses", "warehouse", true,
            "code", "name", Feature.Item, "warehouse"),
        new("rack", "warehouses/racks", "rack", true,
            "code", "COALESCE(description, code)", Feature.Item, "rack"),
        new("branch", "branches", "branch", true,
            "code", "name", Feature.Item, "branch"),
        new("price-list", "price-lists", "price_list", true,
            "code", "name", Feature.Item, "price list"),
        new("discount-rule", "discount-rules", "discount_rule", true,
            "code", "name", Feature.Item, "discount rule"),
        new("employee", "employees", "employee", true,
            "code", "name", Feature.Hr, "employee"),
        new("department", "employees/departments", "department", true,
            "code", "name", Feature.Hr, "department"),
        new("designation", "employees/designations", "designation", true,
            "code", "title", Feature.Hr, "designation"),
        new("account", "accounts", "account", true,
            "code", "name", Feature.Accounting, "account"),
        new("cost-center", "settings/cost-centers", "cost_center", true,
            "code", "name", Feature.Accounting, "cost centre"),
        new("job-center", "settings/job-centers", "job_center", true,
            "code", "name", Feature.Accounting, "job centre"),
        new("project-center", "settings/project-centers", "project_center", true,
            "code", "name", Feature.Accounting, "project centre"),
        new("bank-account", "settings/bank-accounts", "bank_account", true,
            "code", "name", Feature.Accounting, "bank account"),
        new("territory", "settings/territories", "territory", true,
            "code", "name", Feature.Party, "territory"),
        new("payment-term", "settings/payment-terms", "payment_term", true,
            "code", "name", Feature.Accounting, "payment term"),
        new("payment-mode", "payment-modes", "payment_mode", true,
            "code", "name", Feature.Accounting, "payment mode"),
        new("currency", "currencies", "currency", false,
            "code", "name", Feature.Accounting, "currency"),
        new("cheque-format", "cheque/formats", "cheque_format", true,
            "NULL", "name", Feature.Accounting, "cheque format"),
        new("rcm-category", "settings/rcm-categories", "rcm_category", true,
            "code", "name", Feature.TaxStatutory, "RCM category")
    ];

    // The master kinds this patch pattern serves.
    internal static IReadOnlyList<string> Kinds => [.. Masters.Select(m => m.Kind)];

    /// <summary>
    /// Registers two routes per Masters entry. Each lambda captures the loop variable `master`, and
    /// a C# foreach variable is fresh on every iteration, so each route keeps its own entry.
    /// </summary>
    public static void Map(RouteGroupBuilder api)
    {
        foreach (var master in Masters)
        {
            // For the rack entry this gives PATCH /warehouses/racks/{id}/active. The {id:guid}
            // constraint means an id that is not a GUID never reaches the handler.
            api.MapPatch("/" + master.Route + "/{id:guid}/active", (Guid id, MasterActiveRequest req, IEntitlements ent,
                NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, SecuritySchema schema, CancellationToken ct)
                => SetActiveAsync(master, id, req, ent, db, scope, users, schema, ct));

            // Advisory warnings / still-in-use report the confirm dialog
            // reads; never blocks anything itself.
            api.MapGet("/" + master.Route + "/{id:guid}/usage", (Guid id, IEntitlements ent,
                NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, SecuritySchema schema, CancellationToken ct)
                => UsageAsync(master, id, ent, db, scope, users, schema, ct));
        }
    }

    // Flips one master's active flag by kind. The lookup throws
    // InvalidOperationException on a kind it does not serve rather than
    // silently doing nothing.
    internal static Task<IResult> SetActiveByKindAsync(string kind, Guid id, MasterActiveRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, SecuritySchema schema, CancellationToken ct)
        => SetActiveAsync(Masters.Single(m => m.Kind == kind), id, req, ent, db, scope, users, schema, ct);

    // The still-in-use / warnings report, by kind, with the same lookup as
    // `SetActiveByKindAsync`.
    internal static Task<IResult> UsageByKindAsync(string kind, Guid id, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, SecuritySchema schema, CancellationToken ct)
        => UsageAsync(Masters.Single(m => m.Kind == kind), id, ent, db, scope, users, schema, ct);

    // Sets / clears one master's IsActive flag. `Confirm` does not bypass the
    // hard-block rules above: those are checked first and return a validation
    // error. Deactivating a master still in use returns 409 MASTER_IN_USE with
    // the warnings report until the caller re-sends with Confirm true.
    // Re-activation is unguarded either way.
    private static async Task<IResult> SetActiveAsync(Master m, Guid id, MasterActiveRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, SecuritySchema schema, CancellationToken ct)
    {
        // Company and user come from the request scope, never from the body. The company id is
        // passed to queries even for masters not scoped to a company, where the WHERE clause does
        // not use it.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        // One connection is opened for the whole request and disposed at its end. The load, the
        // rule checks, the update and the final warnings all run on it, in that order.
        await using var conn = await db.OpenConnectionAsync(ct);
        // A missing row, a soft-deleted row and another company's row all come back as null here,
        // so all three give the same 404.
        var row = await LoadAsync(conn, m, companyId, id, ct);
        if (row is null)
        {
            return ApiErrors.NotFound($"The {m.Label} was not found.");
        }

        // The gate runs after the load because for parties it depends on the loaded party kind. A
        // non-null result is sent back unchanged.
        var gate = await GateAsync(m, row, ent, users, schema, ct);
        if (gate is not null)
        {
            return gate;
        }

        var display = Display(row);
        // Asking for the state the row already has is a no-op. It writes nothing, skips every rule
        // and warning, and answers 200 with a zero warning count, so re-sending the same request
        // is harmless.
        if (row.IsActive == req.IsActive)
        {
            return Results.Ok(new MasterActiveResultDto(m.Kind, id, display, row.IsActive, 0, null));
        }

        // Hard-block rules first: no 409-then-confirm round trip, and no
        // confirm answer overrides them.
        if (!req.IsActive && await BlockAsync(conn, m, companyId, id, row, ct) is { } blocked)
        {
            // The rule's message becomes a validation error. Nothing has been written at this
            // point.
            return ApiErrors.Validation(blocked);
        }

        // Only an explicit Confirm of true skips this check; any other value leads to the warnings
        // lookup.
        if (!req.IsActive && req.Confirm != true)
        {
            // Warnings are fetched only when confirmation is missing. An empty list lets the
            // deactivation go ahead with no round trip, for example a unit of measure that no
            // active item uses.
            var warnings = await WarningsAsync(conn, m, companyId, id, ct);
            if (warnings.Count > 0)
            {
                // The 409 body carries the MASTER_IN_USE code, a sentence built from the display
                // text, and the same warning list the usage route returns. The client can show it
                // and re-send with Confirm true.
                return Results.Json(new MasterInUseResponse(
                    "MASTER_IN_USE",
                    $"{Capitalise(display)} is still in use. Deactivating keeps all history and reports; it can no longer be picked for new documents.",
                    warnings),
                    statusCode: StatusCodes.Status409Conflict);
            }
        }

        // The table name and the optional company filter are spliced in from the Master entry, not
        // from the request; the values go in as parameters. The same NOT is_deleted and company
        // filters as LoadAsync keep the write on the row that was loaded.
        var sql = $@"UPDATE {m.Table}
SET is_active = @Active, updated_by = @UserId
WHERE id = @Id AND NOT is_deleted" + (m.CompanyScoped ? " AND company_id = @CompanyId" : "");
        await conn.ExecuteAsync(new CommandDefinition(
            sql, new { Active = req.IsActive, UserId = userId, Id = id, CompanyId = companyId }, cancellationToken: ct));

        // The result echoes the name as loaded, with the requested state; a deactivated record
        // also reports what still refers to it (kept history, no new picks).
        var left = req.IsActive ? Array.Empty<MasterWarningDto>() : await WarningsAsync(conn, m, companyId, id, ct);
        // Warning messages are joined with single spaces into one summary string, or null when
        // there are none. A re-activation skips the lookup and reports zero.
        return Results.Ok(new MasterActiveResultDto(m.Kind, id, display, req.IsActive, left.Count,
            left.Count == 0 ? null : string.Join(" ", left.Select(w => w.Message))));
    }

    /// <summary>
    /// Read-only counterpart of SetActiveAsync, used by the confirm dialog. It does the same scope
    /// resolution, load, 404 and gate, then adds the warnings and the blocker, with no request body
    /// and no write. Only the company id is resolved; the user id is not needed.
    /// </summary>
    private static async Task<IResult> UsageAsync(Master m, Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, SecuritySchema schema, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var row = await LoadAsync(conn, m, companyId, id, ct);
        if (row is null)
        {
            return ApiErrors.NotFound($"The {m.Label} was not found.");
        }

        var gate = await GateAsync(m, row, ent, users, schema, ct);
        if (gate is not null)
        {
            return gate;
        }

        // Warnings are computed whatever the current state, so an inactive record still reports
        // what refers to it.
        var warnings = await WarningsAsync(conn, m, companyId, id, ct);
        // Blocker: the hard rule that would refuse a deactivation (only an active record can be
        // deactivated).
        var blocker = row.IsActive ? await BlockAsync(conn, m, companyId, id, row, ct) : null;
        // The summary is joined the same way as in SetActiveAsync's result, so both screens show
        // the same text.
        return Results.Ok(new MasterUsageDto(m.Kind, id, Display(row), row.IsActive, warnings.Count,
            warnings.Count == 0 ? null : string.Join(" ", warnings.Select(w => w.Message)), blocker));
    }

    /// <summary>
    /// Reads one row into Row. Columns a table lacks are replaced by constants, so one SELECT shape
    /// and one Row mapping serve every master. Only party supplies Kind, only account supplies
    /// IsSystem, price_list and payment_term supply IsDefault, and currency supplies IsBase.
    /// </summary>
    private static async Task<Row?> LoadAsync(NpgsqlConnection conn, Master m, Guid companyId, Guid id, CancellationToken ct)
    {
        // The cast gives the null a text type, so the Kind column has a definite type when it is
        // mapped into Row.Kind.
        string kindSql = m.Table == "party" ? "kind" : "NULL::text";
        string isSystemSql = m.Table == "account" ? "is_system" : "false";
        string isDefaultSql = m.Table is "price_list" or "payment_term" ? "is_default" : "false";
        // COALESCE turns a null is_base into false, so it fits the non-nullable IsBase.
        string isBaseSql = m.Table == "currency" ? "COALESCE(is_base, false)" : "false";
        // The aliases match Row's constructor parameter names, which is how Dapper fills the
        // positional record.
        var sql = $@"SELECT {m.CodeSql} AS Code, {m.NameSql} AS Name, is_active AS IsActive, {kindSql} AS Kind,
       {isSystemSql} AS IsSystem, {isDefaultSql} AS IsDefault, {isBaseSql} AS IsBase
FROM {m.Table}
WHERE id = @Id AND NOT is_deleted" + (m.CompanyScoped ? " AND company_id = @CompanyId" : "");
        // QuerySingleOrDefault returns null when no row matches and throws if more than one does,
        // so id and the filters are expected to pick out at most one row.
        return await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(sql, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
    }

    /// <summary>
    /// Builds the text used in messages. Code "C1" with name "Main" gives "C1 - Main"; a code with
    /// a blank name gives just the code; a blank code gives the name; if the name is also null, it
    /// gives "this record". For cheque_format, whose code is always NULL, this is the name.
    /// </summary>
    private static string Display(Row r) =>
        !string.IsNullOrWhiteSpace(r.Code)
            ? (!string.IsNullOrWhiteSpace(r.Name) ? $"{r.Code} - {r.Name}" : r.Code)
            : (r.Name ?? "this record");

    // Capitalises the first letter for a sentence start, without mangling an
    // already-uppercase acronym ("GST slab" stays "GST slab").
    private static string Capitalise(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Returns null to allow the call, or else the IResult to send back. A party is gated by its
    /// own kind: first the feature gate for that kind, then a permission check for the "amend"
    /// action, with a null kind treated as CUSTOMER. The party entry's Feature.Party is not
    /// consulted here; every other master uses the Feature from its Masters entry.
    /// </summary>
    private static async Task<IResult?> GateAsync(Master m, Row row, IEntitlements ent, IUserContextAccessor users,
        SecuritySchema schema, CancellationToken ct)
    {
        if (m.Table == "party")
        {
            if (PartiesApi.FeatureGateForPartyKind(ent, row.Kind) is { } gate)
            {
                return gate;
            }
            return await PartiesApi.DenyMutationAsync(users, schema, row.Kind ?? "CUSTOMER", "amend", ct);
        }
        return ApiErrors.FeatureGate(ent, m.Feature);
    }

    /// <summary>
    /// Returns the message of the first hard rule that refuses deactivation, or null. The switch
    /// picks a case by table and the when clause decides. A table whose guard is false matches no
    /// later case and reaches default, which returns null. Only the currency, branch and warehouse
    /// guards query the database, and only when their table matches.
    /// </summary>
    private static async Task<string?> BlockAsync(NpgsqlConnection conn, Master m, Guid companyId, Guid id, Row row, CancellationToken ct)
    {
        var display = Display(row);
        switch (m.Table)
        {
            case "account" when row.IsSystem:
                return $"{Capitalise(display)} is a system account and cannot be deactivated.";
            // A currency is blocked when its own is_base flag is set or when its code matches the
            // company's base_currency, compared case-insensitively. The database query runs only
            // when is_base is false, and a null code is sent as an empty string.
            case "currency" when row.IsBase || await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM company WHERE id = @CompanyId AND UPPER(base_currency) = UPPER(@Code))",
                new { CompanyId = companyId, Code = row.Code ?? string.Empty }, cancellationToken: ct)):
                return $"{Capitalise(display)} is the company's base currency and cannot be deactivated.";
            case "price_list" when row.IsDefault:
                return $"{Capitalise(display)} is the default price list. Make another price list the default first.";
            case "payment_term" when row.IsDefault:
                return $"{Capitalise(display)} is the default payment term. Make another term the default first.";
            // Counts the company's other active, not-deleted branches; zero means this one is the
            // last. For example, with branch A active and branch B inactive, A cannot be
            // deactivated.
            case "branch" when await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT count(*) FROM branch WHERE company_id = @CompanyId AND id <> @Id AND is_active AND NOT is_deleted",
                new { CompanyId = companyId, Id = id }, cancellationToken: ct)) == 0:
                return "At least one branch must stay active.";
            // Same last-one rule as for branches, applied to the company's warehouses.
            case "warehouse" when await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT count(*) FROM warehouse WHERE company_id = @CompanyId AND id <> @Id AND is_active AND NOT is_deleted",
                new { CompanyId = companyId, Id = id }, cancellationToken: ct)) == 0:
                return "At least one warehouse must stay active.";
            default:
                return null;
        }
    }

    /// <summary>
    /// Builds the advisory list for one master; each warning pairs a stable code with a sentence.
    /// Masters with no case here, such as rack, branch and currency, always get an empty list, so
    /// their deactivation never needs a confirm. All queries share one parameter object and filter
    /// by the caller's company.
    /// </summary>
    private static async Task<IReadOnlyList<MasterWarningDto>> WarningsAsync(NpgsqlConnection conn, Master m, Guid companyId, Guid id, CancellationToken ct)
    {
        var list = new List<MasterWarningDto>();
        var p = new { Id = id, CompanyId = companyId };

        // OpenAsync reads a summed amount as a decimal and CountAsync reads a count as an int. The
        // COALESCE in each sum turns an empty ledger into 0 rather than null.
        Task<decimal> OpenAsync(string sql) => conn.ExecuteScalarAsync<decimal>(new CommandDefinition(sql, p, cancellationToken: ct));
        Task<int> CountAsync(string sql) => conn.ExecuteScalarAsync<int>(new CommandDefinition(sql, p, cancellationToken: ct));

        switch (m.Table)
        {
            case "party":
                // The sign of debit minus credit picks the wording. A sum of +250 reads "open
                // balance of 250 receivable", -250 reads "250 payable", and zero adds nothing.
                var open = await OpenAsync(@"SELECT COALESCE(SUM(debit - credit), 0) FROM gl_entry
WHERE company_id = @CompanyId AND party_id = @Id AND NOT is_deleted");
                if (open != 0)
                {
                    list.Add(new MasterWarningDto("OPEN_BALANCE",
                        $"It has an open balance of {FormatNumber(Math.Abs(open))} {(open > 0 ? "receivable" : "payable")}. Receipts and payments against it still work."));
                }
                var draftDocs = await CountAsync(@"SELECT count(*) FROM doc
WHERE company_id = @CompanyId AND party_id = @Id AND status = 'DRAFT' AND NOT is_deleted");
                if (draftDocs > 0)
                {
                    list.Add(new MasterWarningDto("DRAFT_DOCUMENTS",
                        $"{draftDocs} draft document(s) use it; they cannot be submitted while it is inactive."));
                }
                // Counts submitted SQ, SO, PO and PFI documents that no non-cancelled, non-deleted
                // document points back to through ref_doc_id, which marks them as not yet
                // converted.
                var openQuotations = await CountAsync(@"SELECT count(*) FROM doc d
WHERE d.company_id = @CompanyId AND d.party_id = @Id AND d.doc_type IN ('SQ','SO','PO','PFI')
  AND d.status = 'SUBMITTED' AND NOT d.is_deleted
  AND NOT EXISTS (SELECT 1 FROM doc c WHERE c.ref_doc_id = d.id AND c.status <> 'CANCELLED' AND NOT c.is_deleted)");
                if (openQuotations > 0)
                {
                    list.Add(new MasterWarningDto("OPEN_DOCUMENTS",
                        $"{openQuotations} open quotation/order document(s) are not converted yet."));
                }
                break;
            case "item":
                // Only a positive net quantity warns; a zero or negative stock sum adds nothing.
                var onHand = await OpenAsync(@"SELECT COALESCE(SUM(qty_in - qty_out), 0) FROM stock_ledger
WHERE company_id = @CompanyId AND item_id = @Id AND NOT is_deleted");
                if (onHand > 0)
                {
                    list.Add(new MasterWarningDto("STOCK_ON_HAND", $"{FormatNumber(onHand)} unit(s) are still in stock. Returns and stock counts keep working."));
                }
                // count(DISTINCT d.id) counts a draft once even when several of its lines use the
                // item.
                var draftItems = await CountAsync(@"SELECT count(DISTINCT d.id) FROM doc d JOIN doc_line l ON l.doc_id = d.id
WHERE d.company_id = @CompanyId AND l.item_id = @Id AND d.status = 'DRAFT' AND NOT d.is_deleted AND NOT l.is_deleted");
                if (draftItems > 0)
                {
                    list.Add(new MasterWarningDto("DRAFT_DOCUMENTS",
                        $"{draftItems} draft document(s) use it; they cannot be submitted while it is inactive."));
                }
                break;
            case "warehouse":
                var warehouseStock = await OpenAsync(@"SELECT COALESCE(SUM(qty_in - qty_out), 0) FROM stock_ledger
WHERE company_id = @CompanyId AND warehouse_id = @Id AND NOT is_deleted");
                if (warehouseStock > 0)
                {
                    list.Add(new MasterWarningDto("STOCK_ON_HAND",
                        $"It still holds {FormatNumber(warehouseStock)} unit(s) of stock. Transfer or issue them from stock screens as usual."));
                }
                // Only active branches count, so an inactive branch still pointing at this
                // warehouse does not trigger a warning.
                var defaultFor = await CountAsync(@"SELECT count(*) FROM branch WHERE company_id = @CompanyId AND default_warehouse_id = @Id AND is_active AND NOT is_deleted");
                if (defaultFor > 0)
                {
                    list.Add(new MasterWarningDto("DEFAULT_WAREHOUSE", $"It is the default warehouse of {defaultFor} branch(es)."));
                }
                break;
            case "account":
                // The same debit-minus-credit sum as for parties, worded as debit when positive
                // and credit when negative.
                var balance = await OpenAsync(@"SELECT COALESCE(SUM(debit - credit), 0) FROM gl_entry
WHERE company_id = @CompanyId AND account_id = @Id AND NOT is_deleted");
                if (balance != 0)
                {
                    list.Add(new MasterWarningDto("OPEN_BALANCE",
                        $"It has a balance of {FormatNumber(Math.Abs(balance))} {(balance > 0 ? "debit" : "credit")}."));
                }
                // Only direct, active children are counted; deeper descendants are not.
                var children = await CountAsync(@"SELECT count(*) FROM account WHERE company_id = @CompanyId AND parent_id = @Id AND is_active AND NOT is_deleted");
                if (children > 0)
                {
                    list.Add(new MasterWarningDto("ACTIVE_CHILDREN", $"{children} active account(s) sit under it."));
                }
                break;
            case "bank_account":
                // The balance comes from the ledger account the bank account links to through
                // gl_account_id. The message gives only the size of the balance, not its side.
                var bankBalance = await OpenAsync(@"SELECT COALESCE(SUM(g.debit - g.credit), 0) FROM gl_entry g
JOIN bank_account b ON b.gl_account_id = g.account_id AND b.company_id = g.company_id
WHERE b.id = @Id AND b.company_id = @CompanyId AND NOT g.is_deleted");
                if (bankBalance != 0)
                {
                    list.Add(new MasterWarningDto("OPEN_BALANCE", $"Its ledger account has a balance of {FormatNumber(Math.Abs(bankBalance))}."));
                }
                break;
            case "tax_code":
                // Items are matched on vat_code_id, and only active, not-deleted items of the
                // company are counted.
                var taxUse = await CountAsync(@"SELECT count(*) FROM item WHERE company_id = @CompanyId AND vat_code_id = @Id AND is_active AND NOT is_deleted");
                if (taxUse > 0)
                {
                    list.Add(new MasterWarningDto("ITEMS_USE_IT", $"{taxUse} active item(s) still use it as their VAT code."));
                }
                break;
            case "price_list":
                var priceUse = await CountAsync(@"SELECT count(*) FROM party WHERE company_id = @CompanyId AND price_list_id = @Id AND is_active AND NOT is_deleted");
                if (priceUse > 0)
                {
                    list.Add(new MasterWarningDto("PARTIES_USE_IT", $"{priceUse} active customer/supplier(s) use it."));
                }
                break;
            case "uom":
                var uomUse = await CountAsync(@"SELECT count(*) FROM item WHERE company_id = @CompanyId AND base_uom = @Id AND is_active AND NOT is_deleted");
                if (uomUse > 0)
                {
                    list.Add(new MasterWarningDto("ITEMS_USE_IT", $"{uomUse} active item(s) use it as their base unit."));
                }
                break;
            case "item_group" or "item_brand" or "item_category":
                // Picks the item column per table. The discard arm covers item_brand, the only
                // other table that can reach this case.
                string column = m.Table switch { "item_group" => "group_id", "item_category" => "category_id", _ => "brand_id" };
                var itemUse = await CountAsync($@"SELECT count(*) FROM item WHERE company_id = @CompanyId AND {column} = @Id AND is_active AND NOT is_deleted");
                if (itemUse > 0)
                {
                    list.Add(new MasterWarningDto("ITEMS_USE_IT", $"{itemUse} active item(s) belong to it."));
                }
                // Brands are not checked for children. Groups and categories count active children
                // in their own table through parent_id.
                if (m.Table is "item_group" or "item_category")
                {
                    var subGroups = await CountAsync($@"SELECT count(*) FROM {m.Table} WHERE company_id = @CompanyId AND parent_id = @Id AND is_active AND NOT is_deleted");
                    if (subGroups > 0)
                    {
                        list.Add(new MasterWarningDto("ACTIVE_CHILDREN", $"{subGroups} active sub-group(s) sit under it. Move them to another group first."));
                    }
                }
                break;
            case "employee":
                var saleUse = await CountAsync(@"SELECT count(*) FROM party WHERE company_id = @CompanyId AND salesman_id = @Id AND is_active AND NOT is_deleted");
                if (saleUse > 0)
                {
                    list.Add(new MasterWarningDto("PARTIES_USE_IT", $"{saleUse} active customer(s) have this person as salesman."));
                }
                break;
            case "payment_mode":
                // Unlike the other cases, this one warns on zero, meaning no other active payment
                // mode exists, for example when deactivating the only one left.
                var otherLive = await CountAsync(@"SELECT count(*) FROM payment_mode WHERE company_id = @CompanyId AND id <> @Id AND is_active AND NOT is_deleted");
                if (otherLive == 0)
                {
                    list.Add(new MasterWarningDto("LAST_PAYMENT_MODE", "It is the last active payment mode; the till and vouchers fall back to cash / card / bank / cheque."));
                }
                break;
        }
        return list;
    }

    /// <summary>
    /// Uses invariant culture with group separators and up to four decimals, dropping trailing
    /// zeros. For example, 1234.5 gives "1,234.5" and 12 gives "12".
    /// </summary>
    internal static string FormatNumber(decimal v) => v.ToString("#,##0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// CodeSql and NameSql are SQL expressions spliced into the SELECT, and Table is spliced into
    /// every statement. CompanyScoped adds the company_id filter to both the load and the update.
    /// </summary>
    private sealed record Master(
        string Kind,
        string Route,
        string Table,
        bool CompanyScoped,
        string CodeSql,
        string NameSql,
        Feature Feature,
        string Label);

    /// <summary>
    /// Positional record filled by LoadAsync. The flag members are false for tables that lack the
    /// matching column.
    /// </summary>
    private sealed record Row(
        string? Code,
        string? Name,
        bool IsActive,
        string? Kind,
        bool IsSystem,
        bool IsDefault,
        bool IsBase);
}
