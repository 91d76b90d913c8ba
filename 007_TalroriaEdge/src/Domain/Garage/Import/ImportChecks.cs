using System.Globalization;
using System.Text;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage.Import;

/* Import — the gates and the review picture. Everything here is deterministic: given the same staged files and the same plan, it gives the same blockers, the same summaries, and the same hash.

   Two gates, on purpose, with a different question each.

   • The FILE check (ImportChecks.FileBlockers): is this a whole export, from the right system, of a contract we read? It stops the import BEFORE anything is written. A file we cannot trust does not enter our books.
   • The DECISION check (ImportChecks.DecisionBlockers): rows the plan could not place on its own wait for the user, and while any of them wait the import does not go ahead.

   The source system is checked on its own, not folded into a generic check, so a file from any other system fails here and not half-way through.
*/

public static class ImportChecks
{
    // The per-file state the import knows after staging: its size and its columns.
    public sealed record StagedFile(ImportContract.FileSpec Spec, int Rows, IReadOnlySet<string> Columns);

    /// <summary>
    /// Every check runs and adds its own blocker, so one pass reports all problems at once rather
    /// than stopping at the first; an empty list means the file gate passes.
    /// </summary>
    public static List<ImportBlocker> FileBlockers(
        IReadOnlyDictionary<string, string> manifest, IReadOnlyList<StagedFile> files,
        DateOnly? cutover, bool currencyConfirmed, string? currency, bool acceptCountMismatch)
    {
        var blockers = new List<ImportBlocker>();
        // ToDictionary throws on a repeated entity, so the staged list must hold at most one file
        // per entity.
        var byEntity = files.ToDictionary(f => f.Spec.Entity, StringComparer.Ordinal);

        // — The manifest is the file's identity. -

        var manifestSpec = ImportContract.ByEntity("MANIFEST")!;
        if (manifest.Count == 0)
        {
            blockers.Add(new ImportBlocker("FILE_MISSING",
                ImportReasons.Text("FILE_MISSING", ("file", "manifest")), "manifest"));
        }
        else
        {
            // A column counts as present if Get finds it or the key exists at all, so a manifest
            // with the column but an empty cell does not raise FILE_COLUMN_MISSING here.
            foreach (var c in manifestSpec.RequiredColumns.Where(c => ImportCells.Get(manifest, c.Name) is null && !manifest.ContainsKey(c.Name)))
            {
                blockers.Add(new ImportBlocker("FILE_COLUMN_MISSING",
                    ImportReasons.Text("FILE_COLUMN_MISSING", ("file", "manifest"), ("column", c.Name)), "manifest"));
            }

            var version = ImportCells.Get(manifest, "contract_version")?.Trim();
            // Compared as text after trimming, so "1" passes but "1.0" or "01" do not; the source
            // system match ignores case.
            if (version != 1.ToString(CultureInfo.InvariantCulture)
                || !string.Equals(ImportCells.Get(manifest, "source_system")?.Trim(), "SELMETIX_GARAGE_WINFORMS", StringComparison.OrdinalIgnoreCase))
            {
                blockers.Add(new ImportBlocker("MANIFEST_INVALID", ImportReasons.Text("MANIFEST_INVALID"), "manifest"));
            }
        }

        // — Every required file must be here, and complete. -

        foreach (var spec in ImportContract.RequiredFiles.Where(s => s.Entity != "MANIFEST"))
        {
            // Only required files can be missing; an optional file that is absent raises nothing
            // here.
            if (!byEntity.ContainsKey(spec.Entity))
            {
                blockers.Add(new ImportBlocker("FILE_MISSING", ImportReasons.Text("FILE_MISSING", ("file", spec.File)), spec.File));
            }
        }

        foreach (var f in files)
        {
            foreach (var c in f.Spec.RequiredColumns.Where(c => !f.Columns.Contains(c.Name)))
            {
                blockers.Add(new ImportBlocker("FILE_COLUMN_MISSING",
                    ImportReasons.Text("FILE_COLUMN_MISSING", ("file", f.Spec.File), ("column", c.Name)), f.Spec.File));
            }
        }

        // — The manifest says how many rows to expect; a mismatch with what is staged blocks, unless the user accepted it. -

        if (!acceptCountMismatch && manifest.Count > 0)
        {
            foreach (var spec in ImportContract.Files.Where(s => s.Entity != "MANIFEST"))
            {
                var key = "n_" + spec.File.Replace('-', '_');
                // A count the manifest does not give, or that does not parse, is skipped rather
                // than treated as zero.
                if (ImportCells.ParseDecimal(ImportCells.Get(manifest, key)) is not { } expected) continue;

                // An expected count with no staged file compares against 0, so a file the manifest
                // counts but that was not staged also shows as a mismatch.
                var actual = byEntity.TryGetValue(spec.Entity, out var s) ? s.Rows : 0;
                if (expected != actual)
                {
                    blockers.Add(new ImportBlocker("MANIFEST_COUNT_MISMATCH",
                        ImportReasons.Text("MANIFEST_COUNT_MISMATCH") + $" ({spec.File}: {actual} rows, the export says {expected:0})", spec.File));
                }
            }
        }

        // — The cutover: no past sale is imported without a decided, explicit line between the two worlds. -

        if (cutover is null)
        {
            blockers.Add(new ImportBlocker("CUTOVER_REQUIRED", ImportReasons.Text("CUTOVER_REQUIRED")));
        }
        if (!currencyConfirmed)
        {
            blockers.Add(new ImportBlocker("CURRENCY_NOT_CONFIRMED", ImportReasons.Text("CURRENCY_NOT_CONFIRMED", ("currency", currency ?? ""))));
        }

        // — A plan this size is not reviewed, it is flooded: one limit for the whole batch, one for each file. -

        var rows = files.Sum(f => f.Rows);
        // Either limit alone blocks: for example, six files of 19,000 rows pass the per-file limit
        // but, at 114,000, fail the batch limit.
        if (rows > 100_000 || files.Any(f => f.Rows > 20_000))
        {
            blockers.Add(new ImportBlocker("BATCH_TOO_LARGE", ImportReasons.Text("BATCH_TOO_LARGE")));
        }

        return blockers;
    }

    /* A table per entity — the review list — in the plan's order: who people are before what was sold to them. */

    public static List<ImportEntitySummaryDto> Entities(IEnumerable<RowOutcome> rows)
    {
        var order = ImportContract.PlanOrder.ToList();
        int Order(string entity)
        {
            var i = order.IndexOf(entity);
            // Entities missing from the plan order sort last; GroupBy keeps first-seen order among
            // them, because OrderBy is stable.
            return i >= 0 ? i : int.MaxValue;
        }

        var result = new List<ImportEntitySummaryDto>();
        foreach (var g in rows.GroupBy(r => r.Entity).OrderBy(g => Order(g.Key)))
        {
            // A row waiting for a decision that already has one is counted under the chosen
            // action, so NEEDS_DECISION only counts rows still open.
            int C(string a) => g.Count(r => (r.Action == "NEEDS_DECISION" && r.Decision != null ? r.Decision : r.Action) == a);
            result.Add(new ImportEntitySummaryDto(
                g.Key, g.Count(),
                C("CREATE"), C("LINK"), C("MERGE"), C("UNCHANGED"),
                C("CHANGED_IN_OLD"), C("NEEDS_DECISION"), C("REJECT"), C("SKIP"),
                g.Count(r => r.Warnings.Any(w => ImportReasons.SeverityOf(w) == "WARNING")),
                g.Count(r => r.Status == "DONE"),
                g.Count(r => r.Status == "ERROR")));
        }

        return result;
    }

    // One blocker per entity that still has rows waiting for a decision, saying how many and what they are.

    public static List<ImportBlocker> DecisionBlockers(IEnumerable<ImportEntitySummaryDto> entities) =>
        entities.Where(e => e.NeedsDecision > 0)
            .Select(e => new ImportBlocker("DECISIONS_PENDING",
                ImportReasons.Text("DECISIONS_PENDING",
                    ("n", e.NeedsDecision.ToString(CultureInfo.InvariantCulture)), ("what", DecisionWhat(e.Entity, e.NeedsDecision))))).ToList();

    /// <summary>
    /// Any entity not named here, including one not yet in the contract, is worded as parts.
    /// </summary>
    private static string DecisionWhat(string entity, int n) => (entity, n) switch
    {
        ("PARTY",   1) => "customer or supplier",
        ("PARTY",   _) => "customers or suppliers",
        ("VEHICLE", 1) => "car",
        ("VEHICLE", _) => "cars",
        ("SERVICE", 1) => "service",
        ("SERVICE", _) => "services",
        (_,         1) => "part",
        _              => "parts",
    };

    /* The one hash of the plan: every row's settings in holding order, then the settings of the import as a whole. */

    public static string CheckHash(IEnumerable<(string Holding, int Position, string Settings)> rows, string settings)
    {
        // In the holding order of the file, not the order the pass found the rows in.
        var sb = new StringBuilder();
        // Ordinal ordering keeps the hash the same across cultures; rows with the same holding and
        // position keep their input order, so those pairs should be unique.
        foreach (var r in rows.OrderBy(r => r.Holding, StringComparer.Ordinal).ThenBy(r => r.Position))
        {
            sb.Append(r.Holding).Append('#').Append(r.Position).Append('=').Append(r.Settings).Append(';');
        }

        // The bar separates the row part from the import settings, so an empty row list still
        // hashes the settings alone.
        sb.Append('|').Append(settings);
        return ImportRowHash.Hex(sb.ToString());
    }

    public static ImportBlockerDto ToDto(ImportBlocker b) => new(b.Code, b.Message, b.File);
}
