/*
 * Builds the opening-balance lists for a garage import batch that has already been applied, and
 * checks what was posted against them. Each endpoint first passes the entitlement gate, then runs
 * inside GuardedAsync, resolves the company, opens one connection and loads the batch through
 * AppliedBatchAsync. The parties and check endpoints both build the party file with PartyFileAsync
 * from the batch's BALANCE and PARTY rows, joined to the active party mappings. The stock endpoint
 * joins STOCK rows to the active item mappings instead. The check endpoint reads the posted
 * opening journal through OpeningBalancesApi and compares per-party nets with the prepared
 * amounts.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage.Import;
using Talroria.Edge.Security;

// B24B Garage import — opening balances (ADR-0050 §16).
//
// The two fiscal-year-end control totals the system itself controls: the
// parties balances and the parts stock value. The operator posts both on
// plain screens; these endpoints only build the lists to post and check
// the result.
namespace Talroria.Edge.Api.Garage;

public static class GarageImportOpeningApi
{
    /// <summary>
    /// Accepts 1 to 32 letters, digits, underscores or hyphens. CheckAsync tests a supplied year
    /// only after trimming and upper-casing it, so " fy_24 " is tested as "FY_24".
    /// </summary>
    private static readonly Regex FiscalYear = new("^[A-Za-z0-9_-]{1,32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The Web defaults give camelCase property names. PostedAsync depends on this when it looks up
    /// "financialPosted", "financial" and "lines" in the re-serialized result.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns the party list with its totals; the base-currency decimals from PartyFileAsync
    /// decide how PartyRows formats the amounts.
    /// </summary>
    public static async Task<IResult> PartiesAsync(Guid id, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        // A non-null result from the gate is returned at once, before any database work.
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        return await GarageImportApi.GuardedAsync(async () =>
        {
            var companyId = await scope.CompanyIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            var batch = await AppliedBatchAsync(conn, companyId, id, ct);
            var (file, baseDecimals) = await PartyFileAsync(conn, companyId, batch, ct);

            var dto = new OpeningFileDto("PARTIES", OpeningFileBuilder.PartyColumns,
                OpeningFileBuilder.PartyRows(file.Lines, baseDecimals), file.Totals);
            // CancellationToken.None keeps the audit write from being abandoned if the request is
            // cancelled once the file has been built.
            await audit.WriteAsync("garage.import.opening.prepared", "garage_import_batch", id,
                new { Kind = "PARTIES", file.Totals.Lines, file.Totals.CustomersNet,
                    file.Totals.SuppliersNet, file.Totals.Excluded,
                    file.Totals.RoundingDifference }, ct: CancellationToken.None);
            return Results.Ok(dto);
        });
    }

    public static async Task<IResult> StockAsync(Guid id, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        return await GarageImportApi.GuardedAsync(async () =>
        {
            var companyId = await scope.CompanyIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            var batch = await AppliedBatchAsync(conn, companyId, id, ct);

            // Only STOCK rows are loaded; a batch without any gets a conflict instead of an empty
            // file.
            var rows = await GarageImportStore.LoadRowsAsync(conn, null, id, ["STOCK"], ct);
            if (rows.Count == 0)
                return ApiErrors.Conflict("STOCK_FILE_MISSING", ImportReasons.Text("STOCK_FILE_MISSING"));

            // Exact names from the Item register — the operator does not
            // type the item list.
            var items = (await conn.QueryAsync<ItemRef>(new CommandDefinition(
                """
                SELECT m.source_key AS SourceKey, i.code AS Code, i.name AS Name,
                       i.item_type AS ItemType, u.code AS Unit
                FROM garage_import_map m JOIN item i ON i.id = m.target_id AND NOT i.is_deleted
                LEFT JOIN uom u ON u.id = i.base_uom
                WHERE m.company_id = @C AND m.source_system = @Sys AND m.source_scope = @Scope AND m.entity_type = 'ITEM'
                  AND m.status = 'ACTIVE' AND NOT m.is_deleted
                """,
                new { C = companyId, Sys = "SELMETIX_GARAGE_WINFORMS", Scope = batch.SourceScope },
                cancellationToken: ct))).ToDictionary(i => i.SourceKey, StringComparer.Ordinal);

            // The batch's target warehouse wins. Otherwise the first undeleted warehouse is used,
            // MAIN-type ones first and then by code. With no warehouse at all the code is an empty
            // string.
            var warehouse = batch.TargetWarehouseCode
                ?? await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT code FROM warehouse WHERE company_id = @C AND NOT is_deleted ORDER BY (type = 'MAIN') DESC, code LIMIT 1",
                    new { C = companyId }, cancellationToken: ct)) ?? "";
            // Rejected rows are dropped. A row whose old product id has no mapped item still goes
            // through with null code, name and unit, and an unparsable qty or avg_rate becomes 0.
            var lines = rows.Where(r => r.Action != "REJECT").Select(r =>
            {
                var old = ImportCells.Get(r.Cells, "old_product_id")?.Trim() ?? "";
                items.TryGetValue(old, out var item);
                return new OpeningFileBuilder.StockLine(r.RowNo, item?.Code, item?.Name, item?.Unit,
                    item?.ItemType == "SERVICE", ImportCells.ParseDecimal(ImportCells.Get(r.Cells, "qty")) ?? 0m,
                    ImportCells.ParseDecimal(ImportCells.Get(r.Cells, "avg_rate")) ?? 0m);
            }).ToList();

            var file = OpeningFileBuilder.BuildStock(lines, warehouse);
            // The legacy system's own stock total from the manifest; it stays null when the cell
            // is missing or does not parse.
            var legacy = ImportCells.ParseDecimal(ImportCells.Get(batch.ManifestCells, "ctl_stock_value"));
            // The first control compares the legacy total with the exact value and reports the
            // left-out value. The second shows how much rounding the rate to 2 decimals moves the
            // value in the file.
            var controls = new List<ImportControlDto>
            {
                ImportTotals.Control("stock", "Parts stock value", legacy, file.ValueExact,
                    excluded: file.ExcludedValue,
                    note: file.Excluded == 0 ? null : $"Left out: {file.Excluded} row(s)"),
                new ImportControlDto("stockRounding", "Rounding of the cost rate to 2 decimals (what the screen posts)",
                    file.ValueExact, file.ValueInFile, file.RoundingDifference)
            };
            // Customer, supplier and party-balance fields do not apply to stock, so they are zeros
            // here.
            var totals = new OpeningTotalsDto(file.Rows.Count, 0, file.Excluded, file.ExcludedValue,
                0m, 0m, 0m, 0m, 0m, 0m, file.RoundingDifference, file.ValueExact, file.ValueInFile, controls);
            await audit.WriteAsync("garage.import.opening.prepared", "garage_import_batch", id,
                new { Kind = "STOCK", Rows = file.Rows.Count, file.ValueExact, Prepared = file.ValueInFile }, ct: CancellationToken.None);
            return Results.Ok(new OpeningFileDto("STOCK", OpeningFileBuilder.StockColumns, file.Rows, totals));
        });
    }

    public static async Task<IResult> CheckAsync(Guid id, string? fiscalYear, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        return await GarageImportApi.GuardedAsync(async () =>
        {
            var companyId = await scope.CompanyIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            var batch = await AppliedBatchAsync(conn, companyId, id, ct);
            // A blank argument falls back to the batch's fiscal year code as stored; a supplied
            // one is normalised first. A null fallback fails the same validation as a malformed
            // year.
            var year = string.IsNullOrWhiteSpace(fiscalYear) ? batch.FiscalYearCode : fiscalYear.Trim().ToUpperInvariant();
            if (year == null || !FiscalYear.IsMatch(year))
                return GarageErrors.Validation("FISCAL_YEAR_INVALID", ImportReasons.Text("FISCAL_YEAR_INVALID"));

            // Rebuilds the party file the same way PartiesAsync does, so the check compares
            // against the same prepared amounts the operator was given.
            var (file, _) = await PartyFileAsync(conn, companyId, batch, ct);
            var posted = await PostedAsync(year, ent, db, scope, ct);
            // An error status from the opening-balances endpoint is passed straight back to the
            // caller.
            if (posted.Error != null) return posted.Error;

            var lines = new List<OpeningCheckLineDto>();
            foreach (var line in file.Lines)
            {
                // A supplier's balance sits on the credit side and a customer's on the debit side.
                // A customer posted with debit 150 and credit 50 nets 100. Net stays null when
                // nothing is posted or the party has no journal line; Verify receives that null,
                // while the line shows 0.
                decimal? net = posted.FinancialPosted && posted.ByParty.TryGetValue(line.PartyCode, out var amounts)
                    ? (line.Kind == "SUPPLIER" ? amounts.Credit - amounts.Debit : amounts.Debit - amounts.Credit) : null;
                lines.Add(new OpeningCheckLineDto(line.Kind, line.PartyCode, line.PartyName, line.Amount,
                    net ?? 0m, OpeningFileBuilder.Verify(line.Amount, net)));
            }
            // Prepared and posted sums are kept per kind so each control pairs like with like.
            var customers = ImportTotals.Sum(lines.Where(l => l.Kind == "CUSTOMER").Select(l => l.PreparedAmount));
            var customersPosted = ImportTotals.Sum(lines.Where(l => l.Kind == "CUSTOMER").Select(l => l.PostedAmount));
            var suppliers = ImportTotals.Sum(lines.Where(l => l.Kind == "SUPPLIER").Select(l => l.PreparedAmount));
            var suppliersPosted = ImportTotals.Sum(lines.Where(l => l.Kind == "SUPPLIER").Select(l => l.PostedAmount));
            var controls = new List<ImportControlDto>
            {
                ImportTotals.Control("receivablePosted", "Customers owe you: prepared and posted", customers, customersPosted),
                ImportTotals.Control("payablePosted", "You owe suppliers: prepared and posted", suppliers, suppliersPosted)
            };
            return Results.Ok(new OpeningCheckDto(year, posted.FinancialPosted, posted.DocNo, lines,
                customers, customersPosted, suppliers, suppliersPosted, posted.StockPosted, controls));
        });
    }

    // The per-party net of the posted opening journal, with exactly what
    // the posted journal exposes — its document number and, per subledger
    // line, debits and credits. The caller reads the party's side off that.
    internal static async Task<PostedOpening> PostedAsync(string year, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Reuses the opening-balances endpoint rather than querying the journal directly.
        var result = await OpeningBalancesApi.GetAsync(year, ent, db, scope, ct);
        // A non-2xx result is carried in Error with empty data, and CheckAsync returns it
        // unchanged.
        if (result is IStatusCodeHttpResult { StatusCode: < 200 or > 299 })
            return new PostedOpening(false, null, false, new Dictionary<string, (decimal Debit, decimal Credit)>(), result);

        var value = (result as IValueHttpResult)?.Value;
        // Round-tripping the endpoint's value through JSON lets this method read it by property
        // name without depending on its concrete type.
        using var json = JsonDocument.Parse(JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), Web));
        var root = json.RootElement;
        var financialPosted = root.TryGetProperty("financialPosted", out var fp) && fp.ValueKind == JsonValueKind.True;
        var stockPosted = root.TryGetProperty("stockPosted", out var sp) && sp.ValueKind == JsonValueKind.True;
        string? docNo = null;
        var byParty = new Dictionary<string, (decimal Debit, decimal Credit)>(StringComparer.Ordinal);

        if (financialPosted && root.TryGetProperty("financial", out var fin) && fin.ValueKind == JsonValueKind.Object)
        {
            docNo = fin.TryGetProperty("docNo", out var dn) && dn.ValueKind == JsonValueKind.String ? dn.GetString() : null;
            if (fin.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
                foreach (var line in lines.EnumerateArray())
                {
                    // Lines without a party code are skipped. Several lines for one party
                    // accumulate, so debit 100 on one line and credit 30 on another give (100,
                    // 30).
                    var party = line.TryGetProperty("partyCode", out var pc) ? pc.GetString() ?? "" : "";
                    if (party.Length == 0) continue;
                    var debit = line.TryGetProperty("debit", out var d) ? d.GetDecimal() : 0m;
                    var credit = line.TryGetProperty("credit", out var c) ? c.GetDecimal() : 0m;
                    var old = byParty.GetValueOrDefault(party);
                    byParty[party] = (old.Debit + debit, old.Credit + credit);
                }
        }
        return new PostedOpening(financialPosted, docNo, stockPosted, byParty, null);
    }

    /// <summary>
    /// Error is set only when the opening-balances call returned a non-2xx status; otherwise the
    /// other fields carry the parsed journal.
    /// </summary>
    internal sealed record PostedOpening(bool FinancialPosted, string? DocNo, bool StockPosted,
        IReadOnlyDictionary<string, (decimal Debit, decimal Credit)> ByParty, IResult? Error);

    /// <summary>
    /// Both checks are needed because the opening files are built from the batch's stored rows and
    /// manifest. Those are only meaningful after the import was applied, and they are gone once its
    /// working data is cleared.
    /// </summary>
    private static async Task<ImportBatchRow> AppliedBatchAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
    {
        var batch = await GarageImportStore.GetBatchAsync(conn, null, companyId, id, ct);
        if (batch.Status != "APPLIED")
            throw ImportException.State("Opening balances are prepared after the import ran.");
        if (batch.PayloadClearedAt is not null)
            throw ImportException.State("The working data of this import was cleared (Finish). Prepare the opening files before finishing.");
        return batch;
    }

    internal static async Task<(OpeningFileBuilder.PartyFile File, int BaseDecimals)> PartyFileAsync(
        NpgsqlConnection conn, Guid companyId, ImportBatchRow batch, CancellationToken ct)
    {
        var rows = await GarageImportStore.LoadRowsAsync(conn, null, batch.Id, ["BALANCE", "PARTY"], ct);
        // A party's old code is taken from the first PARTY row for each source key; duplicate rows
        // with the same key do not add entries.
        var oldCodes = rows.Where(r => r.Entity == "PARTY")
            .GroupBy(r => r.SourceKey).ToDictionary(g => g.Key, g => ImportCells.Get(g.First().Cells, "old_code")?.Trim(), StringComparer.Ordinal);
        // Only active, undeleted mappings to undeleted parties are loaded, keyed by the legacy
        // source key.
        var parties = (await conn.QueryAsync<PartyRef>(new CommandDefinition(
            "SELECT m.source_key AS SourceKey, p.id AS Id, p.code AS Code, p.name AS Name\r\nFROM garage_import_map m JOIN party p ON p.id = m.target_id AND NOT p.is_deleted\r\nWHERE m.company_id = @C AND m.source_system = @Sys AND m.source_scope = @Scope AND m.entity_type = 'PARTY'\r\n  AND m.status = 'ACTIVE' AND NOT m.is_deleted",
            new { C = companyId, Sys = "SELMETIX_GARAGE_WINFORMS", Scope = batch.SourceScope }, cancellationToken: ct)))
            .ToDictionary(p => p.SourceKey, StringComparer.Ordinal);
        // Falls back to 2 decimals when the company or its base currency cannot be found.
        var baseDecimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT cu.decimals::int FROM company c JOIN currency cu ON cu.code = c.base_currency WHERE c.id = @C",
            new { C = companyId }, cancellationToken: ct)) ?? 2;

        var lines = new List<OpeningFileBuilder.BalanceLine>();
        // LINK rows are taken, together with SKIP rows whose party was never imported. The latter
        // keep a null party id, code and name, so they can be shown and excluded rather than
        // silently lost.
        foreach (var row in rows.Where(r => r.Entity == "BALANCE" &&
                 (r.Action == "LINK" || (r.Action == "SKIP" && r.ReasonCode == "BALANCE_PARTY_NOT_IMPORTED"))))
        {
            var amount = ImportCells.ParseDecimal(ImportCells.Get(row.Cells, "balance"));
            var kind = PartyPlanner.TalroriaKind(ImportCells.Get(row.Cells, "kind"));
            // Rows whose balance does not parse or whose kind has no Talroria equivalent are
            // dropped here before the file is built.
            if (amount is null || kind is null) continue;
            parties.TryGetValue(row.SourceKey, out var party);
            lines.Add(new OpeningFileBuilder.BalanceLine(row.RowNo, row.SourceKey,
                oldCodes.GetValueOrDefault(row.SourceKey), kind, amount.Value, party?.Id, party?.Code, party?.Name));
        }
        // The legacy receivable and payable control totals come from the batch manifest and may be
        // null.
        var manifest = batch.ManifestCells;
        return (OpeningFileBuilder.BuildParties(lines, baseDecimals,
            ImportCells.ParseDecimal(ImportCells.Get(manifest, "ctl_receivable_net")),
            ImportCells.ParseDecimal(ImportCells.Get(manifest, "ctl_payable_net"))), baseDecimals);
    }

    /// <summary>
    /// Dapper fills this from the column aliases in PartyFileAsync's query.
    /// </summary>
    private sealed class PartyRef
    {
        public string SourceKey { get; set; } = "";
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
    }

    private sealed class ItemRef
    {
        public string SourceKey { get; set; } = "";
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string ItemType { get; set; } = "";
        /// <summary>
        /// Nullable because the unit comes from a left join and an item may have no base unit.
        /// </summary>
        public string? Unit { get; set; }
    }
}
