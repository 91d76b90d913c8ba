using Dapper;
using Npgsql;

using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Reconciliation of a document's lines with the stored lines. Every lineKey a client supplies must be a real line of
/// the document being edited, or it is refused. What the submission must still carry of each stored line is also
/// worked out here, in one place. Garage job cards and additional work vouchers share the issuing and validating of
/// line keys (see doc_line.garage_line_key). Internal: the handlers that use this are in the same assembly.
/// </summary>
internal static class GarageLineKeys
{
    /// <summary>
    /// Refuses a submission whose supplied lineKeys do not match the document's own. On a new document (existingDocId
    /// null) the client issues no line key at all. On an edit each supplied key must be on a line of this document.
    /// Returns an IResult to return at once, or null if the supplied keys all belong to the document.
    /// </summary>
    internal static async Task<IResult?> ValidateAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, string docType, Guid? existingDocId, IReadOnlyList<DocSubmitLine> lines, CancellationToken ct)
    {
        // Only "AWV" picks the voucher wording; every other docType is reported as a job card.
        string noun = docType == "AWV" ? "additional work voucher" : "job card";
        var supplied = lines.Select((l, i) => (l.LineKey, i)).Where(x => x.LineKey is not null).ToList();
        if (supplied.Count == 0)
            return null; // all new lines, no key supplied; the server issues keys

        // A line's key is its garage_line_key, falling back to its row id for lines stored without
        // one, so older lines can still be referenced by id.
        HashSet<Guid> own = existingDocId is { } id
            ? (await conn.QueryAsync<Guid>(new CommandDefinition(
                "SELECT COALESCE(garage_line_key, id) FROM doc_line WHERE doc_id = @DocId AND NOT is_deleted",
                new { DocId = id }, tx, cancellationToken: ct))).ToHashSet()
            : new HashSet<Guid>();
        // The first unknown key is reported and the rest are not checked; i is the index in the
        // submitted list, not among keyed lines only.
        foreach (var (key, i) in supplied)
        {
            // On a new document the set is empty, so any supplied key is refused here with the
            // "must be omitted" message.
            if (!own.Contains(key!.Value))
                return GarageErrors.Validation("UNKNOWN_LINE_KEY", existingDocId is null
                    ? $"lines[{i}].lineKey must be omitted on a new document; line keys are issued by the server."
                    : $"lines[{i}].lineKey is not a line of this {noun}.");
        }
        return null;
    }

    /// <summary>
    /// The document's stored lines, keyed by their key: the item each line uses and the description it was stored
    /// with. Empty on a new document.
    /// </summary>
    private sealed class StoredLineRow { public Guid LineKey { get; set; } public Guid? ItemId { get; set; } public string? Description { get; set; } }
    internal static async Task<IReadOnlyDictionary<Guid, (Guid? ItemId, string? Description)>> StoredLinesAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid? existingDocId, CancellationToken ct)
    {
        if (existingDocId is not { } docId)
            return new Dictionary<Guid, (Guid?, string?)>();
        IEnumerable<StoredLineRow> rows = await conn.QueryAsync<StoredLineRow>(new CommandDefinition(
            "SELECT COALESCE(garage_line_key, id) AS LineKey, item_id AS ItemId, description AS Description\r\n" +
            "FROM doc_line WHERE doc_id = @DocId AND NOT is_deleted",
            new { @DocId = docId }, tx, cancellationToken: ct));
        // Two stored lines can resolve to the same key through COALESCE; grouping keeps the first
        // row the query returned instead of letting ToDictionary throw on the duplicate key.
        return rows.GroupBy(r => r.LineKey).ToDictionary(g => g.Key, g => (g.First().ItemId, g.First().Description));
    }

    /// <summary>
    /// The terms of the document's stored lines, keyed by their key. Empty on a new document.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<Guid, StoredLineTerms>> StoredTermsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid? existingDocId, CancellationToken ct)
    {
        if (existingDocId is not { } docId)
            return new Dictionary<Guid, StoredLineTerms>();
        IEnumerable<StoredTermsRow> rows = await conn.QueryAsync<StoredTermsRow>(new CommandDefinition(
            "SELECT COALESCE(garage_line_key, id) AS LineKey, item_id AS ItemId, description AS Description, rate AS Rate,\r\n" +
            "       disc_pct AS DiscPct, uom_id AS UomId, tax_code_id AS TaxCodeId, warehouse_id AS WarehouseId,\r\n" +
            "       rack_id AS RackId, serial_nos AS SerialNos\r\n" +
            "FROM doc_line WHERE doc_id = @DocId AND NOT is_deleted",
            new { DocId = docId }, tx, cancellationToken: ct));
        // Same duplicate-key rule as the stored lines: the first row per key wins.
        return rows.GroupBy(r => r.LineKey).ToDictionary(g => g.Key, g =>
        {
            StoredTermsRow first = g.First();
            // A null serial_nos column becomes an empty array, so comparisons never see null.
            return new StoredLineTerms(first.ItemId, first.Description, first.Rate, first.DiscPct, first.UomId, first.TaxCodeId,
                first.WarehouseId, first.RackId, first.SerialNos ?? Array.Empty<string>());
        });
    }

    /// <summary>
    /// True if the submitted line is a stored line whose terms are all as stored. A line without a key, or with a key
    /// that is not stored, is never unchanged. A missing description and an empty serial list count as unchanged.
    /// </summary>
    internal static bool IsUnchanged(IReadOnlyDictionary<Guid, StoredLineTerms>? stored, DocSubmitLine line, Guid itemId, decimal rate, decimal discPct, Guid? uomId, Guid? taxCodeId, Guid? warehouseId, Guid? rackId)
    {
        // A null map means there is nothing to compare against, so every line counts as changed.
        if (stored is null || line.LineKey is not { } key || !stored.TryGetValue(key, out StoredLineTerms? terms))
            return false;
        if (terms.ItemId != itemId || terms.UomId != uomId || terms.TaxCodeId != taxCodeId
            || terms.WarehouseId != warehouseId || terms.RackId != rackId)
            return false;
        // Rate is compared at 4 decimal places, so 12.50004 and 12.5 match; the discount must
        // match exactly.
        if (Math.Round(terms.Rate, 4) != Math.Round(rate, 4) || terms.DiscPct != discPct)
            return false;
        // A description is compared only when sent, and after trimming both sides, so " Oil "
        // equals "Oil".
        if (line.Description is not null
            && !string.Equals(line.Description.Trim(), (terms.Description ?? "").Trim(), StringComparison.Ordinal))
            return false;
        // Blank serials are dropped and the rest trimmed; order still matters in the comparison,
        // so ["A","B"] differs from ["B","A"].
        string[] serials = line.SerialNos?.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToArray()
            ?? Array.Empty<string>();
        // An empty or missing serial list is treated as "not sent" and leaves the line unchanged.
        return serials.Length == 0 || serials.SequenceEqual(terms.SerialNos);
    }

    /// <summary>
    /// The description to store for a line. A line sent without a description keeps the stored one, if it still uses
    /// the same item. Otherwise it is the supplied description, or the item's name when none is supplied.
    /// </summary>
    internal static string StoredDescription(DocSubmitLine line, Guid itemId, string itemName, IReadOnlyDictionary<Guid, (Guid? ItemId, string? Description)> stored)
    {
        // The stored description is kept only if the line still uses the same item and that
        // description has text; a changed item falls through to the item name.
        if (line.Description is null && line.LineKey is { } key && stored.TryGetValue(key, out var previous)
            && previous.ItemId == itemId && !string.IsNullOrWhiteSpace(previous.Description))
            return previous.Description!;
        // A blank or whitespace-only description counts as none supplied.
        if (!string.IsNullOrWhiteSpace(line.Description))
            return line.Description.Trim();
        return itemName;
    }

    internal sealed record StoredLineTerms(Guid? ItemId, string? Description, decimal Rate, decimal DiscPct, Guid? UomId, Guid? TaxCodeId, Guid? WarehouseId, Guid? RackId, string[] SerialNos);

    private sealed class StoredTermsRow
    {
        public Guid LineKey { get; set; }
        public Guid? ItemId { get; set; }
        public string? Description { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
        public Guid? UomId { get; set; }
        public Guid? TaxCodeId { get; set; }
        public Guid? WarehouseId { get; set; }
        public Guid? RackId { get; set; }
        public string[]? SerialNos { get; set; }
    }
}
