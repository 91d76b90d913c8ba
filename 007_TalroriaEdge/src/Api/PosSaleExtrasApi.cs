using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// The POS-specific sales surface a retail client (Talroria POS) leans on, on top of the public
/// <c>/api/v1/pos</c> contract: a <em>salesman</em> (commission earner) chosen per sale, an optional
/// second <em>cashier</em> per sale, gratuity ("tip") capture that posts its own journal, and the
/// steelyard scale-label barcode a scale-weighed item prints on its shelf label.
///
/// Everything here is additive and opt-in: the salesman/cashier pickers are keyed lists in
/// <c>app_setting 'pos.sale-extras'</c>, gratuity posts only into the tips-payable account it names,
/// and scale-barcode resolution only runs when the client offers a code - a client that never calls
/// these endpoints keeps the public contract unchanged.
/// </summary>
internal static class PosSaleExtrasApi
{
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>The conventional payable-type account the extras wizard offers first.</summary>
    private const string TipsAccountDefaultCode = "2450";

    /// <summary>Per-line note cap, mirroring POS's 120-char receipt clamp.</summary>
    private const int MaxNoteLength = 120;

    public static void MapTalroriaPosSaleExtras(this IEndpointRouteBuilder api)
    {
        api.MapGet("pos/extras-settings", GetSettingsAsync);
        api.MapPut("pos/extras-settings", SaveSettingsAsync);
        api.MapGet("pos/salesmen", ListSalesmenAsync);
        api.MapGet("pos/scale/resolve", ResolveScaleAsync);
        api.MapGet("pos/serials/check", CheckSerialAsync);
        api.MapGet("reports/pos-sales-by-salesman", SalesBySalesmanAsync);
        // The cashier counter (/api/v1/pos/counter) rides the same surface.
        PosCounterApi.MapTalroriaPosCounter(api);
    }

    // ----------------------------------------------------------------- settings -------------------

    public static async Task<IResult> GetSettingsAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } blocked)
            return blocked;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await LoadSettingsAsync(conn, companyId, ct));
    }

    /// <summary>
    /// The current <see cref="PosSaleExtrasSettingsDto"/>, or <see cref="PosSaleExtrasSettingsDto.Defaults"/>
    /// when the company never saved any. A sale's pre-transaction validation and the settings screen
    /// read the same row.
    /// </summary>
    internal static async Task<PosSaleExtrasSettingsDto> LoadSettingsAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT value::text FROM app_setting
            WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted
            """, new { CompanyId = companyId, Key = "pos.sale-extras" }, cancellationToken: ct));
        return Parse(json);
    }

    /// <summary>The saved JSON, falling back to the defaults on NULL / an unreadable value.</summary>
    private static PosSaleExtrasSettingsDto Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return PosSaleExtrasSettingsDto.Defaults;
        try
        {
            // Normalized runs only on a successful parse; the defaults are returned as they are.
            return (JsonSerializer.Deserialize<PosSaleExtrasSettingsDto>(json, WebJson)
                ?? PosSaleExtrasSettingsDto.Defaults).Normalized();
        }
        catch (JsonException)
        {
            // One bad row must not break every POS sale of the company - the picker just reads as off.
            return PosSaleExtrasSettingsDto.Defaults;
        }
    }

    public static async Task<IResult> SaveSettingsAsync(
        PosSaleExtrasSettingsDto req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } blocked)
            return blocked;

        var settings = (req ?? PosSaleExtrasSettingsDto.Defaults).Normalized();
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        var layout = LayoutOf(settings.Scale);
        // The layout is validated only while scale labels are on, so an incomplete layout can be
        // saved while they are off.
        if (settings.Scale.Enabled && (layout.Validate() is { } scaleProblem))
            return ApiErrors.Validation($"scale labels: {scaleProblem}");

        await using var conn = await db.OpenConnectionAsync(ct);

        // The salesman list only takes codes of existing employees (compared case-insensitively).
        var codes = settings.Salesmen.Select(s => s.EmployeeCode.ToUpperInvariant()).ToArray();
        if (codes.Length > 0)
        {
            var found = (await conn.QueryAsync<string>(new CommandDefinition("""
                SELECT upper(code) FROM employee
                WHERE company_id = @CompanyId AND upper(code) = ANY(@Codes) AND NOT is_deleted
                """, new { CompanyId = companyId, Codes = codes }, cancellationToken: ct)))
                .ToHashSet(StringComparer.Ordinal);
            var missing = codes.Where(c => !found.Contains(c)).ToList();
            if (missing.Count > 0)
                return ApiErrors.Validation($"unknown employee code(s) in the salesman list: {string.Join(", ", missing)}.");
        }

        // Gratuity needs a liability sink. A named account must be an active non-group liability
        // account; with none named, the payable-type one is found or created so "Tips on POS" is one switch.
        if (settings.TipsEnabled)
        {
            if (settings.TipsAccountCode is null)
            {
                var tipsAccount = await EnsureTipsAccountAsync(conn, companyId, userId, ct);
                if (tipsAccount is null)
                    return ApiErrors.Validation("could not create a Tips Payable account; choose an existing liability account instead.");
                // The created or found code is stored in the settings, so later sales do not
                // repeat this lookup.
                settings = settings with { TipsAccountCode = tipsAccount };
            }
            else if (await TipsAccountProblemAsync(conn, companyId, settings.TipsAccountCode, ct) is { } problem)
            {
                return ApiErrors.Validation(problem);
            }
        }

        var json = JsonSerializer.Serialize(settings, WebJson);
        // The upsert revives a soft-deleted row. Echoing the stored value back through Parse
        // returns exactly what later reads will see.
        var saved = await conn.ExecuteScalarAsync<string>(new CommandDefinition("""
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = EXCLUDED.value, updated_by = EXCLUDED.updated_by, is_deleted = false
            RETURNING value::text
            """, new
        {
            CompanyId = companyId, Key = "pos.sale-extras", Value = json, UserId = userId,
        }, cancellationToken: ct));
        return Results.Ok(saved is null ? settings : Parse(saved));
    }

    /// <summary>
    /// Why <paramref name="code"/> cannot be the tips sink, or <c>null</c> when it is one: an
    /// active, non-group account under the LIABILITY root.
    /// </summary>
    private static async Task<string?> TipsAccountProblemAsync(
        NpgsqlConnection conn, Guid companyId, string code, CancellationToken ct)
    {
        var account = await conn.QuerySingleOrDefaultAsync<(string Root, bool IsGroup, bool IsActive)?>(new CommandDefinition("""
            SELECT root, is_group, is_active FROM account
            WHERE company_id = @CompanyId AND upper(code) = upper(@Code) AND NOT is_deleted
            """, new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        if (account is null)
            return $"tips account '{code}' does not exist.";
        if (account.Value.IsGroup || !account.Value.IsActive || account.Value.Root != "LIABILITY")
            return $"tips account '{code}' must be an active, non-group liability account.";
        return null;
    }

    /// <summary>
    /// An active leaf <c>TipsPayable</c>-type account, otherwise the first free
    /// <see cref="TipsAccountDefaultCode"/>-based code, created under the standard group <c>2</c>
    /// when that exists. Returns the account's code.
    /// </summary>
    private static async Task<string?> EnsureTipsAccountAsync(
        NpgsqlConnection conn, Guid companyId, Guid userId, CancellationToken ct)
    {
        // An existing TipsPayable leaf is reused regardless of its root; only a named account is
        // root-checked.
        var existing = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT code FROM account
            WHERE company_id = @CompanyId AND account_type = 'TipsPayable' AND NOT is_group AND is_active AND NOT is_deleted
            ORDER BY code LIMIT 1
            """, new { CompanyId = companyId }, cancellationToken: ct));
        if (existing is not null)
            return existing;

        // parent may be null, and the account is then created at the top level.
        var parent = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id FROM account WHERE company_id = @CompanyId AND code = '2' AND NOT is_deleted
            """, new { CompanyId = companyId }, cancellationToken: ct));

        // 2450 upward until a free code - a company that already uses 2450 for something else still
        // gets a usable sink instead of a unique-index error.
        var number = int.Parse(TipsAccountDefaultCode, CultureInfo.InvariantCulture);
        // Gives up after 2499, returning null, which the caller turns into a validation error. The
        // existence check includes deleted accounts, so a soft-deleted code is never reused.
        while (number < 2500)
        {
            var code = number.ToString(CultureInfo.InvariantCulture);
            var taken = await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
                SELECT EXISTS(SELECT 1 FROM account WHERE company_id = @CompanyId AND code = @Code)
                """, new { CompanyId = companyId, Code = code }, cancellationToken: ct));
            if (!taken)
            {
                await conn.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO account (company_id, code, name, name_ar, parent_id, root, is_group, account_type, is_active, updated_by)
                    VALUES (@CompanyId, @Code, 'Tips Payable', 'إكراميات مستحقة', @Parent, 'LIABILITY', false, 'TipsPayable', true, @UserId)
                    """, new { CompanyId = companyId, Code = code, Parent = parent, UserId = userId }, cancellationToken: ct));
                return code;
            }
            number++;
        }
        return null;
    }

    /// <summary>
    /// Any kind other than PRICE, whatever its case, including an unknown one, is read as weight.
    /// </summary>
    private static ScaleBarcodeLayout LayoutOf(PosScaleSettingsDto s) => new(
        Prefix: s.Prefix,
        ItemDigits: s.ItemDigits,
        ValueDigits: s.ValueDigits,
        Kind: string.Equals(s.Kind, "PRICE", StringComparison.OrdinalIgnoreCase)
            ? ScaleValueKind.Price
            : ScaleValueKind.Weight,
        ValueDecimals: s.ValueDecimals,
        HasCheckDigit: s.HasCheckDigit);

    // ---------------------------------------------------------------- salesmen ---------------------

    /// <summary>
    /// <c>GET /api/v1/pos/salesmen</c>: the active employees, joined to the settings list so each row
    /// carries its commission rate. When the settings list names any salesmen the picker offers only
    /// those (an empty list on the settings side keeps the whole roster one tap away).
    /// </summary>
    public static async Task<IResult> ListSalesmenAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } blocked)
            return blocked;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var settings = await LoadSettingsAsync(conn, companyId, ct);
        var employees = (await conn.QueryAsync<(string Code, string Name)>(new CommandDefinition("""
            SELECT code, name FROM employee
            WHERE company_id = @CompanyId AND is_active AND NOT is_deleted
            ORDER BY name, code
            """, new { CompanyId = companyId }, cancellationToken: ct))).ToList();
        // ToDictionary throws on codes that repeat ignoring case, so this relies on the saved list
        // holding unique codes.
        var pct = settings.Salesmen.ToDictionary(s => s.EmployeeCode, s => s.Pct, StringComparer.OrdinalIgnoreCase);

        // With an empty settings list every active employee is offered at 0%. With a non-empty
        // list, listed codes that are not active employees simply do not appear.
        var salesmen = employees
            .Where(e => pct.Count == 0 || pct.ContainsKey(e.Code))
            .Select(e => new PosSalesmanDto(e.Code, e.Name, pct.TryGetValue(e.Code, out var p) ? p : 0))
            .ToList();
        return Results.Ok(salesmen);
    }

    // --------------------------------------------------------------- scale sale --------------------

    /// <summary>
    /// <c>GET /api/v1/pos/scale/resolve?code=...</c>: parses a scale-label barcode and answers "what
    /// is this and what does it cost". 200 either way; <c>resolved=false</c> carries the reason.
    /// </summary>
    public static async Task<IResult> ResolveScaleAsync(
        string? code, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } blocked)
            return blocked;
        if (string.IsNullOrWhiteSpace(code))
            return ApiErrors.Validation("code is required.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await ResolveScaleLabelAsync(conn, companyId, code, ct));
    }

    /// <summary>
    /// Resolve a scale-label barcode against the synced catalog: the item under its scale code and
    /// its unit price. The item match reuses the layered code chain (so a label can carry the
    /// trimmed item number, a real EAN or an alternate barcode); the unit price is the active sales
    /// price list's default-UOM rate with a fallback to standard cost.
    /// </summary>
    internal static async Task<PosScaleResolveDto> ResolveScaleLabelAsync(
        NpgsqlConnection conn, Guid companyId, string code, CancellationToken ct)
    {
        var settings = await LoadSettingsAsync(conn, companyId, ct);
        string kind = settings.Scale.Kind;
        // Rejections still carry the configured kind, so the client can show which mode was
        // expected.
        PosScaleResolveDto Reject(string reason) => new(
            false, reason, null, null, null, kind, null, null, null, null);

        if (!settings.Scale.Enabled)
            return Reject("scale labels are not enabled in POS sale extras settings.");

        // On failure the parser's reason is returned as the rejection text.
        if (!ScaleBarcode.TryParse(code, LayoutOf(settings.Scale), out var scan, out var reason))
            return Reject(reason!);

        var key = scan.ItemKey;
        var trimmed = key.TrimStart('0');
        // Match order: exact item code, then a digits-only code equal after leading zeros are
        // stripped on both sides, then a barcode or alternate code. An exact code match sorts
        // first. An all-zero key gives an empty Trimmed, which turns the zero-stripped branch off
        // rather than matching every code.
        var item = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Code, string Name, string Uom, decimal StandardCost, Guid BaseUom)?>(new CommandDefinition("""
            SELECT i.id, i.code, i.name, u.code, COALESCE(i.standard_cost, 0), i.base_uom
            FROM item i
            JOIN uom u ON u.id = i.base_uom
            WHERE i.company_id = @CompanyId AND i.is_active AND NOT i.is_deleted
              AND ( i.code = @Key
                 OR (@Trimmed <> '' AND ltrim(i.code, '0') = @Trimmed AND i.code ~ '^[0-9]+$')
                 OR EXISTS (SELECT 1 FROM item_barcode b WHERE b.item_id = i.id AND NOT b.is_deleted AND b.barcode = @Key)
                 OR EXISTS (SELECT 1 FROM item_alt_code a WHERE a.item_id = i.id AND NOT a.is_deleted AND a.code = @Key) )
            ORDER BY (i.code = @Key) DESC, i.code
            LIMIT 1
            """, new { CompanyId = companyId, Key = key, Trimmed = trimmed }, cancellationToken: ct));
        if (item is null)
            return Reject($"no item has the scale code {key}.");

        var unitPrice = await UnitPriceAsync(conn, companyId, item.Value.Id, item.Value.BaseUom, item.Value.StandardCost, ct);

        // Weight mode: the label value is the quantity, so no price check is needed and the label
        // price is left null.
        if (scan.Kind == ScaleValueKind.Weight)
        {
            if (scan.Value <= 0)
                return Reject("label carries a zero weight.");
            return new(
                true, null, item.Value.Code, item.Value.Name, item.Value.Uom, "WEIGHT",
                scan.Value, unitPrice, scan.Value, null);
        }

        // A price-mode label states what the customer must pay; the weight is what pays for it. The
        // till still prices from its own list - this only works the weight out for display.
        var qty = ScaleBarcode.QtyFromPrice(scan.Value, unitPrice);
        if (qty is null)
            return Reject($"item {item.Value.Code} has no sales price, so the weight cannot be worked out from the label price.");
        return new(
            true, null, item.Value.Code, item.Value.Name, item.Value.Uom, "PRICE",
            qty, unitPrice, scan.Value, scan.Value);
    }

    /// <summary>
    /// The line's unit price in <paramref name="uomId"/>: the default active sales price list's rate
    /// for the item and UOM (the specific UOM row first, then the broadest rate), falling back to the
    /// standard cost.
    /// </summary>
    private static async Task<decimal> UnitPriceAsync(
        NpgsqlConnection conn, Guid companyId, Guid itemId, Guid uomId, decimal standardCost, CancellationToken ct)
    {
        var rate = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition("""
            SELECT r.rate
            FROM price_list_rate r
            JOIN price_list pl ON pl.id = r.price_list_id
            WHERE pl.company_id = @CompanyId AND pl.kind = 'SALES' AND pl.is_default
              AND pl.is_active AND NOT pl.is_deleted
              AND r.item_id = @ItemId AND NOT r.is_deleted
              AND (r.uom_id IS NULL OR r.uom_id = @UomId)
              AND (r.valid_from IS NULL OR r.valid_from <= CURRENT_DATE)
              AND r.min_qty <= 1
            ORDER BY CASE WHEN r.uom_id = @UomId THEN 0 ELSE 1 END, r.min_qty DESC, r.valid_from DESC NULLS LAST
            LIMIT 1
            """, new { CompanyId = companyId, ItemId = itemId, UomId = uomId }, cancellationToken: ct));
        // Standard cost is rounded to four places only on this fallback; a list rate is returned
        // as stored.
        return rate ?? MoneyMath.Round4(standardCost);
    }

    // --------------------------------------------------------------- serial check ------------------

    /// <summary>
    /// <c>GET /api/v1/pos/serials/check?itemCode=&amp;serial=</c>: may this serial / IMEI be sold now?
    /// 200 either way - <c>ok=false</c> with a standard-issue reason - so the till's scan affordance
    /// is one round trip. Item scoping matters: a serial of another item is refused here.
    /// </summary>
    public static async Task<IResult> CheckSerialAsync(
        string? itemCode, string? serial, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } blocked)
            return blocked;
        if (string.IsNullOrWhiteSpace(itemCode))
            return ApiErrors.Validation("itemCode is required.");
        if (string.IsNullOrWhiteSpace(serial))
            return ApiErrors.Validation("serial is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var item = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Code)?>(new CommandDefinition("""
            SELECT id, code FROM item WHERE company_id = @CompanyId AND upper(code) = upper(@Code) AND NOT is_deleted
            """, new { CompanyId = companyId, Code = itemCode.Trim() }, cancellationToken: ct));
        if (item is null)
            return Results.Ok(new PosSerialCheckDto(false, $"unknown item '{itemCode.Trim()}'.", null, null));

        // No transaction, because the check claims nothing; a serial reported as available can
        // still be taken before the sale.
        var register = await LoadSerialsAsync(conn, null, companyId, [serial.Trim()], ct);
        // The register is keyed in upper case, so the lookup key is upper-cased the same way.
        var row = register.GetValueOrDefault(serial.Trim().ToUpperInvariant());
        // No sale warehouse known here - the sale-time guard re-judges with the real one.
        var reason = Judge(serial.Trim(), row, item.Value.Id, item.Value.Code, null, null);
        return Results.Ok(new PosSerialCheckDto(
            Ok: reason is null,
            Reason: reason,
            ItemCode: row?.ItemCode,
            Status: row?.Status));
    }

    // ----------------------------------------------------- sales by salesman -----------------------

    /// <summary>
    /// <c>GET /api/v1/reports/pos-sales-by-salesman</c>: POS tickets over a date range, one row per
    /// ticket, each joined to its salesman (tickets without one read as "Unassigned", empty-coded).
    /// The customer is the party name, falling back to the ticket's <c>customerName</c> snapshot.
    /// Dates are inclusive; <paramref name="salesman"/> (case-insensitive) keeps that salesman's tickets only.
    /// </summary>
    public static async Task<IResult> SalesBySalesmanAsync(
        string? from, string? to, string? salesman, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } blocked)
            return blocked;
        if (!DateOnly.TryParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fromDate))
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!DateOnly.TryParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var toDate))
            return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        var companyId = await scope.CompanyIdAsync(ct);
        var filter = string.IsNullOrWhiteSpace(salesman) ? null : salesman.Trim().ToUpperInvariant();
        await using var conn = await db.OpenConnectionAsync(ct);
        // Dates are sent as ISO strings and cast in SQL; BETWEEN makes both ends inclusive.
        IEnumerable<PosSalesmanReceiptRowDto> rows = await conn.QueryAsync<PosSalesmanReceiptRowDto>(new CommandDefinition("""
            SELECT d.doc_type AS DocType, d.doc_no AS DocNo, d.doc_date::text AS Date, d.status AS Status,
                   COALESCE(sm.code, '') AS SalesmanCode, COALESCE(sm.name, 'Unassigned') AS SalesmanName,
                   COALESCE(p.code, '') AS PartyCode,
                   COALESCE(NULLIF(p.name, ''), d.extra->>'customerName', '') AS PartyName,
                   COALESCE(b.code, '') AS BranchCode,
                   d.taxable AS Net, d.vat_total AS Vat, d.grand_total AS TotalAmount,
                   COALESCE((d.extra->>'commissionPct')::numeric, 0) AS CommissionPct,
                   COALESCE((d.extra->>'commissionAmount')::numeric, 0) AS Commission,
                   COALESCE((d.extra->>'tipAmount')::numeric, 0) AS Tip
            FROM doc d
            LEFT JOIN employee sm ON sm.id = d.salesman_id AND NOT sm.is_deleted
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN branch b ON b.id = d.branch_id
            WHERE d.company_id = @CompanyId AND d.doc_type = 'POS' AND NOT d.is_deleted
              AND d.status IN ('SUBMITTED', 'AMENDED')
              AND d.doc_date BETWEEN @From::date AND @To::date
              AND (@Salesman IS NULL OR upper(sm.code) = @Salesman)
            ORDER BY sm.name NULLS LAST, d.doc_date, d.doc_no
            """, new
        {
            CompanyId = companyId,
            Salesman = filter,
            From = fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            To = toDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        }, cancellationToken: ct));
        return Results.Ok(new { receipts = rows });
    }

    // ------------------------------------------------------- resolved sale extras ------------------

    /// <summary>
    /// The sale-time extras, validated and resolved once before the draft document is created so a
    /// bad request never burns a <c>POS-NNNN</c> number: the salesman snapshot (code, name) plus the
    /// rate and computed commission amount, the cashier, the tip, and the per-line notes / serial numbers.
    /// One shape serves every line of one sale, so <see cref="PosSaleExtrasApi"/> owns the whole
    /// lifecycle (serials, posting, cancel) instead of scattering it.
    ///
    /// <c>extra</c> keys written to a POS ticket when set: <c>salesmanCode/salesmanName</c>,
    /// <c>commissionPct/commissionAmount</c>, <c>cashierUserId/cashierUsername/cashierName</c>,
    /// <c>tipAmount/tipModeCode/tipModeKind</c>, and <c>tipDocId/tipDocNo</c> (after posting).
    /// </summary>
    internal sealed class PosExtrasResolved
    {
        public Guid? SalesmanId { get; init; }
        public string? SalesmanCode { get; init; }
        public string? SalesmanName { get; init; }
        public decimal CommissionPct { get; init; }
        public decimal CommissionAmount { get; init; }
        public Guid? CashierUserId { get; init; }
        public string? CashierUsername { get; init; }
        public string? CashierName { get; init; }
        public decimal Tip { get; init; }
        public string? TipModeCode { get; init; }
        public string? TipModeKind { get; init; }
        public string? TipDebitAccount { get; init; }
        public string? TipsAccount { get; init; }

        /// <summary>Per-line extras, keyed by line number.</summary>
        public Dictionary<int, PosLineExtras> Lines { get; } = [];

        /// <summary>The serial <em>unit</em> ids this sale claims.</summary>
        public List<Guid> SerialUnitIds { get; } = [];

        public string? LineNote(int lineNo) => Lines.TryGetValue(lineNo, out var l) ? l.Note : null;

        public string[]? LineSerials(int lineNo) => Lines.TryGetValue(lineNo, out var l) ? l.Serials : null;

        /// <summary>The doc_line.extra snapshot a line's note amends (<c>{"note": ...}</c>), or null.</summary>
        public string? LineExtraJson(int lineNo)
        {
            var note = LineNote(lineNo);
            // Lines without a note get null, leaving doc_line.extra unset.
            return note is null ? null : JsonSerializer.Serialize(new { note }, WebJson);
        }

        /// <summary>Write the ticket-level extras into a doc (or sale-line) extra dictionary.</summary>
        public void AddTo(IDictionary<string, string?> extra)
        {
            // Commission keys are written only with a salesman, so a ticket without one has no
            // commission entries and the report reads them as 0.
            if (SalesmanCode is not null)
            {
                extra["salesmanCode"] = SalesmanCode;
                if (SalesmanName is not null) extra["salesmanName"] = SalesmanName;
                extra["commissionPct"] = CommissionPct.ToString(CultureInfo.InvariantCulture);
                extra["commissionAmount"] = CommissionAmount.ToString(CultureInfo.InvariantCulture);
            }
            if (CashierUserId is { } cashier)
            {
                extra["cashierUserId"] = cashier.ToString();
                extra["cashierUsername"] = CashierUsername;
                if (CashierName is not null) extra["cashierName"] = CashierName;
            }
            // Tip keys appear only for a positive tip; CashTipsAsync relies on tipModeKind being
            // present.
            if (Tip > 0)
            {
                extra["tipAmount"] = Tip.ToString(CultureInfo.InvariantCulture);
                extra["tipModeCode"] = TipModeCode;
                extra["tipModeKind"] = TipModeKind;
            }
        }
    }

    /// <summary>Per-line extras after parsing / validation: the trimmed note and the serial strings.</summary>
    /// <param name="Serials">The serials as captured; resolution later rewrites each entry to its canonical form.</param>
    internal sealed record PosLineExtras(
        string? Note,
        string[]? Serials);

    /// <summary>One resolved sale line's item facts, the unit the extras validation iterates.</summary>
    internal readonly record struct PosExtrasLine(int LineNo, Guid ItemId, string ItemCode, decimal BaseQty);

    /// <summary>
    /// Validate and resolve everything except the serial claim: the salesman / cashier masters, the
    /// gratuity account settings, the per-line note and serial rules, and each serial against the
    /// register and the sale warehouse. Returns a ready 422 on a bad request. Must run BEFORE the
    /// draft exists, so a rejected sale burns no document number.
    /// </summary>
    internal static async Task<(PosExtrasResolved? Resolved, IResult? Failure)> PrepareAsync(
        NpgsqlConnection conn, Guid companyId, PosSaleRequest req, string? clientRef,
        Guid? warehouseId, IReadOnlyList<PosExtrasLine> lines, decimal taxable, int decimals, CancellationToken ct,
        Guid? sessionUserId = null, Auth.JwtKeys? jwtKeys = null)
    {
        var extras = req.Extras;
        var serialItems = await TrackedItemsAsync(conn, lines.Select(l => l.ItemId).Distinct().ToArray(), ct);
        var settings = await LoadSettingsAsync(conn, companyId, ct);

        // --- salesman (commission earner) ---------------------------------------------------------
        Guid? salesmanId = null;
        string? salesmanCode = null, salesmanName = null;
        decimal pct = 0, commission = 0;
        var salesmanRaw = string.IsNullOrWhiteSpace(extras?.SalesmanCode) ? null : extras!.SalesmanCode!.Trim();
        // Requiring a salesman applies only while the picker itself is enabled.
        if (salesmanRaw is null && settings.SalesmanEnabled && settings.SalesmanRequired)
            return (null, Reject("SALESMAN_REQUIRED", "pick the salesman for this sale (POS settings require one)."));
        if (salesmanRaw is not null)
        {
            var emp = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Code, string Name)?>(new CommandDefinition("""
                SELECT id, code, name FROM employee
                WHERE company_id = @CompanyId AND upper(code) = upper(@Code) AND NOT is_deleted
                """, new { CompanyId = companyId, Code = salesmanRaw }, cancellationToken: ct));
            if (emp is null)
                return (null, ApiErrors.Validation($"salesman '{salesmanRaw}' was not found."));
            salesmanId = emp.Value.Id;
            salesmanCode = emp.Value.Code;
            salesmanName = emp.Value.Name;
            // The picked salesman's list rate; the company default (0) when they are not listed.
            pct = settings.Salesmen.FirstOrDefault(s => string.Equals(
                s.EmployeeCode, emp.Value.Code, StringComparison.OrdinalIgnoreCase))?.Pct ?? 0;
            // Commission is computed only when a salesman is picked; pct is 0 for an unlisted
            // salesman, giving a zero commission.
            commission = SalesCommission.Compute(taxable, pct, decimals);
        }

        // --- cashier -------------------------------------------------------------------------------
        // The cashier is named by username. With the PIN setting on, a pick other than the session's
        // own user needs a valid counter token.
        Guid? cashierId = null;
        string? cashierUsername = null, cashierName = null;
        // CashierMode values other than OFF and REQUIRED make the cashier optional.
        if (settings.CashierMode != "OFF")
        {
            var cashierCode = string.IsNullOrWhiteSpace(extras?.CashierUsername) ? null : extras!.CashierUsername!.Trim();
            if (cashierCode is null && settings.CashierMode == "REQUIRED")
                return (null, Reject("CASHIER_REQUIRED", "pick the cashier for this sale (POS settings require one)."));
            if (cashierCode is not null && settings.CashierPin && sessionUserId is { } sessionUser)
            {
                // Without a valid counter token, a pick that differs from the session's user falls
                // back to the session's own username.
                var sessionUsername = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT username FROM app_user WHERE id = @Id", new { Id = sessionUser }, cancellationToken: ct));
                // The pick is replaced, not refused: without a valid token the sale silently
                // records the session's own user as cashier. With no session user or no such user
                // row, the pick stands as sent.
                if (sessionUsername is not null && !string.Equals(sessionUsername, cashierCode, StringComparison.OrdinalIgnoreCase)
                    // A valid counter token (the cashier signed THIS pick to this session) is the PIN proof.
                    && (jwtKeys is null || !PosPinGuard.ValidCashierToken(jwtKeys, extras?.CashierToken, cashierCode, sessionUser)))
                    cashierCode = sessionUsername;
            }
            if (cashierCode is not null)
            {
                var cashier = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Username, string FullName)?>(new CommandDefinition("""
                    SELECT id, username, full_name FROM app_user
                    WHERE lower(username) = lower(@Username) AND is_active AND NOT is_deleted AND NOT is_locked
                    """, new { Username = cashierCode }, cancellationToken: ct));
                if (cashier is null)
                    return (null, Reject("CASHIER_UNKNOWN", $"cashier '{cashierCode}' is not an active user."));
                cashierId = cashier.Value.Id;
                cashierUsername = cashier.Value.Username;
                cashierName = string.IsNullOrWhiteSpace(cashier.Value.FullName)
                    ? cashier.Value.Username
                    : cashier.Value.FullName;
            }
        }

        // --- gratuity / tips -----------------------------------------------------------------------
        decimal tip = 0;
        string? tipModeCode = null, tipModeKind = null, tipDebit = null, tipsAccount = null;
        if (extras?.TipAmount is { } tipAmount)
        {
            if (tipAmount < 0)
                return (null, ApiErrors.Validation("extras.tipAmount cannot be negative."));
            // Rounded to the currency's decimals before the positive test, so an amount that
            // rounds to zero counts as no tip and skips every tips check.
            tip = MoneyMath.Round(tipAmount, decimals);
        }
        if (tip > 0)
        {
            // Rejected up front so a tip the company cannot take never half-posts a sale.
            if (!settings.TipsEnabled)
                return (null, Reject("TIPS_OFF", "tips are not enabled in POS sale extras settings."));
            if (settings.TipsAccountCode is null)
                return (null, Reject("TIPS_ACCOUNT", "no tips-payable account is set in POS sale extras settings."));
            // The saved account is re-checked at sale time, since it may have become a group,
            // inactive or deleted after the settings were saved.
            if (await TipsAccountProblemAsync(conn, companyId, settings.TipsAccountCode, ct) is { } tipsProblem)
                return (null, Reject("TIPS_ACCOUNT", tipsProblem));
            tipsAccount = settings.TipsAccountCode;

            // The mode that received the tip - by code when given (it must be active), else by the
            // first active CASH mode. Its account takes the debit leg of the tip JV.
            var modeCode = string.IsNullOrWhiteSpace(extras!.TipModeCode) ? null : extras.TipModeCode!.Trim().ToUpperInvariant();
            // When a code is named only that code matches; the first active CASH mode is used only
            // when none is named. display_order then code picks one deterministically.
            var mode = await conn.QuerySingleOrDefaultAsync<(string Code, string Kind, string Account)?>(new CommandDefinition("""
                SELECT pm.code, pm.kind, a.code
                FROM payment_mode pm JOIN account a ON a.id = pm.account_id
                WHERE pm.company_id = @CompanyId AND pm.is_active AND NOT pm.is_deleted
                  AND ( (@Mode IS NOT NULL AND pm.code = @Mode) OR (@Mode IS NULL AND pm.kind = 'CASH') )
                ORDER BY pm.display_order, pm.code
                LIMIT 1
                """, new { CompanyId = companyId, Mode = modeCode }, cancellationToken: ct));
            if (mode is null)
                return (null, Reject("UNKNOWN_MODE",
                    modeCode is null
                        ? "no active cash payment mode exists to take the tip in; name one in extras.tipModeCode."
                        : $"tip payment mode '{modeCode}' is not an active payment mode."));
            tipModeCode = mode.Value.Code;
            tipModeKind = mode.Value.Kind;
            tipDebit = mode.Value.Account;
        }

        var resolved = new PosExtrasResolved
        {
            SalesmanId = salesmanId, SalesmanCode = salesmanCode, SalesmanName = salesmanName,
            CommissionPct = pct, CommissionAmount = commission,
            CashierUserId = cashierId, CashierUsername = cashierUsername, CashierName = cashierName,
            Tip = tip, TipModeCode = tipModeCode, TipModeKind = tipModeKind,
            TipDebitAccount = tipDebit, TipsAccount = tipsAccount,
        };

        // --- per-line notes + serials ---------------------------------------------------------------
        var allSerials = new List<(int LineNo, string Raw, Guid ItemId, string ItemCode)>();
        // Assumes lines is index-aligned with req.Lines: entry i of each describes the same sale
        // line. Serials are keyed by the resolved LineNo, not by i.
        for (var i = 0; i < req.Lines.Count; i++)
        {
            var src = req.Lines[i];
            var item = lines[i];
            var note = string.IsNullOrWhiteSpace(src.Note) ? null : src.Note.Trim();
            // Same clamp POS applies for its receipts, so the stored value matches what prints.
            if (note is not null && note.Length > MaxNoteLength)
                note = note[..MaxNoteLength];

            // With SerialMode OFF any serials sent are dropped, so the tracked-item check below
            // can never fail on them.
            var serials = settings.SerialMode == "OFF"
                ? new List<string>()
                : (src.SerialNos ?? []).Select(s => s?.Trim() ?? "").Where(s => s.Length > 0).ToList();
            // Serials only belong on serial-tracked items.
            var tracked = serialItems.Contains(item.ItemId);
            if (serials.Count > 0 && !tracked)
                return (null, ApiErrors.Validation($"lines[{i}].serialNos can be used only with serial-tracked items."));
            if (tracked && serials.Count == 0 && settings.SerialMode == "REQUIRED")
                return (null, Reject("SERIAL_REQUIRED", $"item {item.ItemCode} is serial-tracked: capture the serial / IMEI of each unit sold."));

            // COUNTING: a tracked line captures exactly one serial per whole unit -- short, over, or
            // fractional quantity is refused here, before anything is claimed.
            if (serials.Count > 0 && (item.BaseQty != decimal.Truncate(item.BaseQty) || serials.Count != item.BaseQty))
                return (null, ApiErrors.Validation(
                    $"lines[{i}].serialNos count ({serials.Count}) must equal the whole-number quantity ({item.BaseQty:0.####})."));
            // DUPLICATION within one line: each serial sells exactly once (one stock row, one register unit).
            if (serials.GroupBy(s => s, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } dup)
                return (null, ApiErrors.Validation($"lines[{i}].serialNos contains duplicate serial '{dup.Key}'."));
            foreach (var s in serials)
                allSerials.Add((item.LineNo, s, item.ItemId, item.ItemCode));

            if (note is not null || serials.Count > 0)
                resolved.Lines[item.LineNo] = new PosLineExtras(note, serials.Count > 0 ? [.. serials] : null);
        }
        // One serial is a single unit: naming it on two lines cannot exist in any warehouse.
        if (allSerials.GroupBy(s => s.Raw, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } across)
            return (null, ApiErrors.Validation($"serial '{across.Key}' appears on more than one line."));

        // --- serials against the register ---------------------------------------------------------
        if (allSerials.Count > 0)
        {
            var register = await LoadSerialsAsync(conn, null, companyId, allSerials.Select(s => s.Raw).ToArray(), ct);
            var saleWarehouseCode = warehouseId is { } wh
                ? await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT code FROM warehouse WHERE id = @Id", new { Id = wh }, cancellationToken: ct))
                : null;
            foreach (var s in allSerials)
            {
                var row = register.GetValueOrDefault(s.Raw.ToUpperInvariant());
                if (Judge(s.Raw, row, s.ItemId, s.ItemCode, warehouseId, clientRef, saleWarehouseCode) is { } problem)
                    return (null, Reject("SERIAL_NOT_IN_STOCK", problem));
                // Judge returned null, so row is non-null here.
                resolved.SerialUnitIds.Add(row!.Id);
                // The stored serials take the register's canonical spelling.
                var lineExtras = resolved.Lines[s.LineNo];
                // Rewrites every entry on the line that matches this raw serial
                // case-insensitively; duplicates within a line were already refused, so exactly
                // one entry changes.
                resolved.Lines[s.LineNo] = lineExtras with
                {
                    Serials = (lineExtras.Serials ?? [])
                        .Select(x => string.Equals(x, s.Raw, StringComparison.OrdinalIgnoreCase) ? row!.SerialNo : x)
                        .ToArray(),
                };
            }
        }

        return (resolved, null);
    }

    /// <summary>
    /// Sale-time rejections use a 422 with a machine code the till can branch on; plain validation
    /// errors go through ApiErrors.Validation instead.
    /// </summary>
    private static IResult Reject(string code, string message) =>
        Results.Json(new ApiError(code, message, null, null), statusCode: 422);

    private static async Task<HashSet<Guid>> TrackedItemsAsync(
        NpgsqlConnection conn, Guid[] itemIds, CancellationToken ct)
    {
        // A null track_serial counts as not tracked.
        var rows = await conn.QueryAsync<Guid>(new CommandDefinition(
            "SELECT id FROM item WHERE id = ANY(@Ids) AND COALESCE(track_serial, false)",
            new { Ids = itemIds }, cancellationToken: ct));
        return rows.ToHashSet();
    }

    // --------------------------------------------------------- serial claim machinery ---------------

    /// <summary>The facts of one serial / IMEI unit the sale-time judge reads.</summary>
    internal sealed record SerialRow(
        Guid Id, string SerialNo, Guid ItemId, string ItemCode, string Status,
        Guid? WarehouseId, string? WarehouseCode, string? CurrentDocStatus, string? CurrentClientRef);

    /// <summary>The serial registry rows for the requested serials, keyed in upper case.</summary>
    private static async Task<Dictionary<string, SerialRow>> LoadSerialsAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, string[] serials, CancellationToken ct)
    {
        // Matched with upper() on both sides, so a scan is found whatever its case.
        var rows = await conn.QueryAsync<SerialRow>(new CommandDefinition("""
            SELECT su.id AS Id, su.serial_no AS SerialNo, su.item_id AS ItemId, i.code AS ItemCode, su.status AS Status,
                   su.warehouse_id AS WarehouseId, w.code AS WarehouseCode,
                   cd.status AS CurrentDocStatus, cd.extra->>'clientRef' AS CurrentClientRef
            FROM serial_unit su
            JOIN item i ON i.id = su.item_id
            LEFT JOIN warehouse w ON w.id = su.warehouse_id
            LEFT JOIN doc cd ON cd.id = su.current_doc_id
            WHERE su.company_id = @CompanyId AND NOT su.is_deleted
              AND upper(su.serial_no) = ANY(@Serials)
            """, new { CompanyId = companyId, Serials = serials.Select(s => s.ToUpperInvariant()).ToArray() },
            transaction: tx, cancellationToken: ct));
        // Ordinal keys are safe because every key is upper-cased; two register rows differing only
        // in case would make ToDictionary throw.
        return rows.ToDictionary(r => r.SerialNo.ToUpperInvariant(), StringComparer.Ordinal);
    }

    /// <summary>
    /// The single "can this serial / IMEI be sold" judge, shared by the standalone check and the
    /// sale-time validation: the serial must exist in the register, belong to the selected item,
    /// be available where this sale pulls from, and not be held by another open sale.
    /// </summary>
    internal static string? Judge(
        string serial, SerialRow? row, Guid itemId, string itemCode, Guid? saleWarehouseId, string? clientRef,
        string? saleWarehouseCode = null)
    {
        if (row is null)
            return $"serial '{serial}' is not in the serial register - it cannot be sold from stock.";
        if (row.ItemId != itemId)
            return $"serial '{serial}' belongs to item {row.ItemCode}, not {itemCode}.";
        // A unit marked SOLD still passes when its holder is a DRAFT doc carrying this request's
        // clientRef, so a resubmitted sale can re-judge serials it already claimed. A null
        // clientRef never matches, so the standalone check always needs IN_STOCK.
        var heldByThisSale = row.Status == "SOLD"
                             && row.CurrentDocStatus == "DRAFT"
                             && clientRef is not null && row.CurrentClientRef == clientRef;
        if (row.Status != "IN_STOCK" && !heldByThisSale)
            return $"serial '{serial}' is {row.Status}, not in stock.";
        // The warehouse test runs only when both sides know their warehouse; the standalone check
        // passes null, so there a unit in any warehouse is accepted.
        if (saleWarehouseId is { } wh && row.WarehouseId is { } rowWh && rowWh != wh)
            return $"serial '{serial}' is in warehouse {row.WarehouseCode}, but this till sells from {saleWarehouseCode ?? "another warehouse"}.";
        return null;
    }

    /// <summary>
    /// Claim the sale's serials atomically, inside the sale transaction: an
    /// <c>UPDATE ... WHERE status='IN_STOCK'</c> CAS, counted against the claimed units. Zero or a
    /// partial claim means another open sale won the race, and a conflict is returned.
    /// </summary>
    internal static async Task<IResult?> ClaimSerialsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, Guid userId,
        PosExtrasResolved x, CancellationToken ct)
    {
        if (x.SerialUnitIds.Count == 0)
            return null;
        var updated = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE serial_unit
            SET status = 'SOLD', warehouse_id = NULL, current_doc_id = @DocId, updated_by = @UserId
            WHERE company_id = @CompanyId AND id = ANY(@Ids) AND NOT is_deleted
              AND (status = 'IN_STOCK' OR (status = 'SOLD' AND current_doc_id = @DocId))
            """, new { CompanyId = companyId, DocId = docId, UserId = userId, Ids = x.SerialUnitIds.ToArray() },
            transaction: tx, cancellationToken: ct));
        // Counted against the unit ids resolved before the draft, so a shortfall of even one row
        // means a unit left IN_STOCK between validation and claim. A unit already SOLD to this
        // same doc also matches, so a retried claim inside the same sale still counts it.
        return updated == x.SerialUnitIds.Count
            ? null
            : ApiErrors.Conflict("SERIAL_TAKEN",
                "a serial / IMEI on this sale was just sold by another till - rescan and try again.");
    }

    /// <summary>
    /// Release the doc's serial units back to <c>IN_STOCK</c>, in the given warehouse (else their
    /// own), pointing each unit back at the latest stock-in document that carried it. Safe when absent.
    /// </summary>
    internal static Task<int> ReleaseSerialsAsync(
        NpgsqlConnection conn, Guid companyId, Guid docId, Guid? warehouseId, Guid userId, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition("""
            UPDATE serial_unit su
            SET status = 'IN_STOCK', warehouse_id = COALESCE(@WarehouseId, su.warehouse_id),
                current_doc_id = (SELECT h.id FROM doc h JOIN doc_line hl ON hl.doc_id = h.id
            WHERE h.company_id = @CompanyId AND h.id <> @DocId AND h.doc_type IN ('GRN', 'PI', 'ADJ', 'OST', 'SR', 'STN')
              AND h.status IN ('SUBMITTED', 'AMENDED') AND NOT h.is_deleted AND NOT hl.is_deleted
              AND upper(su.serial_no) IN (SELECT upper(x) FROM unnest(hl.serial_nos) AS x)
              AND (h.doc_type = 'STN' OR COALESCE((SELECT SUM(s.qty_in - s.qty_out) FROM stock_ledger s
                                                   WHERE s.doc_id = h.id AND s.item_id = su.item_id AND NOT s.is_deleted), 0) > 0)
            ORDER BY h.doc_date DESC, COALESCE(h.posted_at, h.updated_at) DESC LIMIT 1), updated_by = @UserId
            WHERE su.company_id = @CompanyId AND su.current_doc_id = @DocId AND su.status = 'SOLD' AND NOT su.is_deleted
            """, new { CompanyId = companyId, DocId = docId, WarehouseId = warehouseId, UserId = userId },
            cancellationToken: ct));

    // ------------------------------------------------------------------ gratuity posting -----------

    /// <summary>
    /// Post the gratuity as its own balanced JV. Returns <c>null</c> on success, else the posting
    /// error (also stored on the sale). The tip is the cashier's entry (never derived), so the JV
    /// debits the accepting mode's account and credits the configured tips-payable account for the
    /// same amount: a liability until paid out.
    /// </summary>
    internal static async Task<string?> FinalizeAsync(
        NpgsqlConnection conn, IPostingEngine posting, Guid companyId, Guid userId, Guid? branchId,
        DateOnly docDate, string currency, Guid saleDocId, string saleDocNo, PosExtrasResolved x, CancellationToken ct)
    {
        if (x.Tip <= 0)
            return null;
        var remark = "POS tip " + saleDocNo;
        var extra = JsonSerializer.Serialize(new
        {
            lines = new object[]
            {
                new { accountCode = x.TipDebitAccount, debit = x.Tip, credit = 0m, narration = remark },
                new { accountCode = x.TipsAccount, debit = 0m, credit = x.Tip, narration = remark },
            },
            source = "POS_TIP",
            posDocId = saleDocId.ToString(),
        }, WebJson);

        try
        {
            // A unique throwaway draft number avoids clashing with other drafts; the posting
            // engine's result supplies the real DocNo stored below.
            var jvId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status, currency, fx_rate, notes, extra, updated_by)
                VALUES
                  (@CompanyId, @BranchId, 'JV', @DocNo, @DocDate::date, 'DRAFT', @Currency, 1, @Notes, @Extra::jsonb, @UserId)
                RETURNING id
                """, new
            {
                CompanyId = companyId,
                BranchId = branchId,
                DocNo = $"DRAFT-{Guid.NewGuid():N}",
                DocDate = docDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Currency = currency,
                Notes = remark,
                Extra = extra,
                UserId = userId,
            }, cancellationToken: ct));
            var result = await posting.SubmitAsync(jvId, userId, ct);
            // tipDocId written here is what the cancel hook later reads to cancel the JV.
            await MergeSaleExtraAsync(conn, saleDocId, userId, new()
            {
                ["tipDocId"] = jvId.ToString(),
                ["tipDocNo"] = result.DocNo,
            }, ct);
            return null;
        }
        catch (Exception ex) when (ex is TalroriaPostingException or Npgsql.NpgsqlException)
        {
            await MergeSaleExtraAsync(conn, saleDocId, userId, new()
            {
                ["tipPostError"] = ex.Message,
            }, CancellationToken.None);
            return ex.Message;
        }
    }

    private static Task MergeSaleExtraAsync(
        NpgsqlConnection conn, Guid docId, Guid userId, Dictionary<string, string?> extra, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition("""
            UPDATE doc SET extra = COALESCE(extra, '{}'::jsonb) || @Extra::jsonb, updated_by = @UserId WHERE id = @Id
            """, new { Id = docId, UserId = userId, Extra = JsonSerializer.Serialize(extra, WebJson) },
            cancellationToken: ct));

    // ------------------------------------------------------------------- cash drawer ---------------

    /// <summary>
    /// Cash tips collected in one session (shift). Only CASH-kind tips count - a tip on a non-cash
    /// mode never touches the drawer.
    /// </summary>
    internal static async Task<decimal> CashTipsAsync(
        NpgsqlConnection conn, Guid companyId, string shiftId, CancellationToken ct)
    {
        // Relies on the sale having stored shiftId and tipModeKind in extra. Cancelled tickets
        // drop out through the status filter.
        return await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("""
            SELECT COALESCE(SUM((extra->>'tipAmount')::numeric), 0)
            FROM doc
            WHERE company_id = @CompanyId AND doc_type = 'POS' AND NOT is_deleted
              AND status IN ('SUBMITTED', 'AMENDED')
              AND extra->>'shiftId' = @ShiftId AND extra->>'tipModeKind' = 'CASH'
            """, new { CompanyId = companyId, ShiftId = shiftId }, cancellationToken: ct));
    }

    // ------------------------------------------------------------------ cancel ---------------------

    /// <summary>
    /// The POS ticket cancel hook: cancels the tip JV (contra-entry discipline) and frees the serial
    /// units back to <c>IN_STOCK</c>.
    /// </summary>
    internal static async Task OnReceiptCancelledAsync(
        NpgsqlConnection conn, IPostingEngine posting, Guid companyId, Guid docId, Guid userId, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<(string? TipDocId, Guid? WarehouseId)?>(new CommandDefinition("""
            SELECT extra->>'tipDocId', warehouse_id FROM doc WHERE id = @Id AND company_id = @CompanyId
            """, new { Id = docId, CompanyId = companyId }, cancellationToken: ct));
        if (row is null)
            return;
        // No tipDocId, or one that does not parse, means no tip JV was posted; serials are still
        // released.
        if (Guid.TryParse(row.Value.TipDocId, out var jvId))
        {
            try
            {
                await posting.CancelAsync(jvId, userId, ct);
            }
            catch (TalroriaPostingException ex)
            {
                await MergeSaleExtraAsync(conn, docId, userId, new()
                {
                    ["tipCancelError"] = ex.Message,
                }, CancellationToken.None);
            }
        }
        // Runs with the ticket's own warehouse; when that is null each unit keeps its last
        // warehouse, which a claim had set to NULL.
        await ReleaseSerialsAsync(conn, companyId, docId, row.Value.WarehouseId, userId, ct);
    }
}
