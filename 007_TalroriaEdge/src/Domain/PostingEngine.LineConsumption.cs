/*
 * Checks and records how lines on a document being posted draw quantity from lines on earlier
 * documents, and undoes those draws when that document is amended or cancelled. Small readers pull
 * values from line and document JSON extras, including the per-document wf switches that loosen
 * the chain rules. ApplyLineConsumptionsAsync checks each referencing line, upserts a link row and
 * usually a consumption row, and raises the source line's consumed_qty.
 * ReleaseLineConsumptionsAsync reverses those writes. Both then refresh every source document they
 * touched, all on the caller's connection and transaction so the row locks hold until commit.
 */
using System.Text.Json;
using System.Threading;
using Dapper;
using Npgsql;
using Talroria.Edge.Domain.Garage;
using Talroria.Contracts;

namespace Talroria.Edge.Domain;

/// <summary>
/// The tenant document posting engine. One shared implementation serves all tenants;
/// each request runs it against that company's own database, so tenant isolation is
/// physical and no CompanyId parameter is needed.
///
/// Reproduces the legacy doc trigger/function pipeline in C#, inside one transaction:
///   1. about-to-post triggers  -> sales on-hold extras validation, vehicle-income/tax gates;
///   2. doc_calculate           -> line math, legacy ExtInclusive/ExtExclusive handling,
///                                 doc header rollups, and deterministic document Extra plan;
///   3. legal-number stamping   -> doc_legal_no assigned on the first real submit, frozen
///                                 forever (amend keeps it);
///   4. post effects            -> stock ledger/balance, AR/AP ledger/outstanding,
///                                 Document Workflow source-line consumption, garage.
///                                 Direct JC/SI/SR/PI/PR vehicle ledger touches remain
///                                 rejected until the full garage migration.
///
/// GUARANTEE: a document either posts in full or not at all. The
/// caller opens a transaction, calls <see cref="PostAsync"/>, and commits only while
/// both the C# result and the optional final-SQL verification are OK.
/// </summary>
public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>
    /// Reads one string property from the line extra, trimmed and upper-cased, so " ab " comes back
    /// as "AB". Blank extra, a missing property, JSON null, a non-string or a whitespace-only value
    /// all give null. Malformed JSON throws BAD_LINE_EXTRA, unlike WfNode, which reads it as
    /// absent.
    /// </summary>
    private static string? OptionalLineStringExtra(CalcLine line, string property)
    {
        if (string.IsNullOrWhiteSpace(line.Extra))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(line.Extra);
            if (!doc.RootElement.TryGetProperty(property, out var value) ||
                value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                return null;
            }

            return value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
                ? value.GetString()!.Trim().ToUpperInvariant()
                : null;
        }
        catch (JsonException ex)
        {
            throw new TalroriaPostingException(
                "BAD_LINE_EXTRA",
                $"Line {line.LineNo}: line extra is not valid JSON: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps each live target line whose referenced source line and document are live to that
    /// source's type. Lines without a reference, or whose source was soft-deleted, are left out of
    /// the map. A DN or GRN with wf.noStock true is reported as "DNX" or "GRNX".
    /// </summary>
    private static async Task<Dictionary<Guid, string>> LoadSourceTypesByTargetLineAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, CancellationToken ct)
    {
        const string sql = """
            -- a delivery note / goods receipt that was posted without moving stock (Document Workflow, extra.wf.noStock) is "DNX" / "GRNX":
            -- the invoice or bill made from it then moves the stock itself, because nothing else did
            SELECT l.id AS TargetLineId,
                   CASE WHEN sd.doc_type IN ('DN', 'GRN') AND COALESCE((sd.extra->'wf'->>'noStock')::boolean, false)
                        THEN sd.doc_type || 'X' ELSE sd.doc_type END AS SourceDocType
            FROM doc_line l
            JOIN doc_line sl ON sl.id = l.ref_line_id AND NOT sl.is_deleted
            JOIN doc sd ON sd.id = sl.doc_id AND NOT sd.is_deleted
            WHERE l.doc_id = @DocId AND NOT l.is_deleted
            """;

        var rows = await conn.QueryAsync<LineSourceTypeRow>(
            new CommandDefinition(sql, new { DocId = docId }, transaction: tx, cancellationToken: ct));
        return rows.ToDictionary(r => r.TargetLineId, r => r.SourceDocType);
    }

    /// <summary>
    /// Gives true only when the document extra carries a shiftId and the company's pos.sale-extras
    /// setting parses to a normalized SerialMode other than "REQUIRED". A missing extra, no
    /// shiftId, a missing or blank setting, or unparsable JSON all give false.
    /// </summary>
    private static async Task<bool> PosSerialsNotRequiredAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(doc.Extra) ||
            OptionalDocStringExtra(doc.Extra, "shiftId", doc.DocType) is null)
        {
            return false;
        }

        const string sql = """
            SELECT value::text FROM app_setting
            WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted
            """;
        var value = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            sql, new { doc.CompanyId, Key = "pos.sale-extras" },
            transaction: tx, cancellationToken: ct));
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        try
        {
            // Web defaults match property names case-insensitively, so a camelCase stored setting
            // binds to the DTO.
            var settings = JsonSerializer.Deserialize<PosSaleExtrasSettingsDto>(
                value, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            return settings is not null && settings.Normalized().SerialMode != "REQUIRED";
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>True when the doc's extra JSON has wf.&lt;name&gt; set true — the Document
    /// Workflow per-document deviation switches. A missing/invalid extra reads false.</summary>
    private static bool WfFlag(string? extra, string name)
    {
        var node = WfNode(extra, name);
        // Only a JSON true counts; a string "true" or the number 1 reads as false.
        return node.HasValue && node.Value.ValueKind == JsonValueKind.True;
    }

    /// <summary>The wf.&lt;name&gt; string-array property; empty when absent/invalid. For
    /// comparison sets (multiOk / allowFrom) only — callers trim/compare on their own rules.</summary>
    private static HashSet<string> WfList(string? extra, string name)
    {
        // Ordinal comparison, so "si>dn" does not match "SI>DN".
        var set = new HashSet<string>(StringComparer.Ordinal);
        var node = WfNode(extra, name);
        if (node.HasValue && node.Value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in node.Value.EnumerateArray())
            {
                // Entries that are not strings, or are empty, are dropped. Whitespace is kept as
                // written, which is why callers apply their own trimming.
                if (item.ValueKind == JsonValueKind.String && item.GetString() is { Length: > 0 } s)
                {
                    set.Add(s);
                }
            }
        }

        return set;
    }

    /// <summary>The wf.&lt;name&gt; positive number; 0 when absent/invalid.</summary>
    private static decimal WfDecimal(string? extra, string name)
    {
        // Zero, negatives, numeric strings such as "5", and numbers outside the decimal range all
        // give 0. This makes 0 the "no allowance" value.
        var node = WfNode(extra, name);
        return node.HasValue && node.Value.ValueKind == JsonValueKind.Number
            && node.Value.TryGetDecimal(out var v) && v > 0
                ? v
                : 0m;
    }

    /// <summary>
    /// Returns a clone of the wf.&lt;name&gt; element, or null when the extra is blank, malformed,
    /// not an object, or has no wf object or property. The clone is required because the
    /// JsonDocument is disposed on return, and an uncloned element would point into released
    /// memory.
    /// </summary>
    private static JsonElement? WfNode(string? extra, string name)
    {
        // quick content guard (JsonB reorders keys, not content); parse is cheap
        if (string.IsNullOrWhiteSpace(extra) || !extra.Contains("\"wf\"", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(extra);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("wf", out var wf) && wf.ValueKind == JsonValueKind.Object
                && wf.TryGetProperty(name, out var value)
                    ? value.Clone()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Transfers source document quantities through the target document lines.
    /// Source validity is enforced server-side so every company/client path gets the
    /// same Document Workflow chain rules as the web UI.
    /// </summary>
    private static async Task ApplyLineConsumptionsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc,
        IReadOnlyList<CalcLine> lines, Guid userId, bool garageLicensed, CancellationToken ct)
    {
        // Shared by every line of this document and handed to the insurer guard as its cache.
        var insurerTargetCache = new Dictionary<Guid, bool>();
        // Holds the source documents already linked in this run. Later lines from the same source
        // use it to skip the closed check, and the final loop uses it to refresh each source once.
        var touchedSources = new HashSet<Guid>();
        // Holds each distinct source document with its type, keeping the first type seen. It grows
        // line by line, so the multiplicity rule is checked against the sources gathered so far.
        var touchedSourceDocs = new Dictionary<Guid, string>();
        var multiOk = WfList(doc.Extra, "multiOk");
        var allowFrom = WfList(doc.Extra, "allowFrom");
        var mixedOk = WfFlag(doc.Extra, "mixedOk");
        foreach (var line in lines)
        {
            // Lines that do not reference a source line skip every check below.
            if (line.RefLineId is not { } sourceLineId)
            {
                continue;
            }

            // FOR UPDATE locks the source line and its header until the transaction ends.
            // Concurrent postings that draw on the same line therefore wait, and the consumed_qty
            // read here stays current. Soft-deleted rows are filtered out and surface as
            // SOURCE_LINE.
            const string sourceSql = """
                SELECT sl.id AS SourceLineId, sl.doc_id AS SourceDocId, sl.line_no AS SourceLineNo,
                       sl.item_id AS ItemId, sl.qty AS Qty, sl.consumed_qty AS ConsumedQty, sl.factor AS Factor,
                       sd.doc_no AS SourceDocNo, sd.doc_type AS SourceDocType, sd.status AS SourceStatus,
                       sd.party_id AS PartyId, sd.currency AS Currency, sd.company_id AS CompanyId,
                       sd.garage_job_id AS SourceServiceOrderId,
                       COALESCE((sd.extra->'wf'->>'closed')::boolean, false) AS SourceClosed, sd.extra::text AS SourceExtra
                FROM doc_line sl
                JOIN doc sd ON sd.id = sl.doc_id AND NOT sd.is_deleted
                WHERE sl.id = @SourceLineId AND NOT sl.is_deleted
                FOR UPDATE OF sl, sd
                """;

            var source = await conn.QuerySingleOrDefaultAsync<SourceLineRow>(new CommandDefinition(
                sourceSql, new { SourceLineId = sourceLineId }, transaction: tx, cancellationToken: ct));
            if (source is null)
            {
                throw new TalroriaPostingException("SOURCE_LINE", $"Line {line.LineNo}: source line '{sourceLineId}' was not found.");
            }

            if (source.CompanyId != doc.CompanyId)
            {
                throw new TalroriaPostingException("SOURCE_COMPANY", $"Line {line.LineNo}: source document belongs to another company.");
            }

            // An amended source is as usable as a submitted one; drafts and cancelled documents
            // are not.
            if (source.SourceStatus is not ("SUBMITTED" or "AMENDED"))
            {
                throw new TalroriaPostingException("SOURCE_STATUS", $"{source.SourceDocNo} line {source.SourceLineNo}: source must be submitted.");
            }

            if (source.ItemId != line.ItemId)
            {
                throw new TalroriaPostingException("SOURCE_ITEM", $"{source.SourceDocNo} line {source.SourceLineNo}: source item does not match target line {line.LineNo}.");
            }

            // Parties are compared only when both sides have one. The garage checks run only after
            // a mismatch: insurer first, then payer, and either one can allow it.
            if (source.PartyId is { } sourcePartyId && doc.PartyId is { } targetPartyId && sourcePartyId != targetPartyId
                // Garage slice: an approved insurer/agent relationship lets a job card
                // chain to an invoice billed to that party (insurer-direct, DISCOUNT legs).
                && !await GarageInsuranceGuard.AllowsInsurerTargetAsync(
                    conn, tx, doc, source.SourceDocType, source.SourceDocId, source.SourceServiceOrderId, garageLicensed, ct, insurerTargetCache)
                // the PAYER end: a payer-covered source line may be billed to that payer.
                && !await GarageLinePayer.AllowsPayerTargetAsync(
                    conn, tx, doc, source.SourceDocType, source.SourceLineId, garageLicensed, ct))
            {
                // Only job-card sources get the insurer hint; other sources get an empty suffix.
                var hint = source.SourceDocType == "JC"
                    ? await GarageInsuranceGuard.InsurerHintAsync(conn, tx, doc, source.SourceDocId, ct)
                    : "";
                throw new TalroriaPostingException(
                    "SOURCE_PARTY",
                    $"{source.SourceDocNo}: source party differs from the target document party." + hint);
            }

            // Compared case-insensitively, so "usd" and "USD" match.
            if (!string.Equals(source.Currency, doc.Currency, StringComparison.OrdinalIgnoreCase))
            {
                throw new TalroriaPostingException("SOURCE_CURRENCY", $"{source.SourceDocNo}: source currency {source.Currency} differs from target {doc.Currency}.");
            }

            if (!IsAllowedLineSource(source.SourceDocType, doc.DocType, allowFrom))
            {
                throw new TalroriaPostingException("SOURCE_MATRIX", source.SourceDocType + " cannot be used as a source for " + doc.DocType + ".");
            }

            // A closed source is accepted only if a link row between this document and that source
            // already exists. The check runs at most once per source document per posting.
            if (source.SourceClosed && !touchedSources.Contains(source.SourceDocId))
            {
                const string linkedClosedSql = """
                    SELECT EXISTS (SELECT 1 FROM doc_source_link WHERE doc_id = @DocId AND source_doc_id = @SourceDocId)
                    """;

                var linkedClosed = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    linkedClosedSql, new { DocId = doc.Id, SourceDocId = source.SourceDocId }, transaction: tx, cancellationToken: ct));
                if (!linkedClosed)
                {
                    throw new TalroriaPostingException("SOURCE_CLOSED", source.SourceDocNo + " is closed. Reopen it before creating " + doc.DocType + " from it.");
                }
            }

            // Rejects an SI->DN draw when UpdatesStockFromExtra reports true for the invoice's
            // extra.
            if (source.SourceDocType == "SI" && doc.DocType == "DN" && UpdatesStockFromExtra(source.SourceExtra))
            {
                throw new TalroriaPostingException("SOURCE_STOCK", source.SourceDocNo + " already moved the stock; a delivery note cannot deliver it again. Raise the invoice with Update stock off.");
            }

            touchedSourceDocs.TryAdd(source.SourceDocId, source.SourceDocType);
            // Runs after each line, so posting fails on the first line that brings in a disallowed
            // extra source.
            EnforceSourceMultiplicity(doc.DocType, touchedSourceDocs, multiOk, mixedOk);

            // The upsert revives a link that a release soft-deleted, so amending and reposting
            // reuses the same row.
            const string linkSql = """
                INSERT INTO doc_source_link (doc_id, source_doc_id, updated_by)
                VALUES (@TargetDocId, @SourceDocId, @UserId)
                ON CONFLICT (doc_id, source_doc_id) DO UPDATE
                SET is_deleted = false,
                    updated_by = EXCLUDED.updated_by
                """;

            await conn.ExecuteAsync(new CommandDefinition(
                linkSql,
                new { TargetDocId = doc.Id, SourceDocId = source.SourceDocId, UserId = userId },
                transaction: tx,
                cancellationToken: ct));
            touchedSources.Add(source.SourceDocId);

            // Pairs such as SQ->PFI, DN->PFI or JC->PFI stop here: the link is recorded, but no
            // quantity is drawn.
            if (!ConsumesSourceQty(source.SourceDocType, doc.DocType))
            {
                continue;
            }

            // Converts the draw into source units. If BaseQty equals Qty times the source factor,
            // the units agree and Qty is used. Otherwise, with source factor 12 and a line of Qty
            // 30 and BaseQty 30, the draw is 30/12 = 2.5. A factor of zero or less falls back to
            // Qty to avoid dividing by zero.
            var consumeQty = line.BaseQty == line.Qty * source.Factor || source.Factor <= 0m
                ? line.Qty
                : MoneyMath.Round4(line.BaseQty / source.Factor);
            var deliversInvoice = source.SourceDocType == "SI" && doc.DocType == "DN";
            // For SI->DN the balance is the invoice quantity minus DN draws already recorded,
            // because those draws never touch consumed_qty. An invoice line of 10 with 4 delivered
            // leaves 6. Every other relation uses the cached consumed_qty.
            var balance = deliversInvoice
                ? source.Qty - await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                    """
                    SELECT COALESCE(SUM(qty), 0) FROM doc_line_consumption
                    WHERE source_line_id = @SourceLineId AND relation = 'SI->DN' AND NOT is_deleted
                    """,
                    new { SourceLineId = source.SourceLineId }, transaction: tx, cancellationToken: ct))
                : source.Qty - source.ConsumedQty;

            // Snaps a rounding gap of up to 0.0001 onto the exact balance. If 10/3 rounds to
            // 3.3333 against a balance of 3.3334, the draw becomes 3.3334, so the source closes
            // fully instead of leaving 0.0001 open.
            if (consumeQty != balance && Math.Abs(consumeQty - balance) <= 0.0001m)
            {
                consumeQty = balance;
            }

            // Per-line over-qty allowance — this line (and only this line) may draw the
            // source past its remaining balance by up to wf.overQtyAllowance units.
            var overQtyAllowance = WfDecimal(line.Extra, "overQtyAllowance");
            // With a balance of 5 and an allowance of 2, a draw of 7 passes and 7.5 fails. The
            // allowance is read from the target line's own extra.
            if (consumeQty > balance + overQtyAllowance)
            {
                var message = await SourceBalanceMessageAsync(conn, tx, source.SourceLineId, balance,
                    SourceBalanceLabel(source.SourceDocType, doc.DocType), ct);
                throw new TalroriaPostingException(
                    "SOURCE_BALANCE",
                    $"{source.SourceDocNo} line {source.SourceLineNo}: {message}.");
            }

            // Relation is stored as "SRC->TGT" with an arrow. The release path and the SI->DN
            // balance query match that exact text, while wf.allowFrom entries use ">".
            const string consumptionSql = """
                INSERT INTO doc_line_consumption
                  (company_id, source_doc_id, source_line_id, target_doc_id, target_line_id,
                   relation, qty, updated_by)
                VALUES
                  (@CompanyId, @SourceDocId, @SourceLineId, @TargetDocId, @TargetLineId,
                   @Relation, @Qty, @UserId)
                """;

            await conn.ExecuteAsync(new CommandDefinition(consumptionSql, new
            {
                doc.CompanyId,
                SourceDocId = source.SourceDocId,
                SourceLineId = source.SourceLineId,
                TargetDocId = doc.Id,
                TargetLineId = line.LineId,
                Relation = source.SourceDocType + "->" + doc.DocType,
                Qty = consumeQty,
                UserId = userId
            }, transaction: tx, cancellationToken: ct));

            // a delivery note only RESERVES what the invoice then delivers (the deliveredQty
            // derivation counts the DN relation) — folding it into the source's consumed_qty
            // would double-count it and hide those lines from OPEN pickers. A DN is the final
            // chain stage, so nothing ever needed the sum there.
            if (!deliversInvoice)
            {
                // This running total is what later balance checks read and what the release path
                // subtracts.
                const string sourceUpdateSql = """
                    UPDATE doc_line
                    SET consumed_qty = consumed_qty + @Qty, updated_by = @UserId
                    WHERE id = @SourceLineId
                    """;

                await conn.ExecuteAsync(new CommandDefinition(sourceUpdateSql,
                    new { Qty = consumeQty, UserId = userId, SourceLineId = source.SourceLineId },
                    transaction: tx, cancellationToken: ct));
            }
        }

        // Runs after all lines, so each source is refreshed once with its final totals.
        foreach (var sourceDocId in touchedSources)
        {
            await RefreshSourceFlowStatusAsync(conn, tx, sourceDocId, userId, ct);
        }
    }

    /// <summary>
    /// Unwinds Document Workflow source quantity/links when a submitted target
    /// document is amended or cancelled. This keeps the source FIFO balance and
    /// overview status from depending on the target document remaining active.
    /// </summary>
    private static async Task ReleaseLineConsumptionsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid targetDocId, Guid userId, CancellationToken ct)
    {
        // Locks this document's live consumption rows, SI->DN ones included, until the transaction
        // ends.
        const string sql = """
            SELECT source_doc_id AS SourceDocId, source_line_id AS SourceLineId, qty AS Qty, relation AS Relation
            FROM doc_line_consumption
            WHERE target_doc_id = @TargetDocId AND NOT is_deleted
            FOR UPDATE
            """;

        var rows = (await conn.QueryAsync<ConsumptionReleaseRow>(new CommandDefinition(
            sql, new { TargetDocId = targetDocId }, transaction: tx, cancellationToken: ct))).AsList();

        // Link rows are read before they are soft-deleted. Sources that were linked without
        // drawing quantity, such as those feeding a PFI, still get their status refreshed.
        const string linksSql = """
            SELECT source_doc_id
            FROM doc_source_link
            WHERE doc_id = @TargetDocId AND NOT is_deleted
            FOR UPDATE
            """;

        var linkedSources = (await conn.QueryAsync<Guid>(new CommandDefinition(
            linksSql, new { TargetDocId = targetDocId }, transaction: tx, cancellationToken: ct))).AsList();

        foreach (var row in rows)
        {
            if (row.Relation == "SI->DN")
            {
                // the DN side never touched the source's cache (it only reserved) — undo the SI side only
                continue;
            }

            // GREATEST keeps consumed_qty at or above zero even if the cached value drifted below
            // the recorded draws.
            const string updateSourceSql = """
                UPDATE doc_line
                SET consumed_qty = GREATEST(consumed_qty - @Qty, 0), updated_by = @UserId
                WHERE id = @SourceLineId
                """;

            await conn.ExecuteAsync(new CommandDefinition(updateSourceSql, new
            {
                row.Qty,
                SourceLineId = row.SourceLineId,
                UserId = userId
            }, transaction: tx, cancellationToken: ct));
        }

        // Skips the soft-delete when the document drew no quantity.
        if (rows.Count > 0)
        {
            const string deleteConsumptionsSql = """
                UPDATE doc_line_consumption
                SET is_deleted = true, updated_by = @UserId
                WHERE target_doc_id = @TargetDocId AND NOT is_deleted
                """;

            await conn.ExecuteAsync(new CommandDefinition(
                deleteConsumptionsSql, new { TargetDocId = targetDocId, UserId = userId }, transaction: tx, cancellationToken: ct));
        }

        // Runs whether or not any consumption existed. A later repost revives these rows through
        // the link upsert.
        const string deleteLinksSql = """
            UPDATE doc_source_link
            SET is_deleted = true, updated_by = @UserId
            WHERE doc_id = @TargetDocId AND NOT is_deleted
            """;

        await conn.ExecuteAsync(new CommandDefinition(
            deleteLinksSql, new { TargetDocId = targetDocId, UserId = userId }, transaction: tx, cancellationToken: ct));

        // Refreshes the union of sources with consumption and sources with links, each only once.
        foreach (var sourceDocId in rows.Select(r => r.SourceDocId).Concat(linkedSources).Distinct())
        {
            await RefreshSourceFlowStatusAsync(conn, tx, sourceDocId, userId, ct);
        }
    }

    /// <summary>
    /// allowFrom entries take the form "SI&gt;DN". Without a set, only the fixed chain applies.
    /// </summary>
    private static bool IsAllowedLineSource(string sourceType, string targetType, IReadOnlySet<string>? allowFrom = null)
    {
        // First the fixed chain rule, then the opt-in pair (SI->DN) when the document
        // explicitly lists it in wf.allowFrom.
        return IsAllowedLineSourceCore(sourceType, targetType)
            || (allowFrom is not null && IsOptInPair(sourceType, targetType) && allowFrom.Contains(sourceType + ">" + targetType));
    }

    private static bool IsOptInPair(string sourceType, string targetType)
    {
        // SI->DN is the only pair a document can opt into; listing any other pair in allowFrom has
        // no effect.
        return sourceType == "SI" && targetType == "DN";
    }

    /// <summary>
    /// Fixed chain of which document types may feed which. For example, SO may feed SI, but SI may
    /// feed DN only through the opt-in.
    /// </summary>
    private static bool IsAllowedLineSourceCore(string sourceType, string targetType)
    {
        return sourceType switch
        {
            "SQ" => targetType is "SO" or "DN" or "PFI" or "SI" or "JC",
            "SO" => targetType is "DN" or "PFI" or "SI",
            "DN" => targetType is "PFI" or "SI",
            "PO" => targetType is "GRN" or "PI",
            "GRN" => targetType is "PI",
            "SI" => targetType is "SR",
            "PI" => targetType is "PR",
            "JC" => targetType is "PFI" or "SI",
            "AWV" => targetType is "PFI" or "SI",
            _ => false
        };
    }

    /// <summary>
    /// Narrower than the chain matrix, since some allowed pairs link without drawing quantity.
    /// SI-&gt;DN draws quantity but is only reachable through the opt-in.
    /// </summary>
    private static bool ConsumesSourceQty(string sourceType, string targetType)
    {
        return sourceType switch
        {
            "SQ" => targetType is "SO" or "DN" or "SI",
            "SO" => targetType is "DN" or "SI",
            "DN" => targetType is "SI",
            "PO" => targetType is "GRN" or "PI",
            "GRN" => targetType is "PI",
            "SI" => targetType is "SR" or "DN", // SI->DN delivers the invoice's goods
            "PI" => targetType is "PR",
            "JC" => targetType is "SI",
            "AWV" => targetType is "SI",
            _ => false
        };
    }
}
