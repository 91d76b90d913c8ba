/*
 * Runs the field-sales (van) lifecycle over PostgreSQL through Dapper. OpenAsync opens or resumes
 * one session per device or van warehouse and reserves a block of document numbers per type.
 * PackAsync sends the master data and live van stock the salesperson needs offline. CommandsAsync
 * replays uploaded offline commands. CloseAsync settles cash, posting a variance journal when
 * needed. RevokeAsync abandons a session. Close and upload take the same "vanclose" action lock on
 * the session id, so they never run at once. Every endpoint first passes the VanSales feature
 * gate.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Field sales (VAN): the salesman loads a van warehouse, takes a reserved block of receipt
/// numbers, and sells offline. Opening the session reserves real (gap-free) document numbers;
/// closing settles the cash and surrenders whatever was not used.
/// </summary>
public static partial class VanApi
{
    /// <summary>
    /// Web defaults give camelCase property names, so the vanSessionId and source keys written into
    /// doc.extra match the extra-&gt;&gt;'vanSessionId' and extra-&gt;&gt;'source' lookups in
    /// CloseAsync. The same options are used for command hashing.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Three roles: the types validated by MoreNumbersAsync, the types that get one block each at
    /// open, and the set LogAsync checks before storing a type, falling back to "SI".
    /// </summary>
    private static readonly string[] CommandTypes = ["SI", "RV", "SR"];

    // Block bounds - a block reserves numbers out of the company's numbering chain.
    private const int DefaultBlockSize = 50;
    /// <summary>
    /// Applies to the block size at open and to the count of a single MoreNumbersAsync request. The
    /// per-session total is capped separately at 2000 per type.
    /// </summary>
    private const int MaxBlockSize = 500;

    /// <summary>
    /// A single shared instance. Every reservation passes it the caller's connection and
    /// transaction.
    /// </summary>
    private static readonly Talroria.Edge.Domain.DocNumbering Numbering = new();

    /// <summary>
    /// Routes are relative to whatever group the builder represents. The three {id:guid} routes
    /// reject non-GUID ids before the handlers run.
    /// </summary>
    public static void MapTalroriaVan(this IEndpointRouteBuilder api)
    {
        api.MapPost("field/sessions/open", OpenAsync);
        api.MapGet("field/sessions/current", CurrentAsync);
        api.MapGet("field/sessions", ListAsync);
        api.MapPost("field/sessions/{id:guid}/blocks", MoreNumbersAsync);
        api.MapPost("field/sessions/{id:guid}/close", CloseAsync);
        api.MapPost("field/sessions/{id:guid}/revoke", RevokeAsync);
        api.MapGet("field/pack", PackAsync);
        api.MapPost("field/commands", CommandsAsync);
        api.MapGet("field/rejected", RejectedAsync);
    }

    /// <summary>
    /// Returns a non-null error result when the company lacks the VanSales feature. Each handler's
    /// `is { } gate` check returns that result, and a null result lets the handler continue.
    /// </summary>
    private static IResult Gate(IEntitlements ent) => ApiErrors.FeatureGate(ent, Feature.VanSales);

    // ---------------------------------------------------------------- open / close

    /// <summary>Open (or resume) the caller's van session on a device and reserve number blocks.</summary>
    public static async Task<IResult> OpenAsync(
        VanOpenRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Every early return below happens before CommitAsync. Disposing the uncommitted
        // transaction rolls back anything written through it.
        if (Gate(ent) is { } gate) return gate;

        // A null key becomes "", which then fails the length check. Length is measured after
        // trimming, so "  abcdefgh  " counts as 8.
        var deviceKey = req.DeviceKey?.Trim() ?? "";
        if (deviceKey.Length is < 8 or > 80)
            return ApiErrors.Validation("deviceKey must be 8 to 80 characters.");
        if (string.IsNullOrWhiteSpace(req.VanWarehouseCode))
            return ApiErrors.Validation("vanWarehouseCode is required.");
        if (req.OpeningCash < 0) return ApiErrors.Validation("openingCash cannot be negative.");
        // An omitted size defaults to 50. A size of 0 or 501 is rejected rather than clamped.
        var blockSize = req.BlockSize ?? DefaultBlockSize;
        if (blockSize is < 1 or > MaxBlockSize)
            return ApiErrors.Validation($"blockSize must be between 1 and {MaxBlockSize}.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Resolve the van warehouse and check it is really one.
        var wh = await conn.QuerySingleOrDefaultAsync<(Guid Id, Guid? BranchId, string Code, string Type)?>(new CommandDefinition(
            """
            SELECT id AS Id, branch_id AS BranchId, code AS Code, type AS Type FROM warehouse
            WHERE company_id = @CompanyId AND upper(code) = upper(@Code) AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = req.VanWarehouseCode.Trim() }, tx, cancellationToken: ct));
        // The code match is case-insensitive and only covers active, non-deleted warehouses of the
        // caller's company.
        if (wh is null) return ApiErrors.Validation($"warehouse '{req.VanWarehouseCode}' was not found.");
        if (wh.Value.Type != "VAN")
            return ApiErrors.Validation($"warehouse '{wh.Value.Code}' is not a VAN warehouse.");

        // Resume check: the same device or the same warehouse with an open session both map to
        // the ONE open session allowed.
        var existing = await conn.QueryFirstOrDefaultAsync<(Guid Id, Guid SalesmanId, Guid WarehouseId)?>(new CommandDefinition(
            """
            SELECT id AS Id, salesman_user_id AS SalesmanId, van_warehouse_id AS WarehouseId FROM van_session
            WHERE company_id = @CompanyId AND status = 'OPEN' AND NOT is_deleted
              AND (device_key = @DeviceKey OR van_warehouse_id = @WarehouseId)
            """,
            new { CompanyId = companyId, DeviceKey = deviceKey, WarehouseId = wh.Value.Id }, tx, cancellationToken: ct));
        // A session matching on either device or warehouse is only resumed when both the
        // salesperson and the warehouse are the caller's. A different user, or the same user on
        // the same device but a different warehouse, gets SESSION_EXISTS.
        if (existing is not null)
        {
            if (existing.Value.SalesmanId != userId || existing.Value.WarehouseId != wh.Value.Id)
                return ApiErrors.Conflict("SESSION_EXISTS",
                    "This field or device already has an open session belonging to someone else. Close or revoke it first.");

            // Resume: return the session with its remaining reserved numbers.
            var resumed = await LoadSessionAsync(conn, tx, existing.Value.Id, ct);
            // A resumed session gets no new numbers. Only the unused remainder of its ACTIVE
            // blocks is returned.
            var remaining = await UnusedNumbersAsync(conn, tx, existing.Value.Id, ct);
            // The resume path writes nothing; commit just ends the transaction cleanly.
            await tx.CommitAsync(ct);
            return TypedResults.Ok(new VanOpenResult(resumed!, remaining));
        }

        // The van warehouse must allow negative stock so the salesperson can sell offline.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE warehouse SET allow_negative = true, updated_by = @UserId WHERE id = @Id AND NOT allow_negative",
            new { Id = wh.Value.Id, UserId = userId }, tx, cancellationToken: ct));

        // The warehouse's own branch wins. The request scope's branch is used only when the
        // warehouse has none, and the same branch is used for the number reservations.
        var branchId = wh.Value.BranchId ?? await scope.BranchIdAsync(ct);
        var sessionId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO van_session (company_id, branch_id, device_key, salesman_user_id, van_warehouse_id, opening_cash, notes, updated_by)
            VALUES (@CompanyId, @BranchId, @DeviceKey, @UserId, @WarehouseId, @OpeningCash, @Notes, @UserId)
            RETURNING id
            """,
            new
            {
                CompanyId = companyId,
                BranchId = branchId,
                DeviceKey = deviceKey,
                UserId = userId,
                WarehouseId = wh.Value.Id,
                OpeningCash = req.OpeningCash,
                Notes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim(),
            }, tx, cancellationToken: ct));

        // With the default size this reserves 3 × 50 = 150 numbers, all inside the open
        // transaction.
        try
        {
            // One block per tendered type, so a salesperson can ring up a sale without ever reconnecting.
            foreach (var type in CommandTypes)
                await ReserveBlockAsync(conn, tx, companyId, branchId, sessionId, type, blockSize, userId, ct);
        }
        catch (TalroriaPostingException ex)
        {
            // Returning here skips the commit, so the new session row, the allow_negative change
            // and any blocks already inserted are rolled back together.
            return ApiErrors.FromPosting(ex);
        }

        // Loaded through the same transaction so the uncommitted session and blocks are visible.
        // The `!` relies on the row inserted above.
        var session = (await LoadSessionAsync(conn, tx, sessionId, ct))!;
        var blocks = await UnusedNumbersAsync(conn, tx, sessionId, ct);
        await tx.CommitAsync(ct);
        return TypedResults.Ok(new VanOpenResult(session, blocks));
    }

    /// <summary>
    /// Takes count numbers for docType from the shared numbering within the caller's transaction,
    /// then records them as one van_number_block row. Both steps commit or roll back together.
    /// </summary>
    private static async Task ReserveBlockAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? branchId, Guid sessionId,
        string docType, int count, Guid userId, CancellationToken ct)
    {
        var numbers = await Numbering.ReserveAsync(conn, tx, companyId, branchId, docType, count, userId, ct);
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO van_number_block (company_id, session_id, doc_type, numbers, updated_by)
            VALUES (@CompanyId, @SessionId, @DocType, @Numbers, @UserId)
            """,
            new { CompanyId = companyId, SessionId = sessionId, DocType = docType, Numbers = numbers.ToArray(), UserId = userId },
            tx, cancellationToken: ct));
    }

    /// <summary>Reserve more numbers for a running session (e.g. a salesman heavier than expected).</summary>
    public static async Task<IResult> MoreNumbersAsync(
        Guid id, VanBlockRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        // Normalised to upper case, so "si" is accepted as SI. A null docType becomes "" and fails
        // the membership check.
        var docType = req.DocType?.Trim().ToUpperInvariant() ?? "";
        if (!CommandTypes.Contains(docType)) return ApiErrors.Validation("docType must be SI, RV or SR.");
        // A null Count fails this pattern, since null matches neither bound pattern and is not
        // treated as valid.
        if (req.Count is < 1 or > MaxBlockSize) return ApiErrors.Validation($"count must be between 1 and {MaxBlockSize}.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // FOR UPDATE holds the session row until commit, so a concurrent RevokeAsync (which also
        // locks the row) waits rather than returning blocks mid-reservation.
        var sess = await conn.QuerySingleOrDefaultAsync<(string Status, Guid SalesmanId, Guid? BranchId)?>(new CommandDefinition(
            """
            SELECT status AS Status, salesman_user_id AS SalesmanId, branch_id AS BranchId FROM van_session
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted FOR UPDATE
            """,
            new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        if (sess is null) return ApiErrors.NotFound("field session not found.");
        if (sess.Value.SalesmanId != userId) return ApiErrors.Forbidden("This session belongs to another salesperson.");
        // The conflict code embeds the stored status, e.g. SESSION_SETTLED or SESSION_REVOKED.
        if (sess.Value.Status != "OPEN") return ApiErrors.Conflict("SESSION_" + sess.Value.Status, $"The session is {sess.Value.Status}.");

        // Guard a runaway session from fencing the whole numbering chain.
        var open = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COALESCE(SUM(cardinality(numbers)), 0)::int FROM van_number_block WHERE session_id = @Id AND doc_type = @T AND NOT is_deleted",
            new { Id = id, T = docType }, tx, cancellationToken: ct));
        // Example: 1950 held plus a request of 100 gives 2050, which is refused. A request of 50
        // reaches exactly 2000 and is allowed.
        if (open + req.Count > 2000)
            return ApiErrors.Conflict("BLOCK_LIMIT", "This session already holds a very large number of reserved numbers. Close the day and start a new one.");

        try
        {
            await ReserveBlockAsync(conn, tx, companyId, sess.Value.BranchId, id, docType, req.Count, userId, ct);
        }
        catch (TalroriaPostingException ex)
        {
            return ApiErrors.FromPosting(ex);
        }

        // Returns the free numbers for every type, not only the one just extended, so the client
        // can replace its whole local set.
        var blocks = await UnusedNumbersAsync(conn, tx, id, ct);
        var dto = (await LoadSessionAsync(conn, tx, id, ct))!;
        await tx.CommitAsync(ct);
        return TypedResults.Ok(new VanOpenResult(dto, blocks));
    }

    /// <summary>The caller's currently open session, if any - used to resume after an app restart.</summary>
    public static async Task<IResult> CurrentAsync(
        string? deviceKey, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Read-only, so no transaction is opened and the helpers receive a null transaction.
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // With no device key, any of the caller's open sessions qualifies and the most recently
        // opened one is returned.
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM van_session
            WHERE company_id = @CompanyId AND salesman_user_id = @UserId AND status = 'OPEN' AND NOT is_deleted
              AND (@DeviceKey::text IS NULL OR device_key = @DeviceKey)
            ORDER BY opened_at DESC LIMIT 1
            """,
            new { CompanyId = companyId, UserId = userId, DeviceKey = string.IsNullOrWhiteSpace(deviceKey) ? null : deviceKey.Trim() },
            cancellationToken: ct));
        if (id is null) return ApiErrors.NotFound("no open field session.");
        var session = (await LoadSessionAsync(conn, null, id.Value, ct))!;
        var blocks = await UnusedNumbersAsync(conn, null, id.Value, ct);
        return TypedResults.Ok(new VanOpenResult(session, blocks));
    }

    /// <summary>
    /// Lists sessions of all salespeople in the company, newest first, at most 200.
    /// </summary>
    public static async Task<IResult> ListAsync(
        string? status, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The status filter is compared upper-cased, so "open" matches OPEN. A blank filter lists
        // every status.
        var ids = (await conn.QueryAsync<Guid>(new CommandDefinition(
            """
            SELECT id FROM van_session
            WHERE company_id = @CompanyId AND NOT is_deleted AND (@Status::text IS NULL OR status = upper(@Status))
            ORDER BY opened_at DESC LIMIT 200
            """,
            new { CompanyId = companyId, Status = string.IsNullOrWhiteSpace(status) ? null : status.Trim() }, cancellationToken: ct))).AsList();
        var list = new List<VanSessionDto>(ids.Count);
        // Each session is built by LoadSessionAsync, which costs two queries per listed session.
        foreach (var sid in ids)
            list.Add((await LoadSessionAsync(conn, null, sid, ct))!);
        return TypedResults.Ok(list);
    }

    /// <summary>
    /// The per-salesman pack: the company master data (with a cursor) plus the van-specific data -
    /// items, barcodes, sales price rates, customers with their balances, taxes, payment modes and
    /// the live stock of their van.
    /// </summary>
    public static async Task<IResult> PackAsync(
        Guid sessionId, long? since, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Nothing here runs in a transaction, so each query sees its own snapshot.
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var sess = await conn.QuerySingleOrDefaultAsync<(string Status, Guid SalesmanId, Guid WarehouseId)?>(new CommandDefinition(
            """
            SELECT status AS Status, salesman_user_id AS SalesmanId, van_warehouse_id AS WarehouseId FROM van_session
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { Id = sessionId, CompanyId = companyId }, cancellationToken: ct));
        if (sess is null) return ApiErrors.NotFound("field session not found.");
        if (sess.Value.SalesmanId != userId) return ApiErrors.Forbidden("This session belongs to another salesperson.");
        if (sess.Value.Status != "OPEN") return ApiErrors.Conflict("SESSION_" + sess.Value.Status, $"The session is {sess.Value.Status}.");

        // The sequence position is read before the data queries and returned as the next cursor.
        // Rows changed while the pack is built carry higher versions and come again next time.
        var version = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT last_value FROM talroria_row_version_seq", cancellationToken: ct));
        // The client's cursor is rewound by 2000 and floored at 0. Example: since 5000 gives
        // cursor 3000, while since 1500, 0 or null gives 0.
        var cursor = since is > 0 ? Math.Max(0L, since.Value - 2000L) : 0L;
        // A zero cursor means items, barcodes and rates are sent in full.
        var full = cursor == 0;

        var keys = new { CompanyId = companyId, Since = cursor, Wh = sess.Value.WarehouseId };

        // QuerySingleAsync throws if the company row is missing, rather than returning an empty
        // pack.
        var company = await conn.QuerySingleAsync<(string Name, string Trn, string Base)>(new CommandDefinition(
            "SELECT name AS Name, trn AS Trn, base_currency AS Base FROM company WHERE id = @CompanyId", keys, cancellationToken: ct));
        // Falls back to 2 decimals when the base currency has no matching row.
        var decimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals FROM currency WHERE upper(code) = upper(@Code) AND NOT is_deleted", new { Code = company.Base }, cancellationToken: ct)) ?? 2;

        // Inactive and deleted items are still sent, with IsActive false, so a delta can withdraw
        // them on the device.
        var items = (await conn.QueryAsync<VanPackItem>(new CommandDefinition(
            """
            SELECT i.code AS Code, i.name AS Name, i.name_ar AS NameAr, i.item_type AS Type, bu.code AS Uom, su.code AS SalesUom,
                   t.code AS TaxCode, t.rate AS TaxRate, i.track_serial AS TrackSerial, i.track_batch AS TrackBatch,
                   i.track_expiry AS TrackExpiry, i.min_price AS MinPrice, (i.is_active AND NOT i.is_deleted) AS IsActive,
                   i.row_version AS RowVersion
            FROM item i
            JOIN uom bu ON bu.id = i.base_uom
            LEFT JOIN uom su ON su.id = i.sales_uom
            JOIN tax_code t ON t.id = i.vat_code_id
            WHERE i.company_id = @CompanyId AND i.row_version > @Since
            ORDER BY i.code
            """, keys, cancellationToken: ct))).AsList();

        // Deleted barcodes are included with IsDeleted set, for the same reason. Company scope
        // comes through the item join.
        var barcodes = (await conn.QueryAsync<VanPackBarcode>(new CommandDefinition(
            """
            SELECT b.barcode AS Barcode, i.code AS ItemCode, u.code AS Uom, b.is_deleted AS IsDeleted
            FROM item_barcode b JOIN item i ON i.id = b.item_id AND i.company_id = @CompanyId
            LEFT JOIN uom u ON u.id = b.uom_id
            WHERE b.row_version > @Since
            ORDER BY b.barcode
            """, keys, cancellationToken: ct))).AsList();

        // A rate counts as deleted if the rate, its list is deleted, or the list is inactive. Only
        // SALES lists are sent.
        var rates = (await conn.QueryAsync<VanPackRate>(new CommandDefinition(
            """
            SELECT l.code AS PriceListCode, i.code AS ItemCode, u.code AS Uom, r.rate AS Rate, r.min_qty AS MinQty,
                   r.valid_from::text AS ValidFrom, (r.is_deleted OR l.is_deleted OR NOT l.is_active) AS IsDeleted,
                   l.is_default AS IsDefaultList
            FROM price_list_rate r
            JOIN price_list l ON l.id = r.price_list_id AND l.company_id = @CompanyId AND l.kind = 'SALES'
            JOIN item i ON i.id = r.item_id
            LEFT JOIN uom u ON u.id = r.uom_id
            WHERE r.row_version > @Since
            ORDER BY l.code, i.code, r.min_qty
            """, keys, cancellationToken: ct))).AsList();

        // Customers are not filtered by the cursor: every customer comes in each pack, because the
        // balance is computed live as receivable debit minus credit from the GL.
        var customers = (await conn.QueryAsync<VanPackCustomer>(new CommandDefinition(
            """
            SELECT c.code AS Code, c.name AS Name, c.name_ar AS NameAr, c.trn AS Trn, c.type AS Type, c.phone AS Phone,
                   c.credit_limit AS CreditLimit, c.credit_days AS CreditDays, pl.code AS PriceListCode,
                   COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                             WHERE g.party_id = c.id AND a.account_type = 'Receivable' AND NOT g.is_deleted), 0) AS Balance,
                   (c.is_active AND NOT c.is_deleted) AS IsActive, c.row_version AS RowVersion
            FROM party c
            LEFT JOIN price_list pl ON pl.id = c.price_list_id
            WHERE c.company_id = @CompanyId AND c.kind IN ('CUSTOMER','BOTH')
            ORDER BY c.code
            """, keys, cancellationToken: ct))).AsList();

        // Tax codes, payment modes and stock are also sent in full on every pack, regardless of
        // the cursor.
        var taxCodes = (await conn.QueryAsync<VanPackTax>(new CommandDefinition(
            "SELECT code AS Code, name AS Name, rate AS Rate, kind AS Kind FROM tax_code WHERE is_active AND NOT is_deleted ORDER BY code",
            keys, cancellationToken: ct))).AsList();

        var payModes = (await conn.QueryAsync<VanPackPayMode>(new CommandDefinition(
            "SELECT code AS Code, name AS Name, kind AS Kind, requires_ref AS RequiresRef FROM payment_mode WHERE company_id = @CompanyId AND is_active AND NOT is_deleted ORDER BY display_order, code",
            keys, cancellationToken: ct))).AsList();

        // What the van actually holds right now.
        var stock = (await conn.QueryAsync<VanPackStock>(new CommandDefinition(
            """
            SELECT i.code AS ItemCode, SUM(s.qty_in - s.qty_out) AS Qty
            FROM stock_ledger s JOIN item i ON i.id = s.item_id
            WHERE s.company_id = @CompanyId AND s.warehouse_id = @Wh AND NOT s.is_deleted
            GROUP BY i.code HAVING SUM(s.qty_in - s.qty_out) <> 0
            ORDER BY i.code
            """, keys, cancellationToken: ct))).AsList();

        // "Last sync" means the last time the salesman got fresh data.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE van_session SET pack_version = @Version, last_sync_at = now() WHERE id = @Id",
            new { Version = version, Id = sessionId }, cancellationToken: ct));

        // The response carries the version read at the start, which the client sends back as since
        // on the next pack.
        return TypedResults.Ok(new VanPack(
            version, full,
            DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            new VanPackCompany(company.Name, company.Trn, company.Base, decimals),
            items, barcodes, rates, customers, taxCodes, payModes, stock));
    }

    /// <summary>Replay a batch of offline commands in sequence order; returns one result per command.</summary>
    public static async Task<IResult> CommandsAsync(
        VanCommandsRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IUserContextAccessor users, IPostingEngine posting, CancellationToken ct)
    {
        // The 200-command ceiling bounds the work of one request, because each command is
        // processed sequentially on one connection.
        if (Gate(ent) is { } gate) return gate;
        if (req.Commands is null || req.Commands.Count == 0) return ApiErrors.Validation("commands is required.");
        if (req.Commands.Count > 200) return ApiErrors.Validation("send at most 200 commands per request.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var s = await conn.QuerySingleOrDefaultAsync<SessionRow>(new CommandDefinition(
            """
            SELECT s.id AS Id, s.status AS Status, s.salesman_user_id AS SalesmanId, w.code AS WarehouseCode, b.code AS BranchCode
            FROM van_session s JOIN warehouse w ON w.id = s.van_warehouse_id LEFT JOIN branch b ON b.id = s.branch_id
            WHERE s.id = @Id AND s.company_id = @CompanyId AND NOT s.is_deleted
            """, new { Id = req.SessionId, CompanyId = companyId }, cancellationToken: ct));
        if (s is null) return ApiErrors.NotFound("field session not found.");
        if (s.SalesmanId != userId) return ApiErrors.Forbidden("This session belongs to another salesperson.");
        // This is the same lock key CloseAsync takes. While a close holds it the upload is
        // refused, and while uploads run a close is refused. The lock is released when syncClaim
        // is disposed at method end.
        await using var syncClaim = await ActionLock.TryAcquireAsync(db, "vanclose", s.Id, ct);
        if (syncClaim is null)
            return ApiErrors.Conflict("SESSION_CLOSING", "The session is being closed - try again in a moment.");

        var results = new List<VanCommandResultDto>(req.Commands.Count);
        // Commands are applied in client Seq order, not arrival order. Each one is handled
        // independently and yields its own result, so one rejection does not stop the rest.
        foreach (var cmd in req.Commands.OrderBy(c => c.Seq))
            results.Add(await ProcessCommandAsync(conn, s, cmd, companyId, userId, ent, db, scope, users, posting, ct));

        // Heartbeat refreshed by every upload, not only by pack.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE van_session SET commands_received = commands_received + @N, last_sync_at = now(), updated_by = @UserId WHERE id = @Id",
            new { N = results.Count(r => r.Status != "DUPLICATE"), UserId = userId, s.Id }, cancellationToken: ct));

        var session = (await LoadSessionAsync(conn, null, s.Id, ct))!;
        return TypedResults.Ok(new VanCommandsResponse(results, session));
    }

    /// <summary>
    /// Uses the jsonb || merge, so existing extra keys survive and the three van rejection keys are
    /// overwritten on a repeat. COALESCE covers a doc whose extra is null.
    /// </summary>
    private static async Task MarkDraftRejectedAsync(
        NpgsqlConnection conn, Guid docId, string code, string message, CancellationToken ct)
    {
        // Stash the rejection reason on the draft doc.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE doc SET extra = COALESCE(extra, '{}'::jsonb) || jsonb_build_object('vanRejected', true, 'vanRejectCode', @Code, 'vanRejectMessage', @Message)
            WHERE id = @Id
            """, new { Id = docId, Code = code, Message = message }, cancellationToken: ct));
    }

    /// <summary>
    /// ON CONFLICT on command_id makes logging idempotent, and the first status recorded for a
    /// command id is kept. An unparseable business timestamp is stored as null.
    /// </summary>
    private static Task LogAsync(
        NpgsqlConnection conn, Guid companyId, Guid sessionId, VanCommandDto cmd, string type, string status,
        Guid? docId, string? docNo, string? code, string? message, string hash, Guid userId, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO van_command_log
              (command_id, company_id, session_id, seq, type, status, doc_id, doc_no, error_code, error_message, payload_hash,
               business_timestamp, updated_by)
            VALUES
              (@CommandId, @CompanyId, @SessionId, @Seq, @Type, @Status, @DocId, @DocNo, @Code, @Message, @Hash,
               @BusinessTimestamp, @UserId)
            ON CONFLICT (command_id) DO NOTHING
            """,
            new
            {
                CommandId = cmd.CommandId, CompanyId = companyId, SessionId = sessionId, Seq = cmd.Seq,
                Type = CommandTypes.Contains(type) ? type : "SI", Status = status, DocId = docId, DocNo = docNo,
                Code = code, Message = message, Hash = hash, UserId = userId,
                BusinessTimestamp = DateTimeOffset.TryParse(cmd.BusinessTimestamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts)
                    ? ts.UtcDateTime : (DateTime?)null,
            }, cancellationToken: ct));

    // ---------------------------------------------------------------- close / settle / revoke

    /// <summary>
    /// Close the day: re-derive the expected cash from the GL, post the shortage/overage if the
    /// counted cash differs, freeze the settlement, surrender every unused number, and close the
    /// session for good.
    /// </summary>
    public static async Task<IResult> CloseAsync(
        Guid id, VanCloseRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        // CountedCash of zero is allowed; only negative amounts are refused.
        if (Gate(ent) is { } gate) return gate;
        if (req.CountedCash < 0) return ApiErrors.Validation("countedCash cannot be negative.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Taken before reading the session, so two concurrent closes cannot both pass the OPEN
        // check, and uploads are shut out while the day is reconciled.
        await using var claim = await ActionLock.TryAcquireAsync(db, "vanclose", id, ct);
        if (claim is null) return ApiErrors.Conflict("SESSION_CLOSING", "This session is already being closed.");
        var sess = await conn.QuerySingleOrDefaultAsync<(string Status, Guid SalesmanId, decimal OpeningCash, Guid? BranchId, Guid WarehouseId)?>(new CommandDefinition(
            """
            SELECT status AS Status, salesman_user_id AS SalesmanId, opening_cash AS OpeningCash, branch_id AS BranchId,
                   van_warehouse_id AS WarehouseId
            FROM van_session WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (sess is null) return ApiErrors.NotFound("field session not found.");
        if (sess.Value.SalesmanId != userId) return ApiErrors.Forbidden("This session belongs to another salesperson.");

        // Re-closing is safe: hand back whatever settlement already exists.
        if (sess.Value.Status == "SETTLED")
        {
            var existing = await LoadSettlementAsync(conn, id, ct);
            return TypedResults.Ok(existing);
        }
        // Any other status, such as REVOKED, cannot be settled.
        if (sess.Value.Status != "OPEN") return ApiErrors.Conflict("SESSION_" + sess.Value.Status, $"The session is {sess.Value.Status}.");

        var money = await PosApi.CompanyMoneyAsync(conn, companyId, ct);
        // The counted cash is rounded to the company's money precision before any comparison, so
        // the variance is computed on rounded values.
        var counted = money.Round(req.CountedCash);

        // Expected cash = the cash GL movement of every van document in this session (each one an
        // independently balanced entry that touched a cash account), on top of the opening float.
        var movement = money.Round(await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            """
            SELECT COALESCE(SUM(g.debit - g.credit), 0)
            FROM gl_entry g JOIN doc d ON d.id = g.doc_id
            WHERE d.company_id = @CompanyId AND d.extra->>'vanSessionId' = @Id AND NOT g.is_deleted
              AND COALESCE(d.extra->>'source', '') <> 'VAN_SETTLEMENT'
              AND g.account_id IN (SELECT account_id FROM payment_mode WHERE company_id = @CompanyId AND kind = 'CASH' AND account_id IS NOT NULL)
            """, new { CompanyId = companyId, Id = id.ToString() }, cancellationToken: ct)));
        // Example: opening 200 and movement 850 give expected 1050. Counted 1040 then gives
        // variance -10, which is a shortage.
        var expected = money.Round(sess.Value.OpeningCash + movement);
        var variance = money.Round(counted - expected);
        // Credit sales are still owed and tracked - surfaced for the desk, not settled at the door.
        var creditSales = money.Round(await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            """
            SELECT COALESCE(SUM(d.grand_total - COALESCE((SELECT SUM(p.amount) FROM doc_payment p WHERE p.doc_id = d.id AND NOT p.is_deleted), 0)), 0)
            FROM doc d
            WHERE d.company_id = @CompanyId AND d.doc_type = 'SI' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted
              AND d.extra->>'vanSessionId' = @Id
            """, new { CompanyId = companyId, Id = id.ToString() }, cancellationToken: ct)));

        // Counts come from the command log: only POSTED commands of type SI count as sales, while
        // REJECTED counts every type.
        var counts = await conn.QuerySingleAsync<(int Sales, int Rejected)>(new CommandDefinition(
            """
            SELECT COUNT(*) FILTER (WHERE status = 'POSTED' AND type = 'SI') AS Sales,
                   COUNT(*) FILTER (WHERE status = 'REJECTED') AS Rejected
            FROM van_command_log WHERE session_id = @Id
            """, new { Id = id }, cancellationToken: ct));

        // The variance journal must post as the day's close. If it cannot post, nothing is
        // settled and nothing is surrendered - the day stays OPEN so the cash position is not
        // left half-reconciled.
        string? varianceJvNo = null;
        Guid? varianceDocId = null;
        // If an earlier close posted the variance JV but failed before settling, that JV is reused
        // here instead of posting a second one.
        var existingVariance = await conn.QuerySingleOrDefaultAsync<(Guid Id, string DocNo)?>(new CommandDefinition(
            """
            SELECT id AS Id, doc_no AS DocNo FROM doc
            WHERE company_id = @CompanyId AND extra->>'vanSessionId' = @Id AND extra->>'source' = 'VAN_SETTLEMENT'
              AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted LIMIT 1
            """, new { CompanyId = companyId, Id = id.ToString() }, cancellationToken: ct));
        if (existingVariance is not null)
        {
            varianceDocId = existingVariance.Value.Id;
            varianceJvNo = existingVariance.Value.DocNo;
        }
        else if (variance != 0)
        {
            // Missing cash or over/short accounts surface as InvalidOperationException and become
            // a validation error. The session stays OPEN.
            try
            {
                var (jvId, jvNo) = await PostVarianceAsync(
                    conn, posting, companyId, userId, sess.Value.BranchId, money, variance, id, ct);
                varianceDocId = jvId;
                varianceJvNo = jvNo;
            }
            catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
            catch (InvalidOperationException ex) { return ApiErrors.Validation(ex.Message); }
        }

        // The variance JV was committed in its own transaction. From here the settlement row, the
        // SETTLED status and the block returns commit as one unit.
        await using var tx = await conn.BeginTransactionAsync(ct);
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO van_settlement
              (company_id, session_id, opening_cash, cash_movement, expected_cash, counted_cash, variance, credit_sales,
               sales_count, rejected_count, variance_doc_id, settled_by, updated_by)
            VALUES
              (@CompanyId, @Id, @Opening, @Movement, @Expected, @Counted, @Variance, @CreditSales,
               @Sales, @Rejected, @VarianceDocId, @UserId, @UserId)
            """,
            new
            {
                CompanyId = companyId, Id = id, Opening = sess.Value.OpeningCash, Movement = movement, Expected = expected,
                Counted = counted, Variance = variance, CreditSales = creditSales,
                Sales = counts.Sales, Rejected = counts.Rejected, VarianceDocId = varianceDocId, UserId = userId,
            }, tx, cancellationToken: ct));
        // Both statements run in one command. Only ACTIVE blocks are returned, and their used
        // arrays are left as they were.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE van_session SET status = 'SETTLED', closed_at = now(), notes = COALESCE(@Notes, notes), updated_by = @UserId WHERE id = @Id;\n" +
            "UPDATE van_number_block SET status = 'RETURNED', updated_by = @UserId WHERE session_id = @Id AND status = 'ACTIVE';",
            new { Id = id, UserId = userId, Notes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim() },
            tx, cancellationToken: ct));
        await tx.CommitAsync(ct);

        // Read after commit, outside the transaction, so it sees the row just inserted.
        var settlement = await LoadSettlementAsync(conn, id, ct);
        return TypedResults.Ok(settlement);
    }

    /// <summary>Post the day's over/short as a balanced JV and submit it so it lands on the GL ledger.</summary>
    private static async Task<(Guid Id, string No)> PostVarianceAsync(
        NpgsqlConnection conn, IPostingEngine posting, Guid companyId, Guid userId, Guid? branchId,
        PosApi.PosMoney money, decimal variance, Guid sessionId, CancellationToken ct)
    {
        // The cash side of the journal is whatever account the POS resolver picks, which may
        // differ from the payment-mode accounts that the movement query summed.
        var cash = await PosApi.ResolvePosCashAccountCodeAsync(conn, companyId, ct)
            ?? throw new InvalidOperationException("Field sales settlement needs an active cash GL account (account_type 'Cash').");
        // A negative variance (short) uses the shortage account and a positive one (over) uses the
        // overage account. Zero never reaches here.
        var counter = variance < 0
            ? await PosApi.ResolvePosShortageAccountCodeAsync(conn, companyId, ct)
            : await PosApi.ResolvePosOverageAccountCodeAsync(conn, companyId, ct);
        if (counter is null)
            throw new InvalidOperationException("Field sales settlement needs a cash shortage (expense) or overage (income) GL account.");

        var amount = Math.Abs(variance);
        var tag = variance < 0 ? "Field session cash shortage" : "Field session cash overage";
        // Example: variance -10 gives amount 10, debiting the shortage account 10 and crediting
        // cash 10. Variance +10 debits cash 10 and credits the overage account 10.
        var lines = variance < 0
            ? new object[] { new { AccountCode = counter, Debit = amount, Credit = 0m, Narration = tag }, new { AccountCode = cash, Debit = 0m, Credit = amount, Narration = tag } }
            : new object[] { new { AccountCode = cash, Debit = amount, Credit = 0m, Narration = tag }, new { AccountCode = counter, Debit = 0m, Credit = amount, Narration = tag } };
        // The lines travel inside extra for the posting engine. The source and vanSessionId keys
        // let CloseAsync find this JV again and exclude it from cash movement.
        var extra = JsonSerializer.Serialize(new { lines, source = "VAN_SETTLEMENT", vanSessionId = sessionId }, WebJson);

        // Drafted and posted in one transaction, so a journal that cannot post leaves no draft behind.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The draft gets a unique placeholder number built from a new GUID. The number returned
        // below comes from the posting result instead.
        var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO doc (company_id, branch_id, doc_type, doc_no, doc_date, status, currency, fx_rate, notes, extra, updated_by)
            VALUES (@CompanyId, @BranchId, 'JV', @DocNo, CURRENT_DATE, 'DRAFT', @Currency, 1, @Notes, @Extra::jsonb, @UserId)
            RETURNING id
            """,
            new
            {
                CompanyId = companyId,
                BranchId = branchId,
                DocNo = $"DRAFT-{Guid.NewGuid():N}",
                Currency = money.Currency,
                Notes = tag,
                Extra = extra,
                UserId = userId,
            }, tx, cancellationToken: ct));

        // Submission runs on the draft's own transaction, so a posting exception leaves neither
        // draft nor journal.
        var result = await posting.SubmitAsync(conn, tx, docId, userId, ct);
        await tx.CommitAsync(ct);
        return (result.DocId, result.DocNo);
    }

    /// <summary>Revoke an open session whose salesperson never came back - returns the reserved numbers.</summary>
    public static async Task<IResult> RevokeAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Unlike close, this path checks no salesperson ownership, counts no cash and writes no
        // settlement row.
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // FOR UPDATE serialises this with MoreNumbersAsync, so numbers cannot be added to a
        // session while it is being revoked.
        var status = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT status FROM van_session WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted FOR UPDATE",
            new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        if (status is null) return ApiErrors.NotFound("field session not found.");
        // An already settled or revoked session yields SESSION_SETTLED or SESSION_REVOKED.
        if (status != "OPEN") return ApiErrors.Conflict("SESSION_" + status, $"The session is already {status}.");

        // The session becomes REVOKED and its ACTIVE blocks become RETURNED in the same
        // transaction.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE van_session SET status = 'REVOKED', closed_at = now(), updated_by = @UserId WHERE id = @Id;\n" +
            "UPDATE van_number_block SET status = 'RETURNED', updated_by = @UserId WHERE session_id = @Id AND status = 'ACTIVE';",
            new { Id = id, UserId = userId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);

        var dto = (await LoadSessionAsync(conn, null, id, ct))!;
        return TypedResults.Ok(dto);
    }

    /// <summary>
    /// Lists rejected commands company-wide, newest first, at most 500. received_at is rendered as
    /// UTC text with a Z suffix.
    /// </summary>
    public static async Task<IResult> RejectedAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await conn.QueryAsync<VanRejectedDto>(new CommandDefinition(
            """
            SELECT l.command_id AS CommandId, l.session_id AS SessionId, u.full_name AS SalesmanName, l.seq AS Seq, l.type AS Type,
                   l.doc_no AS DocNo, l.error_code AS ErrorCode, l.error_message AS ErrorMessage,
                   to_char(l.received_at AT TIME ZONE 'UTC', 'YYYY-MM-DD"T"HH24:MI:SS"Z"') AS ReceivedAt
            FROM van_command_log l
            JOIN van_session s ON s.id = l.session_id
            JOIN app_user u ON u.id = s.salesman_user_id
            WHERE l.company_id = @CompanyId AND l.status = 'REJECTED' AND NOT l.is_deleted
            ORDER BY l.received_at DESC LIMIT 500
            """, new { CompanyId = companyId }, cancellationToken: ct));
        return TypedResults.Ok(rows.AsList());
    }

    // ---------------------------------------------------------------- helpers

    private static string HashOf(VanCommandDto cmd) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(cmd, WebJson))));

    /// <summary>The yyyy-MM-dd date of an ISO business timestamp.</summary>
    private static string? BusinessDate(string timestamp) =>
        DateTimeOffset.TryParse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts)
            ? ts.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// Reads the Value property by reflection, which typed results carry their payload in. Results
    /// without one give null.
    /// </summary>
    private static object? ValueOf(IResult result) => result.GetType().GetProperty("Value")?.GetValue(result);

    /// <summary>
    /// A payload that is neither ApiError nor SubmitWarningResponse, including a null one, falls
    /// back to the generic code "REJECTED".
    /// </summary>
    private static string ErrorCodeOf(IResult result) => ValueOf(result) switch
    {
        ApiError e => e.Code,
        SubmitWarningResponse w => w.Code,
        _ => "REJECTED",
    };

    /// <summary>
    /// Mirrors ErrorCodeOf, with a generic message as the fallback.
    /// </summary>
    private static string ErrorMessageOf(IResult result) => ValueOf(result) switch
    {
        ApiError e => e.Message,
        SubmitWarningResponse w => w.Message,
        _ => "The document was not accepted.",
    };

    /// <summary>
    /// Returns null when the session id matches no row. Callers apply `!` because they have just
    /// found or created the session.
    /// </summary>
    private static async Task<VanSessionDto?> LoadSessionAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid id, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<(Guid Id, string DeviceKey, string Status, string Wh, string Name,
            DateTime OpenedAt, DateTime? ClosedAt, decimal OpeningCash, int Commands, DateTime? LastSync)?>(new CommandDefinition(
            """
            SELECT s.id AS Id, s.device_key AS DeviceKey, s.status AS Status, w.code AS Wh, u.full_name AS Name,
                   s.opened_at AS OpenedAt, s.closed_at AS ClosedAt, s.opening_cash AS OpeningCash,
                   s.commands_received AS Commands, s.last_sync_at AS LastSync
            FROM van_session s JOIN warehouse w ON w.id = s.van_warehouse_id JOIN app_user u ON u.id = s.salesman_user_id
            WHERE s.id = @Id
            """, new { Id = id }, tx, cancellationToken: ct));
        // The join requires both the warehouse and the salesperson user to exist, otherwise the
        // session reads as missing.
        if (row is null) return null;

        // Reserved and Used count every block, returned ones included, while Remaining counts only
        // ACTIVE blocks. Example: an active SI block of 50 with 12 used plus a returned block of
        // 20 gives Reserved 70, Used 12, Remaining 38.
        var blocks = (await conn.QueryAsync<(string DocType, int Reserved, int Used, int Remaining)>(new CommandDefinition(
            """
            SELECT doc_type AS DocType, SUM(cardinality(numbers))::int AS Reserved, SUM(cardinality(used))::int AS Used,
                   SUM(CASE WHEN status = 'ACTIVE' THEN cardinality(numbers) - cardinality(used) ELSE 0 END)::int AS Remaining
            FROM van_number_block WHERE session_id = @Id AND NOT is_deleted GROUP BY doc_type ORDER BY doc_type
            """, new { Id = id }, tx, cancellationToken: ct)))
            .Select(b => new VanBlockSummaryDto(b.DocType, b.Reserved, b.Used, b.Remaining)).ToList();

        // Closing and last-sync times stay null when unset rather than becoming empty strings.
        return new VanSessionDto(row.Value.Id, row.Value.DeviceKey, row.Value.Status, row.Value.Wh, row.Value.Name,
            Iso(row.Value.OpenedAt), row.Value.ClosedAt is null ? null : Iso(row.Value.ClosedAt.Value),
            row.Value.OpeningCash, row.Value.Commands, row.Value.LastSync is null ? null : Iso(row.Value.LastSync.Value), blocks);
    }

    /// <summary>
    /// The stored value is labelled UTC without conversion, so the database timestamps are assumed
    /// to already be UTC.
    /// </summary>
    private static string Iso(DateTime value) =>
        DateTime.SpecifyKind(value, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>Per-type numbers still available for the salesman to sell with.</summary>
    private static async Task<IReadOnlyList<VanNumberBlockDto>> UnusedNumbersAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid sessionId, CancellationToken ct)
    {
        // Ordering by row_version keeps earlier blocks ahead of later ones, so the client receives
        // numbers in reservation order within each type.
        var rows = (await conn.QueryAsync<(string DocType, string[] Numbers, string[] Used)>(new CommandDefinition(
            """
            SELECT doc_type AS DocType, numbers AS Numbers, used AS Used FROM van_number_block
            WHERE session_id = @Id AND status = 'ACTIVE' AND NOT is_deleted ORDER BY doc_type, row_version
            """, new { Id = sessionId }, tx, cancellationToken: ct))).ToList();
        // Each block gives its numbers minus its used ones. Except also drops repeats and keeps
        // first-seen order, so a block of five with two used contributes three.
        return rows.GroupBy(r => r.DocType)
            .Select(g => new VanNumberBlockDto(g.Key,
                [.. g.SelectMany(r => r.Numbers.Except(r.Used))])).ToList();
    }

    /// <summary>
    /// QuerySingleAsync throws if no settlement exists, so this is only called for sessions known
    /// to be settled.
    /// </summary>
    private static async Task<VanSettlementDto> LoadSettlementAsync(NpgsqlConnection conn, Guid sessionId, CancellationToken ct)
    {
        // The LEFT JOIN leaves JvNo null when there was no variance journal.
        var row = await conn.QuerySingleAsync<(decimal Opening, decimal Movement, decimal Expected, decimal Counted, decimal Variance,
            decimal Credit, int Sales, int Rejected, string? JvNo, DateTime SettledAt)>(new CommandDefinition(
            """
            SELECT st.opening_cash AS Opening, st.cash_movement AS Movement, st.expected_cash AS Expected, st.counted_cash AS Counted,
                   st.variance AS Variance, st.credit_sales AS Credit, st.sales_count AS Sales, st.rejected_count AS Rejected,
                   d.doc_no AS JvNo, st.settled_at AS SettledAt
            FROM van_settlement st LEFT JOIN doc d ON d.id = st.variance_doc_id WHERE st.session_id = @Id
            """, new { Id = sessionId }, cancellationToken: ct));
        return new VanSettlementDto(sessionId, row.Opening, row.Movement, row.Expected, row.Counted, row.Variance,
            row.Credit, row.Sales, row.Rejected, row.JvNo, Iso(row.SettledAt));
    }

    /// <summary>
    /// Materialised by Dapper from the column aliases in CommandsAsync's query. BranchCode is null
    /// when the session has no branch, because of the LEFT JOIN.
    /// </summary>
    private sealed class SessionRow
    {
        public Guid Id { get; set; }
        public Guid SalesmanId { get; set; }
        public string? BranchCode { get; set; }
        public string Status { get; set; } = "";
        public string WarehouseCode { get; set; } = "";
    }
}
