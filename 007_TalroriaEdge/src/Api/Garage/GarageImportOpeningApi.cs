/*
 * Builds the day-one opening files for a garage import and checks a posted opening against them,
 * all read only. Every endpoint first passes the entitlement gate, resolves the company and
 * requires an applied batch whose staged rows are still present. The party file is built from
 * staged BALANCE and PARTY rows joined to the active import map, and the stock file from STOCK
 * rows joined to mapped items. The check rebuilds the same party file and compares each line with
 * the debit and credit posted per party code, as read back from the opening balances response.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage.Import;
using Talroria.Edge.Security;
using IResult = Microsoft.AspNetCore.Http.IResult;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The opening step of the garage import: assemble the day-one party and stock files for hand entry, and check a
/// posted opening against the party file. Read only, fills nothing.
/// </summary>
public static class GarageImportOpeningApi
{
    /// <summary>
    /// Accepts 1 to 32 letters, digits, underscores or hyphens. A caller-supplied year is trimmed
    /// and upper-cased before this test, but a year taken from the batch is tested as stored.
    /// </summary>
    private static readonly Regex FiscalYear = new("^[A-Za-z0-9_-]{1,32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Web defaults give camelCase property names, which is why PostedAsync looks up names such as
    /// "billsPosted" and "partyCode".
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Shared guard for all three endpoints: it returns the batch only when it is APPLIED and its
    /// payload has not been cleared, otherwise it throws a state error out of the caller's guarded
    /// block.
    /// </summary>
    private static async Task<ImportBatchRow> AppliedBatchAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
    {
        var batch = await GarageImportStore.GetBatchAsync(conn, null, companyId, id, ct);
        if (batch.Status != "APPLIED")
        {
            throw ImportException.State("Opening balances are prepared after the import ran.");
        }

        // Both files are rebuilt from the staged rows on every call, so once the payload is
        // cleared nothing is left to build them from.
        if (batch.PayloadClearedAt is not null)
        {
            throw ImportException.State("The working data of this import was cleared (Finish). "
                + "Prepare the opening files before finishing.");
        }

        return batch;
    }

    /// <summary>
    /// The validated party lines and the base currency decimals of a batch, read only.
    /// </summary>
    internal static async Task<(OpeningFileBuilder.PartyFile File, int BaseDecimals)> PartyFileAsync(
        NpgsqlConnection conn, Guid companyId, ImportBatchRow batch, CancellationToken ct)
    {
        // Only BALANCE and PARTY rows are needed: balances give the amounts, and party rows give
        // the old codes.
        var rows = await GarageImportStore.LoadRowsAsync(
            conn, null, batch.Id, new[] { "BALANCE", "PARTY" }, ct);
        // Maps each party source key to its trimmed old_code. When a key has several PARTY rows,
        // the first one wins, and a missing cell yields null.
        var oldCodes = rows.Where(r => r.Entity == "PARTY")
            .GroupBy(r => r.SourceKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => ImportCells.Get(g.First().Cells, "old_code")?.Trim(), StringComparer.Ordinal);
        // Only active, non-deleted map entries that point to a non-deleted party count.
        // ToDictionary throws if two such entries share a source key.
        var parties = (await conn.QueryAsync<PartyRef>(new CommandDefinition(
                    """
                    SELECT m.source_key AS SourceKey, p.id AS Id, p.code AS Code, p.name AS Name
                    FROM garage_import_map m JOIN party p ON p.id = m.target_id AND NOT p.is_deleted
                    WHERE m.company_id = @C AND m.source_system = @Sys AND m.source_scope = @Scope AND m.entity_type = 'PARTY'
                      AND m.status = 'ACTIVE' AND NOT m.is_deleted
                    """,
                    new { C = companyId, Sys = "SELMETIX_GARAGE_WINFORMS", Scope = batch.SourceScope },
                    cancellationToken: ct)))
            .ToDictionary(p => p.SourceKey, StringComparer.Ordinal);
        // Falls back to 2 decimals when the company or its base currency row is not found, or when
        // decimals is null.
        var baseDecimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT cu.decimals::int FROM company c JOIN currency cu ON cu.code = c.base_currency WHERE c.id = @C",
            new { C = companyId }, cancellationToken: ct)) ?? 2;
        var lines = new List<OpeningFileBuilder.BalanceLine>();
        // LINK rows are the real openings. SKIP rows are kept only when the skip was for an
        // unimported party, so they can still be shown in the file.
        foreach (var r in rows.Where(r => r.Entity == "BALANCE"
            && (r.Action == "LINK" || r.Action == "SKIP")))
        {
            if (r.Action == "SKIP" && r.ReasonCode != "BALANCE_PARTY_NOT_IMPORTED")
            {
                continue; // skipped for another reason: not an opening line, out of sight.
            }

            var amount = ImportCells.ParseDecimal(ImportCells.Get(r.Cells, "balance"));
            var kind = PartyPlanner.TalroriaKind(ImportCells.Get(r.Cells, "kind"));
            // A line whose balance cannot be parsed or whose kind is not recognised is dropped
            // silently rather than counted as excluded.
            if (amount is null || kind is null)
            {
                continue; // no amount or no kind: out of sight here.
            }

            // When the party was not imported, the lookup fails and the line carries null party
            // id, code and name.
            parties.TryGetValue(r.SourceKey, out var party);
            lines.Add(new OpeningFileBuilder.BalanceLine(
                r.RowNo, r.SourceKey, oldCodes.GetValueOrDefault(r.SourceKey), kind, amount.Value, party?.Id, party?.Code, party?.Name));
        }

        var manifest = batch.ManifestCells;
        // The manifest control totals are passed through as null when the cell is missing or
        // cannot be parsed.
        return (OpeningFileBuilder.BuildParties(
            lines, baseDecimals,
            ImportCells.ParseDecimal(ImportCells.Get(manifest, "ctl_receivable_net")),
            ImportCells.ParseDecimal(ImportCells.Get(manifest, "ctl_payable_net"))), baseDecimals);
    }

    /// <summary>
    /// Dapper target for the party query. Its property names match the SQL column aliases.
    /// </summary>
    private sealed class PartyRef
    {
        public Guid Id { get; set; }
        public string SourceKey { get; set; } = "";
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Dapper target for the item query. Unit stays null when the item has no base unit, because of
    /// the LEFT JOIN.
    /// </summary>
    private sealed class ItemRef
    {
        public string SourceKey { get; set; } = "";
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string ItemType { get; set; } = "";
        public string? Unit { get; set; }
    }

    /// <summary>
    /// Returns the gate's result when access is denied. Otherwise it builds the party file and
    /// returns it as a column/row DTO with the builder's totals.
    /// </summary>
    public static async Task<IResult> PartiesAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IAuditWriter audit, CancellationToken ct)
        => GarageAccess.Gate(ent) ?? await GarageImportApi.GuardedAsync(async () =>
        {
            var companyId = await scope.CompanyIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            var batch = await AppliedBatchAsync(conn, companyId, id, ct);
            var (file, decimals) = await PartyFileAsync(conn, companyId, batch, ct);
            var dto = new OpeningFileDto("PARTIES", OpeningFileBuilder.PartyColumns,
                OpeningFileBuilder.PartyRows(file.Lines, decimals), file.Totals);
            // Uses CancellationToken.None so that a client dropping the request does not skip the
            // audit record of a file that was already prepared.
            await audit.WriteAsync("garage.import.opening.prepared", "garage_import_batch", id,
                new { file = "PARTIES", lines = file.Totals.Lines, file.Totals.CustomersNet,
                    file.Totals.SuppliersNet, file.Totals.Excluded, file.Totals.RoundingDifference }, CancellationToken.None);
            return Results.Ok(dto);
        });

    public static async Task<IResult> StockAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IAuditWriter audit, CancellationToken ct)
        => GarageAccess.Gate(ent) ?? await GarageImportApi.GuardedAsync(async () =>
        {
            var companyId = await scope.CompanyIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            var batch = await AppliedBatchAsync(conn, companyId, id, ct);
            var rows = await GarageImportStore.LoadRowsAsync(conn, null, id, new[] { "STOCK" }, ct);
            // An import with no STOCK rows gets a conflict response before any item or warehouse
            // lookup runs.
            if (rows.Count == 0)
            {
                return ApiErrors.Conflict("STOCK_FILE_MISSING", ImportReasons.Text("STOCK_FILE_MISSING"));
            }

            // Items are keyed by import source key. The stock rows below look items up by their
            // old_product_id cell.
            var items = (await conn.QueryAsync<ItemRef>(new CommandDefinition(
                    """
                    SELECT m.source_key AS SourceKey, i.code AS Code, i.name AS Name, i.item_type AS ItemType, u.code AS Unit
                    FROM garage_import_map m JOIN item i ON i.id = m.target_id AND NOT i.is_deleted
                    LEFT JOIN uom u ON u.id = i.base_uom
                    WHERE m.company_id = @C AND m.source_system = @Sys AND m.source_scope = @Scope AND m.entity_type = 'ITEM'
                      AND m.status = 'ACTIVE' AND NOT m.is_deleted
                    """,
                    new { C = companyId, Sys = "SELMETIX_GARAGE_WINFORMS", Scope = batch.SourceScope },
                    cancellationToken: ct)))
                .ToDictionary(i => i.SourceKey, StringComparer.Ordinal);
            // The day-one warehouse: the batch's target, else the main one.
            var warehouse = batch.TargetWarehouseCode ?? await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT code FROM warehouse WHERE company_id = @C AND NOT is_deleted ORDER BY (type = 'MAIN') DESC, code LIMIT 1",
                new { C = companyId }, cancellationToken: ct)) ?? "";
            // Rejected rows are dropped. An unmapped product gives a line with null code, name and
            // unit, and a missing or unparsable qty or avg_rate counts as 0.
            var stockLines = rows.Where(r => r.Action != "REJECT").Select(r =>
            {
                var oldId = ImportCells.Get(r.Cells, "old_product_id")?.Trim() ?? "";
                items.TryGetValue(oldId, out var item);
                return new OpeningFileBuilder.StockLine(r.RowNo,
                    item?.Code, item?.Name, item?.Unit, item?.ItemType == "SERVICE",
                    ImportCells.ParseDecimal(ImportCells.Get(r.Cells, "qty")) ?? 0m,
                    ImportCells.ParseDecimal(ImportCells.Get(r.Cells, "avg_rate")) ?? 0m);
            }).ToList();
            // The builder returns the exact value, the value as written with 2-decimal rates, the
            // excluded rows and their value, and the rounding difference.
            var file = OpeningFileBuilder.BuildStock(stockLines, warehouse);
            var stockControl = ImportCells.ParseDecimal(ImportCells.Get(batch.ManifestCells, "ctl_stock_value"));
            // The first control checks the exact value plus the excluded value against the
            // manifest total. The second shows only the loss from rounding rates to 2 decimals.
            var controls = new List<ImportControlDto>
            {
                ImportTotals.Control("stock", "Parts stock value", stockControl, file.ValueExact, file.ExcludedValue,
                    file.Excluded == 0 ? null : $"Left out: {file.Excluded} row(s)"),
                new ImportControlDto("stockRounding", "Rounding of the cost rate to 2 decimals (what the screen posts)",
                    file.ValueExact, file.ValueInFile, file.RoundingDifference, null),
            };
            // Party-only totals are zero because a stock file has no customers or suppliers.
            var totals = new OpeningTotalsDto(file.Rows.Count, 0, file.Excluded, file.ExcludedValue,
                0m, 0m, 0m, 0m, 0m, 0m, file.RoundingDifference, file.ValueExact, file.ValueInFile, controls);
            await audit.WriteAsync("garage.import.opening.prepared", "garage_import_batch", id,
                new { file = "STOCK", lines = file.Rows.Count, valueExact = file.ValueExact, valueInFile = file.ValueInFile }, CancellationToken.None);
            return Results.Ok(new OpeningFileDto("STOCK", OpeningFileBuilder.StockColumns, file.Rows, totals));
        });

    /// <summary>
    /// Read the posted opening and compare it with the party file the prep builds, party by party. The prep file is
    /// built from the staged data, so a customer the file says owes 1 518.10 must be posted for exactly 1 518.10.
    /// Read only, so it can be called repeatedly while fixing something.
    /// </summary>
    public static async Task<IResult> CheckAsync(Guid id, string? fiscalYear, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => GarageAccess.Gate(ent) ?? await GarageImportApi.GuardedAsync(async () =>
        {
            var companyId = await scope.CompanyIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            var batch = await AppliedBatchAsync(conn, companyId, id, ct);
            // A blank parameter falls back to the batch's year. For example, " fy24 " becomes
            // "FY24".
            var year = string.IsNullOrWhiteSpace(fiscalYear) ? batch.FiscalYearCode : fiscalYear.Trim().ToUpperInvariant();
            // A null year means neither the request nor the batch supplied one.
            if (year is null || !FiscalYear.IsMatch(year))
            {
                return GarageErrors.Validation("FISCAL_YEAR_INVALID", ImportReasons.Text("FISCAL_YEAR_INVALID"));
            }

            var (file, _) = await PartyFileAsync(conn, companyId, batch, ct);
            // Any failure from the opening balances read is returned to the caller unchanged.
            var posted = await PostedAsync(year, ent, db, scope, ct);
            if (posted.Error is not null)
            {
                return posted.Error;
            }

            // A debit balance is the receivable, a credit balance the payable.
            var lines = new List<OpeningCheckLineDto>();
            foreach (var line in file.Lines)
            {
                // With debit 1 518.10 and credit 0, a customer shows 1 518.10 posted. With credit
                // 500 and debit 0, a supplier shows 500. When nothing financial is posted or the
                // party code has no entry, Verify receives null, while the line shows 0.
                var postedAmount = posted.FinancialPosted && posted.ByParty.TryGetValue(line.PartyCode, out var dc)
                    ? line.Kind == "SUPPLIER" ? dc.Credit - dc.Debit : dc.Debit - dc.Credit
                    : (decimal?)null;
                lines.Add(new OpeningCheckLineDto(line.Kind, line.PartyCode, line.PartyName, line.Amount, postedAmount ?? 0m,
                    OpeningFileBuilder.Verify(line.Amount, postedAmount)));
            }

            // Each total is summed from the check lines, so it covers exactly the parties listed.
            var receivable = ImportTotals.Sum(lines.Where(l => l.Kind == "CUSTOMER").Select(l => l.PreparedAmount));
            var receivablePosted = ImportTotals.Sum(lines.Where(l => l.Kind == "CUSTOMER").Select(l => l.PostedAmount));
            var payable = ImportTotals.Sum(lines.Where(l => l.Kind == "SUPPLIER").Select(l => l.PreparedAmount));
            var payablePosted = ImportTotals.Sum(lines.Where(l => l.Kind == "SUPPLIER").Select(l => l.PostedAmount));
            // The excluded amount is 0 because the check compares only the lines in the file.
            var controls = new List<ImportControlDto>
            {
                ImportTotals.Control("receivablePosted", "Customers owe you: prepared and posted", receivable, receivablePosted, 0m, null),
                ImportTotals.Control("payablePosted", "You owe suppliers: prepared and posted", payable, payablePosted, 0m, null),
            };
            return Results.Ok(new OpeningCheckDto(year, posted.FinancialPosted, posted.DocNo, lines, receivable,
                receivablePosted, payable, payablePosted, posted.StockPosted, controls));
        });

    /// <summary>
    /// The posted opening per party code: debit and credit summed from the financial journal lines and the opening
    /// bills (side DR debits, any other side credits).
    /// </summary>
    internal sealed record PostedOpening(bool FinancialPosted, string? DocNo, bool StockPosted,
        IReadOnlyDictionary<string, (decimal Debit, decimal Credit)> ByParty, IResult? Error);

    /// <summary>
    /// Calls the opening balances handler directly and reads its result through a JSON round trip,
    /// so only the property names matter here, not the DTO type.
    /// </summary>
    internal static async Task<PostedOpening> PostedAsync(string year, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Reads the posted opening through the opening balances read.
        var opening = await OpeningBalancesApi.GetAsync(year, ent, db, scope, ct);
        // A non-2xx result is carried back in Error, with nothing posted and an empty party map.
        if (opening is IStatusCodeHttpResult { StatusCode: < 200 or > 299 })
        {
            return new PostedOpening(false, null, false, new Dictionary<string, (decimal, decimal)>(), opening);
        }

        var value = (opening as IValueHttpResult)?.Value;
        // Serializes with the value's runtime type so that all its properties are written, then
        // parses the result for name-based reading.
        using var document = JsonDocument.Parse(JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), Web));
        var root = document.RootElement;
        var billsPosted = root.TryGetProperty("billsPosted", out var billsFlag) && billsFlag.ValueKind == JsonValueKind.True;
        // Posted opening bills count as a financial opening even when the journal flag is false.
        var financialPosted = (root.TryGetProperty("financialPosted", out var financialFlag)
            && financialFlag.ValueKind == JsonValueKind.True) || billsPosted;
        var stockPosted = root.TryGetProperty("stockPosted", out var stockFlag) && stockFlag.ValueKind == JsonValueKind.True;
        string? docNo = null;
        var byParty = new Dictionary<string, (decimal Debit, decimal Credit)>(StringComparer.Ordinal);

        // Accumulates debit and credit per party code. Lines without a party code, such as control
        // or equity legs, are ignored.
        void Add(string code, decimal debit, decimal credit)
        {
            if (code.Length == 0)
            {
                return;
            }

            var sum = byParty.GetValueOrDefault(code);
            byParty[code] = (sum.Debit + debit, sum.Credit + credit);
        }

        // Journal lines are read only when a financial opening is reported. A missing debit or
        // credit counts as 0.
        if (financialPosted && root.TryGetProperty("financial", out var financial) && financial.ValueKind == JsonValueKind.Object)
        {
            docNo = financial.TryGetProperty("docNo", out var doc) && doc.ValueKind == JsonValueKind.String ? doc.GetString() : null;
            if (financial.TryGetProperty("lines", out var journalLines) && journalLines.ValueKind == JsonValueKind.Array)
            {
                foreach (var line in journalLines.EnumerateArray())
                {
                    var code = line.TryGetProperty("partyCode", out var partyCode) ? partyCode.GetString() ?? "" : "";
                    Add(code,
                        line.TryGetProperty("debit", out var debit) ? debit.GetDecimal() : 0m,
                        line.TryGetProperty("credit", out var credit) ? credit.GetDecimal() : 0m);
                }
            }
        }

        // Each bill adds its amount as a debit when side is DR and as a credit otherwise. The
        // document number comes from the first bill only when the journal gave none.
        if (billsPosted && root.TryGetProperty("bills", out var bills) && bills.ValueKind == JsonValueKind.Array)
        {
            foreach (var bill in bills.EnumerateArray())
            {
                var amount = bill.TryGetProperty("amount", out var amountValue) ? amountValue.GetDecimal() : 0m;
                var isDebit = bill.TryGetProperty("side", out var side) && side.GetString() == "DR";
                var code = bill.TryGetProperty("partyCode", out var partyCode) ? partyCode.GetString() ?? "" : "";
                Add(code, isDebit ? amount : 0m, isDebit ? 0m : amount);
                if (docNo is null)
                {
                    docNo = bill.TryGetProperty("docNo", out var doc) && doc.ValueKind == JsonValueKind.String ? doc.GetString() : null;
                }
            }
        }

        // Error is null here, which is the success case that callers test before reading the other
        // fields.
        return new PostedOpening(financialPosted, docNo, stockPosted, byParty, null);
    }
}
