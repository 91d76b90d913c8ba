/*
 * Builds the read-side pieces of a rendered document: the header's vehicle block, an invoice's
 * open balance from general-ledger postings, receipt allocation lines resolved from stored JSON,
 * and journal lines unpacked from JSON. The database helpers run on a caller-supplied open Npgsql
 * connection. The JSON readers return null or an empty list when the JSON can't be parsed.
 * JsonString and JsonDecimal are the shared per-field accessors used when unpacking journal lines.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Starts from the print-profile vehicle, if there is one. When the header has both an asset id
    /// and a plate, it overlays the vehicle master's fields, so in that case the id, make, model,
    /// year and numeric km always come from the header.
    /// </summary>
    private static async Task<DocVehicleDto?> DocVehicleAsync(NpgsqlConnection conn, Guid companyId, HeaderRow head, CancellationToken ct)
    {
        var veh = await PrintVehicleAsync(conn, companyId, head.Id, head.Type, head.AssetId, head.ServiceOrderId, ct);
        // Without an asset id or a plate, the print-profile result is returned untouched, even
        // when it is null.
        if (head.AssetId is not { } assetId || head.VehPlate == null) return veh;
        // Only non-blank parts are joined. For example, make "Ford", model null and year 2019 give
        // "Ford 2019".
        var managed = string.Join(" ", new[] { head.VehMake, head.VehModel, head.VehYear?.ToString(System.Globalization.CultureInfo.InvariantCulture) }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // The format "0.##" drops trailing zeros, so 12345.50 becomes "12345.5" and 12345 becomes
        // "12345". A missing km gives "".
        var km = head.VehKm is { } mk ? mk.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
        // A plate with no print profile still prints its own identity (with the
        // Vehicle master's make/model/year/km), so the header block does too.
        veh ??= new DocVehicleDto(
            head.VehPlate,
            managed,
            head.VehVin ?? "",
            string.Join(" · ", new[] { head.VehPlate, managed }.Where(x => x != "")),
            km,
            "",
            null, null, null, null, null, null, null, null);
        // The header km wins when it has one; otherwise the km from the print profile is kept.
        return veh with
        {
            Km = km != "" ? km : veh.Km,
            Id = assetId,
            Make = head.VehMake,
            Model = head.VehModel,
            Year = head.VehYear,
            KmValue = head.VehKm,
        };
    }

    /// <summary>
    /// Only document types accepted by Carries query the print profile; any other type gets an
    /// already-completed null task and no database call.
    /// </summary>
    private static Task<DocVehicleDto?> PrintVehicleAsync(NpgsqlConnection conn, Guid companyId, Guid id, string type, Guid? assetId, Guid? serviceOrderId, CancellationToken ct)
        => Printing.GarageVehiclePrint.Carries(type)
            ? Printing.GarageVehiclePrint.DtoAsync(conn, companyId, id, ct)
            : Task.FromResult<DocVehicleDto?>(null);

    /// <summary>
    /// Open (outstanding) balance of a just-submitted invoice, read off the control account
    /// (Receivable for sales invoices, Payable otherwise): the invoice's own postings plus
    /// what later documents posted against it. BalanceGbp is only given at an fx rate of 1.
    /// </summary>
    internal static async Task<(decimal Balance, decimal? BalanceGbp)?> OpenBalanceAsync(NpgsqlConnection conn, Guid docId, string docType, decimal grandTotal, decimal tender, decimal fxRate, CancellationToken ct)
    {
        const string sql = """
            SELECT COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                             WHERE g.doc_id = @DocId AND a.account_type = @Control AND NOT g.is_deleted), 0),
                   COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                             WHERE g.against_doc_id = @DocId AND g.doc_id <> @DocId AND a.account_type = @Control AND NOT g.is_deleted), 0)
            """;
        // Any type other than "SI" is treated as purchase-side.
        var control = docType == "SI" ? "Receivable" : "Payable";
        // On the payable side, credits exceed debits, so multiplying by -1 makes an outstanding
        // amount positive.
        var sign = docType == "SI" ? 1m : -1m;
        // raw is the invoice's own net on the control account; spent is the net posted by other
        // documents against it.
        var (raw, spent) = await conn.QuerySingleAsync<(decimal d, decimal s)>(new CommandDefinition(sql, new { DocId = docId, Control = control }, cancellationToken: ct));
        var grab = sign * raw;
        // For example, a sales invoice debiting 100 and a later receipt crediting 40 give raw 100,
        // spent -40 and totalOut 60.
        var totalOut = grab + sign * spent;
        // Floored at zero. For example, grandTotal 100, tender 30 and grab 70 give 0.
        var gbp = fxRate != 1m ? null : (decimal?)Math.Max(0, grandTotal - tender - grab);
        return (totalOut, gbp);
    }

    /// <summary>
    /// A receipt's stored allocation picks resolved to printable lines — the
    /// amount actually taken against each invoice, not the invoice's whole
    /// outstanding. Null for anything but a voucher with recorded picks, so
    /// invoice/expense/journal receipts keep the invoice-outstanding note.
    /// </summary>
    private static async Task<List<DocAllocationDto>?> ReadVoucherAllocationsAsync(NpgsqlConnection conn, Guid companyId, string? extra, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(extra)) return null;
        List<(Guid DocId, decimal Amount)> picks;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(extra);
            if (!doc.RootElement.TryGetProperty("allocations", out var allocs) || allocs.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
            // Entries without a Guid-parsable string docId and a numeric amount are dropped
            // silently; order and duplicates are kept.
            picks = allocs.EnumerateArray()
                .Where(e => e.TryGetProperty("docId", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.String
                            && e.TryGetProperty("amount", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.Number
                            && Guid.TryParse(d.GetString(), out _))
                .Select(e => (Guid.Parse(e.GetProperty("docId").GetString()!), e.GetProperty("amount").GetDecimal()))
                .ToList();
        }
        catch (System.Text.Json.JsonException) { return null; }
        // If every entry was dropped, the caller still gets null, not an empty list.
        if (picks.Count == 0) return null;

        const string sql = """
            SELECT id AS Id, doc_no AS DocNo, doc_date::text AS Date
            FROM doc WHERE company_id = @CompanyId AND id = ANY(@Ids) AND NOT is_deleted
            """;
        // Ids are de-duplicated before the query, and only non-deleted documents of this company
        // match.
        var targets = (await conn.QueryAsync<(Guid Id, string? DocNo, string? Date)>(new CommandDefinition(
            sql,
            new { CompanyId = companyId, Ids = picks.Select(p => p.DocId).Distinct().ToArray() },
            cancellationToken: ct))).ToDictionary(t => t.Id);
        // A pick whose target wasn't found still prints with its amount, but with a null number
        // and date.
        return picks.Select(p => targets.TryGetValue(p.DocId, out var t)
            ? new DocAllocationDto(p.DocId, t.DocNo, t.Date, p.Amount)
            : new DocAllocationDto(p.DocId, null, null, p.Amount)).ToList();
    }

    /// <summary>
    /// Journal lines captured at submit, stored as JSON under extra; each
    /// line is unpacked into its accounting fields.
    /// </summary>
    private static List<DocLineDto> JournalLinesFromExtra(string? extraJson)
    {
        // Missing or blank JSON yields no lines rather than an error.
        if (string.IsNullOrWhiteSpace(extraJson)) return new();
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(extraJson);
            if (!doc.RootElement.TryGetProperty("lines", out var arr) || arr.ValueKind != System.Text.Json.JsonValueKind.Array)
                return new();
            var lines = new List<DocLineDto>();
            // Lines are numbered from 1 in array order.
            var idx = 0;
            foreach (var el in arr.EnumerateArray())
            {
                var accountCode = JsonString(el, "accountCode");
                var narration = JsonString(el, "narration");
                var debit = JsonDecimal(el, "debit");
                var credit = JsonDecimal(el, "credit");
                var taxCode = JsonString(el, "taxCode");
                var taxable = JsonDecimal(el, "taxable");
                var vat = JsonDecimal(el, "vat");
                // Only the accounting and tax fields are filled, with taxable + vat passed after
                // vat. Narration is passed twice, and the element's raw JSON is kept.
                lines.Add(new DocLineDto(
                    ++idx, null, narration, 0m, null, 0m, 0m, 0m, taxCode, vat, taxable + vat,
                    null, null, null, 0m, null, null, null, null, null, null, null, null, null, null, null, false, null, null, null, null,
                    taxable, null, null, null, null, null, null,
                    accountCode, debit, credit, narration, el.GetRawText(),
                    null, null, null, null, null, null, null));
            }
            return lines;
        }
        catch (System.Text.Json.JsonException) { return new(); }
    }

    /// <summary>
    /// Returns null when the element isn't an object or the value isn't a JSON string, so a number
    /// stored under a string key reads as missing.
    /// </summary>
    private static string? JsonString(System.Text.Json.JsonElement el, string prop)
        => el.ValueKind == System.Text.Json.JsonValueKind.Object && el.TryGetProperty(prop, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString()
            : null;

    private static decimal JsonDecimal(System.Text.Json.JsonElement el, string prop)
    {
        if (el.ValueKind != System.Text.Json.JsonValueKind.Object || !el.TryGetProperty(prop, out var v)) return 0m;
        // Accepts JSON numbers and numeric strings. Strings parse with invariant culture and
        // NumberStyles.Any, so "1,250.00" gives 1250.
        if (v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetDecimal(out var n)) return n;
        if (v.ValueKind == System.Text.Json.JsonValueKind.String && decimal.TryParse(v.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
        // Anything else, including values outside the decimal range, yields 0.
        return 0m;
    }
}
