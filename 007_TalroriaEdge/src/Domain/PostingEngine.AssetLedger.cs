using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

/// <summary>
/// Fixed-asset side of the posting engine. Everything here runs INSIDE the posting transaction.
/// </summary>
public sealed partial class PostingEngine {
  // ── asset_ledger: the subledger movements ─────────────
  private async Task PostAssetLedgerAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc,
      List<AssetMove>? prepared, IReadOnlyList<GlRow> glRows, DateTime ts, Guid userId, CancellationToken ct) {
    // Invoice-shaped AP registers its assets at post time.
    var moves = prepared;
    if (moves == null && doc.DocType == "AP") {
      moves = await RegisterApAssetsAsync(conn, tx, doc, glRows, userId, ct);
      if (moves == null) return;
    }
    if (moves == null || moves.Count == 0) return;
    AssertAssetRowsMatchGl(doc, moves, glRows);
    foreach (var m in moves)
      await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO asset_ledger
  (company_id, asset_id, doc_id, event, period, event_date, cost_delta, accum_delta, proceeds, gain_loss, is_reversal, posted_at, updated_by)
VALUES
  (@CompanyId, @AssetId, @DocId, @Event, @Period, @EventDate, @CostDelta, @AccumDelta, @Proceeds, @GainLoss, false, @Ts, @UserId)",
        new { doc.CompanyId, AssetId = m.AssetId, DocId = doc.Id, Event = m.Event, Period = m.Period, EventDate = m.EventDate.ToDateTime(TimeOnly.MinValue),
              CostDelta = m.CostDelta, AccumDelta = m.AccumDelta, Proceeds = m.Proceeds, GainLoss = m.GainLoss, Ts = ts, UserId = userId }, tx, cancellationToken: ct));

    var assetIds = moves.Select(m => m.AssetId).Distinct().ToArray();
    // Capitalising puts it IN USE; disposing closes it.
    if (doc.DocType == "AOB")
      await conn.ExecuteAsync(new CommandDefinition(
        "UPDATE fixed_asset SET status = 'ACTIVE', source_doc_id = @DocId, updated_by = @UserId WHERE id = ANY(@Ids)",
        new { DocId = doc.Id, UserId = userId, Ids = assetIds }, tx, cancellationToken: ct));
    else if (doc.DocType == "ASD")
      await conn.ExecuteAsync(new CommandDefinition(
        "UPDATE fixed_asset SET status = 'DISPOSED', disposed_on = @On, updated_by = @UserId WHERE id = ANY(@Ids)",
        new { On = doc.DocDate.Date, UserId = userId, Ids = assetIds }, tx, cancellationToken: ct));
  }

  // The asset register and the journal must agree, per account, otherwise the books cannot be
  // reconciled and every trial balance from now on is wrong.
  private static void AssertAssetRowsMatchGl(DocHeader doc, IReadOnlyList<AssetMove> moves, IReadOnlyList<GlRow> glRows) {
    foreach (var grp in moves.GroupBy(m => m.CostAccountId)) {
      var assetSide = grp.Sum(m => m.CostDelta);
      var glSide = glRows.Where(g => g.AccountId == grp.Key).Sum(g => g.Debit - g.Credit);
      if (assetSide != glSide)
        throw new TalroriaPostingException("ASSET_GL_MISMATCH", $"{doc.DocType} {doc.DocNo}: the asset register moves cost by {assetSide} but the journal moves {glSide} on the cost account.");
    }
    foreach (var grp in moves.GroupBy(m => m.AccumAccountId)) {
      var assetSide = grp.Sum(m => m.AccumDelta);
      var glSide = glRows.Where(g => g.AccountId == grp.Key).Sum(g => g.Credit - g.Debit);
      if (assetSide != glSide)
        throw new TalroriaPostingException("ASSET_GL_MISMATCH", $"{doc.DocType} {doc.DocNo}: the asset register moves accumulated depreciation by {assetSide} but the journal moves {glSide} on the accumulated depreciation account.");
    }
  }

  // Reverse: clone each (asset, event, period, date) net as a signed offsetting row.
  private async Task ReverseAssetLedgerAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, Guid userId, DateTime ts, CancellationToken ct) {
    if (!WritesAssetLedger(doc.DocType)) return;
    var nets = (await conn.QueryAsync<(Guid AssetId, string Event, string Period, DateTime EventDate, decimal Cost, decimal Accum, decimal Proceeds, decimal GainLoss)>(
      new CommandDefinition(@"SELECT asset_id, event, period, event_date, SUM(cost_delta), SUM(accum_delta), SUM(proceeds), SUM(gain_loss)
FROM asset_ledger WHERE doc_id = @DocId AND NOT is_deleted
GROUP BY asset_id, event, period, event_date
HAVING SUM(cost_delta) <> 0 OR SUM(accum_delta) <> 0 OR SUM(proceeds) <> 0 OR SUM(gain_loss) <> 0",
      new { DocId = doc.Id }, tx, cancellationToken: ct))).AsList();
    if (nets.Count == 0) return;

    foreach (var n in nets)
      await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO asset_ledger
  (company_id, asset_id, doc_id, event, period, event_date, cost_delta, accum_delta, proceeds, gain_loss, is_reversal, posted_at, updated_by)
VALUES
  (@CompanyId, @AssetId, @DocId, @Event, @Period, @EventDate, @Cost, @Accum, @Proceeds, @GainLoss, true, @Ts, @UserId)",
        new { doc.CompanyId, AssetId = n.AssetId, DocId = doc.Id, Event = n.Event, Period = n.Period, EventDate = n.EventDate,
              Cost = -n.Cost, Accum = -n.Accum, Proceeds = -n.Proceeds, GainLoss = -n.GainLoss, Ts = ts, UserId = userId }, tx, cancellationToken: ct));

    // Status follows the register: cancelling a disposal makes the asset ACTIVE again, cancelling a
    // capitalisation puts it back to DRAFT, cancelling an AP registration cancels it.
    var assetIds = nets.Select(n => n.AssetId).Distinct().ToArray();
    var statusSet = doc.DocType switch {
      "ASD" => "status = 'ACTIVE', disposed_on = NULL", "AOB" => "status = 'DRAFT'", "AP" => "status = 'CANCELLED'", _ => null };
    if (statusSet != null)
      await conn.ExecuteAsync(new CommandDefinition("UPDATE fixed_asset SET " + statusSet + ", updated_by = @UserId WHERE id = ANY(@Ids)",
        new { UserId = userId, Ids = assetIds }, tx, cancellationToken: ct));
  }

  // ── dependent activity must be reversed first ──
  // The asset chain is LIFO: while an asset still has activity from another document (a disposal,
  // or depreciation of a LATER period), this document cannot be cancelled.
  // Own rows are not counted; rows that already net to zero (reversed) are not activity.
  private static async Task EnsureAssetChainAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, CancellationToken ct) {
    if (doc.DocType is not ("AP" or "AOB" or "DEP")) return;
    var period = doc.DocType == "DEP" ? ExtraString(doc.Extra, "period") ?? "" : "";
    var blockers = (await conn.QueryAsync<(string Code, string Event, string Period)>(new CommandDefinition(@"SELECT a.code, l.event, l.period
FROM asset_ledger l
JOIN fixed_asset a ON a.id = l.asset_id
WHERE l.asset_id IN (SELECT asset_id FROM asset_ledger WHERE doc_id = @DocId AND NOT is_deleted)
  AND l.doc_id <> @DocId AND NOT l.is_deleted
  AND (   l.event = 'DISP'
       OR (l.event = 'DEP' AND (@IsDep = false OR l.period > @Period)))
GROUP BY a.code, l.event, l.period
HAVING SUM(l.accum_delta) <> 0 OR SUM(l.cost_delta) <> 0
ORDER BY a.code, l.period",
      new { DocId = doc.Id, IsDep = doc.DocType == "DEP", Period = period }, tx, cancellationToken: ct))).AsList();
    if (blockers.Count == 0) return;
    var first = blockers[0];
    var what = first.Event == "DISP" ? "a disposal" : "depreciation for " + first.Period;
    throw new TalroriaPostingException("CHAIN_CHILDREN",
      $"{doc.DocNo}: asset {first.Code} has {what} posted after it. Cancel that first.");
  }

  // ── numbering series bootstrap: one company-wide series per document type ──
  private static Task<int> EnsureAssetSeriesAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string docType, Guid userId, CancellationToken ct) =>
    conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO numbering_series (company_id, branch_id, doc_type, prefix, pad, next_no, fiscal_reset, period_kind, updated_by)
SELECT @CompanyId, NULL, @DocType, @Prefix, 5, 1, true, 'FY', @UserId
WHERE NOT EXISTS (SELECT 1 FROM numbering_series n
                  WHERE n.company_id = @CompanyId AND n.doc_type = @DocType AND n.branch_id IS NULL AND NOT n.is_deleted)",
      new { CompanyId = companyId, DocType = docType, Prefix = docType + "-", UserId = userId }, tx, cancellationToken: ct));

  // Creates the disposal gain/loss account under group 4, on the first free code from 4940 to 4949.
  private static Task<int> EnsureDisposalAccountAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct) =>
    conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO account (company_id, code, name, name_ar, parent_id, root, is_group, account_type, is_system, is_active)
SELECT @CompanyId,
       (SELECT min(v.code) FROM (VALUES ('4940'), ('4941'), ('4942'), ('4943'), ('4944'),
                                        ('4945'), ('4946'), ('4947'), ('4948'), ('4949')) AS v(code)
        WHERE NOT EXISTS (SELECT 1 FROM account a WHERE a.company_id = @CompanyId AND a.code = v.code)),
       'Gain/Loss on Disposal of Fixed Assets', 'أرباح وخسائر بيع الأصول الثابتة',
       (SELECT p.id FROM account p WHERE p.company_id = @CompanyId AND p.code = '4' AND p.is_group LIMIT 1),
       'INCOME', false, 'AssetDisposalGainLoss', true, true
WHERE NOT EXISTS (SELECT 1 FROM account a WHERE a.company_id = @CompanyId AND a.account_type = 'AssetDisposalGainLoss' AND NOT a.is_deleted)
  AND EXISTS (SELECT 1 FROM (VALUES ('4940'), ('4941'), ('4942'), ('4943'), ('4944'),
                                    ('4945'), ('4946'), ('4947'), ('4948'), ('4949')) AS v(code)
              WHERE NOT EXISTS (SELECT 1 FROM account a WHERE a.company_id = @CompanyId AND a.code = v.code))",
      new { CompanyId = companyId }, tx, cancellationToken: ct));

  // ── Extra (JSON) readers: tolerant of missing keys ──
  private static Guid? ReadGuid(string? extraJson, string property) =>
    Guid.TryParse(ExtraString(extraJson, property), out var g) ? g : null;

  // Numbers may arrive as JSON numbers or as strings.
  private static decimal? ReadDecimal(string? extraJson, string property) {
    if (string.IsNullOrWhiteSpace(extraJson)) return null;
    using var doc = JsonDocument.Parse(extraJson);
    if (!doc.RootElement.TryGetProperty(property, out var el)) return null;
    return el.ValueKind switch {
      JsonValueKind.Number => el.GetDecimal(),
      JsonValueKind.String => decimal.TryParse(el.GetString(), System.Globalization.NumberStyles.Number,
                                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null,
      _ => null };
  }

  private static Guid[] ReadGuidArray(string? extraJson, string property) {
    if (string.IsNullOrWhiteSpace(extraJson)) return Array.Empty<Guid>();
    using var doc = JsonDocument.Parse(extraJson);
    if (!doc.RootElement.TryGetProperty(property, out var arr) || arr.ValueKind != JsonValueKind.Array)
      return Array.Empty<Guid>();
    return arr.EnumerateArray()
      .Select(e => e.ValueKind == JsonValueKind.String && Guid.TryParse(e.GetString(), out var g) ? g : Guid.Empty)
      .Where(g => g != Guid.Empty).Distinct().ToArray();
  }

  // A disposal carries VAT when it has its own tax code and positive proceeds.
  internal static bool DisposalCarriesVat(string? extraJson) =>
    !string.IsNullOrWhiteSpace(ExtraString(extraJson, "taxCode")) && (ReadDecimal(extraJson, "proceeds") ?? 0) > 0;

  private static List<ChargeSpec> ParseChargeSpecs(string? extraJson) {
    var list = new List<ChargeSpec>();
    if (string.IsNullOrWhiteSpace(extraJson)) return list;
    try {
      using var doc = JsonDocument.Parse(extraJson);
      if (doc.RootElement.ValueKind != JsonValueKind.Object
          || !doc.RootElement.TryGetProperty("charges", out var arr)
          || arr.ValueKind != JsonValueKind.Array) return list;
      foreach (var c in arr.EnumerateArray()) {
        if (c.ValueKind != JsonValueKind.Object) continue;
        list.Add(new ChargeSpec(
          S("key") ?? "", G("typeId"), G("accountId"), S("description") ?? "",
          Dec("amount") ?? 0, G("taxCodeId"),
          (S("payer") ?? "SAME").ToUpperInvariant(),
          G("supplierId"), S("supplierInvoiceNo"), S("supplierInvoiceDate"),
          S("date"), S("currency"), Dec("fxRate"), G("payModeId"),
          c.TryGetProperty("capitalise", out var cap) && cap.ValueKind == JsonValueKind.True,
          DocumentCharges.NormalizeBasis(S("basis")),
          Math.Clamp(Dec("recoverablePct") ?? 100m, 0m, 100m)));

        string? S(string p) =>
          c.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        Guid? G(string p) => Guid.TryParse(S(p), out var g) ? g : null;
        decimal? Dec(string p) {
          if (!c.TryGetProperty(p, out var v)) return null;
          return v.ValueKind switch {
            JsonValueKind.Number => v.GetDecimal(),
            JsonValueKind.String => decimal.TryParse(v.GetString(), System.Globalization.NumberStyles.Number,
                                      System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null,
            _ => null };
        }
      }
    } catch (JsonException) { }
    return list;
  }

  // ── system charge item: created on first use ──
  public static async Task<Guid> EnsureChargeItemAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, CancellationToken ct) {
    var existing = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
      "SELECT id FROM item WHERE company_id = @CompanyId AND code = 'CHARGE' AND NOT is_deleted", new { CompanyId = companyId }, tx, cancellationToken: ct));
    if (existing.HasValue) return existing.Value;

    var uom = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
      @"SELECT id FROM uom WHERE NOT is_deleted ORDER BY is_active DESC, (upper(code) IN ('PCS', 'PC', 'EA', 'EACH', 'UNIT', 'NOS')) DESC, code LIMIT 1", null, tx, cancellationToken: ct))
      ?? throw new TalroriaPostingException("CHARGE_ITEM", "No unit of measure exists to create the charge item.");
    // Prefer a standard-rated code (SR5 first, then the highest rate), then any code at all.
    var tax = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
      @"SELECT id FROM tax_code WHERE NOT is_deleted AND kind = 'SR' ORDER BY is_active DESC, (code = 'SR5') DESC, rate DESC, code LIMIT 1", null, tx, cancellationToken: ct))
      ?? await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
         @"SELECT id FROM tax_code WHERE NOT is_deleted ORDER BY is_active DESC, code LIMIT 1", null, tx, cancellationToken: ct))
      ?? throw new TalroriaPostingException("CHARGE_ITEM", "No tax code exists to create the charge item.");
    const string Sql = @"INSERT INTO item (company_id, code, name, name_ar, item_type, base_uom, cost_method, vat_code_id, is_active, notes, updated_by)
VALUES (@CompanyId, 'CHARGE', 'Document charge', 'رسوم المستند', 'SERVICE', @Uom, 'MAVG', @Tax, true,
        'System item used by the charge lines of invoices (freight, customs, delivery ...). Do not edit.', @UserId)
ON CONFLICT (company_id, code) DO UPDATE SET is_deleted = false
RETURNING id";
    return await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(Sql, new { CompanyId = companyId, Uom = uom, Tax = tax, UserId = userId }, tx, cancellationToken: ct));
  }
}
