/*
 * Builds inventory adjustment GL rows, reads values from a line's JSON extra, and records how a
 * document's lines draw quantity from source document lines. ApplyLineConsumptionsAsync locks each
 * referenced source line and its document, checks company, status, item, party, currency, the
 * allowed source-target pairing and how many source documents one draft may use. It then writes a
 * source link and, for consuming pairs, a consumption row and a raised consumed_qty.
 * ReleaseLineConsumptionsAsync undoes this for one target document. Both finish by refreshing the
 * flow status of the source documents they touched.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>
    /// Each stock move with a non-zero rounded ValueDelta yields exactly two balancing rows against
    /// Inventory and a contra account. The contra account is the line's accountCode extra if set,
    /// otherwise the fallbackAccountType mapping. For example, a delta of -12.5 at 2 base decimals
    /// gives -12.50: the contra account is debited 12.50 and Inventory is credited 12.50.
    /// </summary>
    private async Task<List<GlRow>> BuildAdjustmentGlRowsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc,
        IReadOnlyList<(CalcLine Line, Guid TargetLineId, Guid ItemId, StockMove Move)> stockRows,
        IReadOnlyDictionary<string, AccountRef> accounts, CancellationToken ct,
        string fallbackAccountType = "Expense")
    {
        var rows = new List<GlRow>();
        // Returns before any account is resolved, so an empty move list needs no Inventory or
        // fallback mapping.
        if (stockRows.Count == 0) return rows;
        var inventory = GlMapper.Resolve(accounts, "Inventory");
        var fallback = GlMapper.Resolve(accounts, fallbackAccountType);
        // Loaded lazily, at most once per call, and only when some line names an accountCode.
        IReadOnlyDictionary<string, AccountRef>? postingAccounts = null;
        foreach (var (line, _, _, move) in stockRows)
        {
            var amount = MoneyMath.Round(move.ValueDelta, doc.BaseDecimals);
            // Moves that round to zero produce no rows, so tiny deltas below the base precision
            // leave no GL trace.
            if (amount == 0) continue;
            // The code comes back trimmed and upper-cased, so the lookup below uses that form.
            string? accountCode = OptionalLineStringExtra(line, "accountCode");
            var contraAccount = fallback;
            if (!string.IsNullOrWhiteSpace(accountCode))
            {
                postingAccounts ??= await _gl.LoadAccountsByCodeAsync(conn, tx, doc.CompanyId, ct);
                // An unknown code aborts the whole build, not just this line.
                if (!postingAccounts.TryGetValue(accountCode, out contraAccount))
                    throw new TalroriaPostingException("ACCOUNT_CODE",
                        $"Line {line.LineNo}: accountCode '{accountCode}' is not an active posting account.");
            }
            var remark = $"{doc.DocType} line {line.LineNo}";
            // A positive delta means stock value went up, so Inventory is debited and the contra
            // account credited.
            if (amount > 0)
            {
                rows.Add(new GlRow(inventory.Id, inventory.Code, amount, 0, null, remark));
                rows.Add(new GlRow(contraAccount.Id, contraAccount.Code, 0, amount, null, remark));
            }
            else
            {
                // GlRow takes debit and credit as non-negative amounts, so the sign moves into the
                // choice of side.
                var magnitude = -amount;
                rows.Add(new GlRow(contraAccount.Id, contraAccount.Code, magnitude, 0, null, remark));
                rows.Add(new GlRow(inventory.Id, inventory.Code, 0, magnitude, null, remark));
            }
        }
        return rows;
    }

    /// <summary>
    /// Returns "RESTOCK" when the extra is blank, lacks returnAction, holds null, or holds a blank
    /// string. " scrap " becomes "SCRAP". Any other string, or a non-string value such as a number,
    /// falls through to RETURN_ACTION, and invalid JSON raises BAD_LINE_EXTRA.
    /// </summary>
    private static string SalesReturnAction(CalcLine line)
    {
        if (string.IsNullOrWhiteSpace(line.Extra)) return "RESTOCK";
        try
        {
            using var extra = JsonDocument.Parse(line.Extra);
            if (!extra.RootElement.TryGetProperty("returnAction", out var action) ||
                action.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                return "RESTOCK";
            if (action.ValueKind == JsonValueKind.String)
            {
                var value = action.GetString()?.Trim().ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(value)) return "RESTOCK";
                if (value is "RESTOCK" or "SCRAP") return value;
            }
        }
        catch (JsonException ex)
        {
            throw new TalroriaPostingException("BAD_LINE_EXTRA",
                $"Line {line.LineNo}: SR line extra is not valid JSON: {ex.Message}");
        }
        // Reached for any non-string value and for strings other than the two accepted actions.
        throw new TalroriaPostingException("RETURN_ACTION",
            $"Line {line.LineNo}: returnAction must be RESTOCK or SCRAP.");
    }

    /// <summary>
    /// Returns null for a blank extra, a missing or null property, a non-string value, or a blank
    /// string, and otherwise the trimmed, upper-cased text. Unlike SalesReturnAction, a wrong value
    /// kind is silently treated as absent.
    /// </summary>
    private static string? OptionalLineStringExtra(CalcLine line, string property)
    {
        if (string.IsNullOrWhiteSpace(line.Extra)) return null;
        try
        {
            using var extra = JsonDocument.Parse(line.Extra);
            if (!extra.RootElement.TryGetProperty(property, out var value) ||
                value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                return null;
            return value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
                ? value.GetString()!.Trim().ToUpperInvariant()
                : null;
        }
        catch (JsonException ex)
        {
            throw new TalroriaPostingException("BAD_LINE_EXTRA",
                $"Line {line.LineNo}: line extra is not valid JSON: {ex.Message}");
        }
    }

    /// <summary>
    /// Each of the draft's own (non-deleted) lines whose source line exists, mapped from its
    /// id to the source document's type.
    /// </summary>
    private static async Task<Dictionary<Guid, string>> LoadSourceTypesByTargetLineAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, CancellationToken ct)
    {
        // The inner joins drop lines with no ref_line_id and lines whose source line or source
        // document is soft-deleted.
        var rows = await conn.QueryAsync<LineSourceTypeRow>(new CommandDefinition(
            """
            SELECT l.id AS TargetLineId, sd.doc_type AS SourceDocType
            FROM doc_line l
            JOIN doc_line sl ON sl.id = l.ref_line_id AND NOT sl.is_deleted
            JOIN doc sd ON sd.id = sl.doc_id AND NOT sd.is_deleted
            WHERE l.doc_id = @DocId AND NOT l.is_deleted
            """,
            new { DocId = docId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        return rows.ToDictionary(r => r.TargetLineId, r => r.SourceDocType);
    }

    /// <summary>
    /// Lines without RefLineId are skipped. Every other line must pass each check before its link
    /// and consumption are written, and any failure throws and leaves the caller's transaction to
    /// roll back. Lines are handled in list order, so an error names the first offending line.
    /// </summary>
    private static async Task ApplyLineConsumptionsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc,
        IReadOnlyList<CalcLine> lines, Guid userId, bool garageLicensed, CancellationToken ct)
    {
        // Shared across all lines of this call and handed to the insurance guard on each party
        // check.
        var insurerTargetCache = new Dictionary<Guid, bool>();
        // Each source document is refreshed once at the end, however many lines referenced it.
        var touchedSources = new HashSet<Guid>();
        var touchedSourceDocs = new Dictionary<Guid, string>();
        foreach (var line in lines)
        {
            if (line.RefLineId is not { } sourceLineId) continue;
            // OF sl, sd locks the source line and its document row for the rest of the tx.
            var source = await conn.QuerySingleOrDefaultAsync<SourceLineRow>(new CommandDefinition(
                """
                SELECT sl.id AS SourceLineId, sl.doc_id AS SourceDocId, sl.line_no AS SourceLineNo,
                       sl.item_id AS ItemId, sl.qty AS Qty, sl.consumed_qty AS ConsumedQty,
                       sd.doc_no AS SourceDocNo, sd.doc_type AS SourceDocType, sd.status AS SourceStatus,
                       sd.party_id AS PartyId, sd.currency AS Currency, sd.company_id AS CompanyId,
                       sd.garage_job_id AS SourceServiceOrderId
                FROM doc_line sl
                JOIN doc sd ON sd.id = sl.doc_id AND NOT sd.is_deleted
                WHERE sl.id = @SourceLineId AND NOT sl.is_deleted
                FOR UPDATE OF sl, sd
                """, new { SourceLineId = sourceLineId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            // Null covers a missing source line, a soft-deleted one, or one whose document is
            // soft-deleted.
            if (source is null)
                throw new TalroriaPostingException("SOURCE_LINE",
                    $"Line {line.LineNo}: source line '{sourceLineId}' was not found.");
            if (source.CompanyId != doc.CompanyId)
                throw new TalroriaPostingException("SOURCE_COMPANY",
                    $"Line {line.LineNo}: source document belongs to another company.");
            // Only submitted or amended sources can feed a target; drafts and any other status are
            // refused.
            if (source.SourceStatus is not ("SUBMITTED" or "AMENDED"))
                throw new TalroriaPostingException("SOURCE_STATUS",
                    $"{source.SourceDocNo} line {source.SourceLineNo}: source must be submitted.");
            if (source.ItemId != line.ItemId)
                throw new TalroriaPostingException("SOURCE_ITEM",
                    $"{source.SourceDocNo} line {source.SourceLineNo}: source item does not match target line {line.LineNo}.");
            // The party check runs only when both documents have a party. A mismatch is then
            // allowed only if the garage insurance guard accepts the target for this source.
            if (source.PartyId is { } sourceParty && doc.PartyId is { } targetParty &&
                sourceParty != targetParty &&
                !await GarageInsuranceGuard.AllowsInsurerTargetAsync(
                    conn, tx, doc, source.SourceDocType, source.SourceDocId,
                    source.SourceServiceOrderId, garageLicensed, ct, insurerTargetCache))
            {
                // For a job card source, name the required detour so the operator knows
                // what to draft next.
                var hint = source.SourceDocType == "JC"
                    ? await GarageInsuranceGuard.InsurerHintAsync(conn, tx, doc, source.SourceDocId, ct)
                    : "";
                throw new TalroriaPostingException("SOURCE_PARTY",
                    $"{source.SourceDocNo}: source party differs from the target document party." + hint);
            }
            // The target is single-currency with one exchange rate, so a source in another
            // currency is refused outright.
            if (!string.Equals(source.Currency, doc.Currency, StringComparison.OrdinalIgnoreCase))
                throw new TalroriaPostingException("SOURCE_CURRENCY",
                    $"{source.SourceDocNo}: source currency {source.Currency} differs from target {doc.Currency}.");
            // Checked against the pair matrix below; for example, SI can feed SR but not PFI.
            if (!IsAllowedLineSource(source.SourceDocType, doc.DocType))
                throw new TalroriaPostingException("SOURCE_MATRIX",
                    source.SourceDocType + " cannot be used as a source for " + doc.DocType + ".");
            // TryAdd keeps the first type seen per document. Multiplicity is checked after every
            // addition, so the error is raised at the line that brings in the disallowed extra
            // source.
            touchedSourceDocs.TryAdd(source.SourceDocId, source.SourceDocType);
            EnforceSourceMultiplicity(doc.DocType, touchedSourceDocs);
            // ON CONFLICT revives a soft-deleted link for the same pair.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO doc_source_link (doc_id, source_doc_id, updated_by)
                VALUES (@TargetDocId, @SourceDocId, @UserId)
                ON CONFLICT (doc_id, source_doc_id) DO UPDATE
                SET is_deleted = false,
                    updated_by = EXCLUDED.updated_by
                """,
                new { TargetDocId = doc.Id, SourceDocId = source.SourceDocId, UserId = userId },
                tx, cancellationToken: ct));
            touchedSources.Add(source.SourceDocId);
            // Linking-only pairs, such as SQ to PFI or JC to PFI, record the link but never reduce
            // the source balance.
            if (ConsumesSourceQty(source.SourceDocType, doc.DocType))
            {
                // Because the source row stays locked and consumed_qty is updated below in the
                // same transaction, a later line pointing at the same source line re-reads the
                // raised value. For example, with qty 10 and consumed 6, the remaining balance is
                // 4: a line for 5 fails, while a line for 4 passes and consumed becomes 10.
                var remaining = source.Qty - source.ConsumedQty;
                if (line.Qty > remaining)
                {
                    var balance = await SourceBalanceMessageAsync(conn, tx, source.SourceLineId, remaining, SourceBalanceLabel(source.SourceDocType, doc.DocType), ct);
                    throw new TalroriaPostingException("SOURCE_BALANCE",
                        $"{source.SourceDocNo} line {source.SourceLineNo}: {balance}.");
                }
                // Relation holds the pair as text, for example "DN->SI".
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO doc_line_consumption
                      (company_id, source_doc_id, source_line_id, target_doc_id, target_line_id,
                       relation, qty, updated_by)
                    VALUES
                      (@CompanyId, @SourceDocId, @SourceLineId, @TargetDocId, @TargetLineId,
                       @Relation, @Qty, @UserId)
                    """,
                    new
                    {
                        CompanyId = doc.CompanyId,
                        SourceDocId = source.SourceDocId,
                        SourceLineId = source.SourceLineId,
                        TargetDocId = doc.Id,
                        TargetLineId = line.LineId,
                        Relation = $"{source.SourceDocType}->{doc.DocType}",
                        Qty = line.Qty,
                        UserId = userId
                    }, tx, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE doc_line
                    SET consumed_qty = consumed_qty + @Qty, updated_by = @UserId
                    WHERE id = @SourceLineId
                    """,
                    new { Qty = line.Qty, UserId = userId, SourceLineId = source.SourceLineId }, tx, cancellationToken: ct));
            }
        }
        // Runs after all lines are accepted, so no status is refreshed for a document whose lines
        // later fail.
        foreach (var sourceDocId in touchedSources)
            await RefreshSourceFlowStatusAsync(conn, tx, sourceDocId, userId, ct);
    }

    /// <summary>
    /// Locks this target's live consumption and link rows, gives each consumed quantity back to its
    /// source line, and soft-deletes both kinds of rows. It then refreshes every source found in
    /// either set.
    /// </summary>
    private static async Task ReleaseLineConsumptionsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid targetDocId, Guid userId, CancellationToken ct)
    {
        var rows = (await conn.QueryAsync<ConsumptionReleaseRow>(new CommandDefinition(
            """
            SELECT source_doc_id AS SourceDocId, source_line_id AS SourceLineId, qty AS Qty
            FROM doc_line_consumption
            WHERE target_doc_id = @TargetDocId AND NOT is_deleted
            FOR UPDATE
            """, new { TargetDocId = targetDocId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();
        // Read before the soft-delete below, so sources linked without consumption are still
        // refreshed.
        var linkedSources = (await conn.QueryAsync<Guid>(new CommandDefinition(
            """
            SELECT source_doc_id
            FROM doc_source_link
            WHERE doc_id = @TargetDocId AND NOT is_deleted
            FOR UPDATE
            """, new { TargetDocId = targetDocId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();
        foreach (var row in rows)
        {
            // GREATEST clamps at zero; for example, consumed 3 minus a release of 5 stores 0, not
            // -2.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc_line
                SET consumed_qty = GREATEST(consumed_qty - @Qty, 0), updated_by = @UserId
                WHERE id = @SourceLineId
                """,
                new { row.Qty, row.SourceLineId, UserId = userId }, tx, cancellationToken: ct));
        }
        // The update is skipped when this target consumed nothing.
        if (rows.Count > 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc_line_consumption
                SET is_deleted = true, updated_by = @UserId
                WHERE target_doc_id = @TargetDocId AND NOT is_deleted
                """, new { TargetDocId = targetDocId, UserId = userId }, tx, cancellationToken: ct));
        }
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE doc_source_link
            SET is_deleted = true, updated_by = @UserId
            WHERE doc_id = @TargetDocId AND NOT is_deleted
            """, new { TargetDocId = targetDocId, UserId = userId }, tx, cancellationToken: ct));
        // Sources reached only through links, such as SQ for a PFI, would be missed if only
        // consumption rows were used.
        foreach (var sourceDocId in rows.Select(r => r.SourceDocId).Concat(linkedSources).Distinct())
            await RefreshSourceFlowStatusAsync(conn, tx, sourceDocId, userId, ct);
    }

    /// <summary>
    /// Any pair not listed, including a type feeding itself, is refused.
    /// </summary>
    private static bool IsAllowedLineSource(string sourceType, string targetType) => (sourceType, targetType)
        switch
        {
            ("SQ", "SO") or ("SQ", "DN") or ("SQ", "PFI") or ("SQ", "SI") or ("SQ", "JC") => true,
            ("SO", "DN") or ("SO", "PFI") or ("SO", "SI") => true,
            ("DN", "PFI") or ("DN", "SI") => true,
            ("PO", "GRN") or ("PO", "PI") => true,
            ("GRN", "PI") => true,
            ("SI", "SR") => true,
            ("PI", "PR") => true,
            ("JC", "PFI") or ("JC", "SI") => true,
            ("AWV", "PFI") or ("AWV", "SI") => true,
            _ => false
        };

    /// <summary>
    /// Every consuming pair is also an allowed pair. The allowed pairs that do not consume are SQ
    /// to JC and the five flows into PFI.
    /// </summary>
    private static bool ConsumesSourceQty(string sourceType, string targetType) => (sourceType, targetType)
        switch
        {
            ("SQ", "SO") or ("SQ", "DN") or ("SQ", "SI") => true,
            ("SO", "DN") or ("SO", "SI") => true,
            ("DN", "SI") => true,
            ("PO", "GRN") or ("PO", "PI") => true,
            ("GRN", "PI") => true,
            ("SI", "SR") => true,
            ("PI", "PR") => true,
            ("JC", "SI") => true,
            ("AWV", "SI") => true,
            _ => false
        };

    /// <summary>
    /// Multi-source is legitimate only in a few flows; everywhere else a draft may link a
    /// single source document.
    /// </summary>
    private static void EnforceSourceMultiplicity(
        string targetType, IReadOnlyDictionary<Guid, string> sourceDocs)
    {
        // Zero or one source document is always acceptable.
        if (sourceDocs.Count <= 1) return;
        // SI from two DNs passes, and so does SI from one JC plus two AWVs. SI from two JCs fails,
        // and so does SI from a DN plus a JC, since its sources are neither all DN nor all JC/AWV.
        var legitimate =
            (targetType == "SI" && sourceDocs.Values.All(t => t == "DN")) ||
            (targetType == "PI" && sourceDocs.Values.All(t => t == "GRN")) ||
            // A job card plus its additional work vouchers may merge into one SI/PFI draft,
            // with at most one job card per draft.
            ((targetType == "SI" || targetType == "PFI") &&
             sourceDocs.Values.All(t => t is "JC" or "AWV") &&
             sourceDocs.Values.Count(t => t == "JC") <= 1);
        if (legitimate) return;
        throw new TalroriaPostingException("SOURCE_MULTI",
            targetType + " cannot source from multiple documents in one draft; " +
            "multi-source is allowed only for SI from DNs and PI from GRNs, or SI/PFI " +
            "from one job card plus its additional work vouchers.");
    }

    /// <summary>
    /// Pairs not listed, such as SQ to SO, SO to SI or PO to PI, get the generic "open".
    /// </summary>
    private static string SourceBalanceLabel(string sourceType, string targetType) => (sourceType, targetType)
        switch
        {
            ("SO" or "SQ", "DN") => "un-delivered",
            ("PO", "GRN") => "un-received",
            ("GRN", "PI") => "un-invoiced",
            ("DN" or "JC" or "AWV", "SI") => "un-invoiced",
            ("SI", "SR") => "un-returned",
            ("PI", "PR") => "un-returned",
            _ => "open"
        };

    /// <summary>
    /// Lists submitted or amended documents that consumed the source line, summed per document and
    /// ordered by date then number. With no such consumers, the message uses the label, for example
    /// "only 4 remaining un-invoiced". Otherwise the label is dropped and the consumers are named,
    /// as in "only 4 available (3 consumed by A, 3 consumed by B)".
    /// </summary>
    private static async Task<string> SourceBalanceMessageAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid sourceLineId, decimal remaining, string balanceLabel, CancellationToken ct)
    {
        var children = (await conn.QueryAsync<ConsumptionChildRow>(new CommandDefinition(
            """
            SELECT d.doc_no AS DocNo, d.doc_type AS DocType, SUM(c.qty) AS Qty
            FROM doc_line_consumption c
            JOIN doc d ON d.id = c.target_doc_id AND NOT d.is_deleted
            WHERE c.source_line_id = @SourceLineId
              AND NOT c.is_deleted
              AND d.status IN ('SUBMITTED', 'AMENDED')
            GROUP BY d.id, d.doc_no, d.doc_type, d.doc_date
            ORDER BY d.doc_date, d.doc_no
            """, new { SourceLineId = sourceLineId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();
        if (children.Count == 0) return $"only {QtyText(remaining)} remaining " + balanceLabel;
        var detail = string.Join(", ", children.Select(c => $"{QtyText(c.Qty)} consumed by {c.DocNo}"));
        return $"only {QtyText(remaining)} available ({detail})";
    }

    /// <summary>
    /// Drops trailing zeros and shows at most four decimals regardless of culture, so 2.5000 prints
    /// as "2.5" and 3 prints as "3".
    /// </summary>
    private static string QtyText(decimal qty) => qty.ToString("0.####", CultureInfo.InvariantCulture);
}
