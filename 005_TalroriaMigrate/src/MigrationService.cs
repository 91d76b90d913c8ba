using System.Globalization;
using System.Text.Json.Nodes;
using Talroria.Contracts;

namespace Talroria.Migrate;

/// <summary>
/// The source-independent migration: archive the source, reconcile documents, recreate masters, compare books.
/// A new source = one <see cref="ISourceAdapter"/> implementation; none of this changes.
/// </summary>
public sealed partial class MigrationService
{
    private readonly ConnectionSettings _conn;
    private readonly ILog _log;

    public MigrationService(ConnectionSettings conn, ILog? log = null)
    {
        _conn = conn;
        _log = log ?? NullLog.Instance;
    }

    /// <summary>The selected source system's adapter.</summary>
    public ISourceAdapter Adapter => SourceRegistry.Get(_conn.SourceId);

    /// <summary>
    /// Each call opens a new source session, and the caller disposes it.
    /// </summary>
    private ISourceSession OpenSource() => Adapter.Open(_conn.ToSourceConnection(Adapter));

    public Task<string> TestSourceAsync(CancellationToken ct = default) =>
        Task.Run(() => { using var s = OpenSource(); return s.Describe(); }, ct);

    public async Task<string> TestTalroriaAsync(CancellationToken ct = default)
    {
        using var talroria = _conn.CreateTalroriaClient();
        await talroria.SignInAsync(ct);
        // The gate test: a user without the permission gets 403 here instead of being able to post.
        var summary = await talroria.GetAsync("migration/exceptions/summary", ct);
        // 403 is tested before Ok, so a missing permission gets its own message rather than the
        // generic one.
        if (summary.Status == 403) throw new InvalidOperationException("That Talroria user is not allowed to run a migration. Give it the 'Migration review' permission (accounting.migration).");
        if (!summary.Ok) throw new InvalidOperationException($"Talroria answered, but not as expected (HTTP {summary.Status}). Is this the right server, and is it version 0.1.48 or newer?");
        return $"Signed in to Talroria as {_conn.TalroriaUser}";
    }

    /// <summary>How many documents are waiting in Migration Review (for the number above the Review button).</summary>
    public async Task<QueueSummary> GetQueueSummaryAsync(CancellationToken ct = default)
    {
        using var talroria = _conn.CreateTalroriaClient();
        await talroria.SignInAsync(ct);
        var r = await talroria.GetAsync("migration/exceptions/summary", ct);
        if (!r.Ok) throw new InvalidOperationException($"Talroria could not tell how many documents are waiting (HTTP {r.Status}).");
        var t = r.Body?["totals"];
        return new QueueSummary(I(t, "open"), I(t, "corrected"), I(t, "posted"), I(t, "closedOut"));
        // A missing total, or one that does not parse as an integer, counts as 0.
        static int I(JsonNode? n, string k) => n?[k] is { } v && int.TryParse(v.ToString(), out var x) ? x : 0;
    }

    /// <summary>The Migration Review page on the configured Talroria server.</summary>
    public string ReviewUrl => _conn.EdgeUrl.TrimEnd('/') + "/settings/migration-review";

    /// <summary>What each reason code of the document proof means.</summary>
    public static readonly IReadOnlyDictionary<string, string> ReasonText = new Dictionary<string, string>
    {
        ["ADVANCE_VAT"] = "Talroria posts VAT on an advance receipt (the tax point is the money); Selmetix did not. The customer is credited the advance net of that VAT, which is why the customer side differs by the same amount.",
        ["BALANCING_ENTRY_3900"] = "An Selmetix voucher whose ledger rows do not balance (an opening voucher with one side, or an unbalanced journal) was posted with the missing side on Opening Balance Suspense 3900, as proposed in the queue.",
        ["SELMETIX_LEDGER_DISAGREES"] = "Selmetix's own ledger rows for this document do not agree with the document's total (for example a voucher posted twice); Talroria follows the document.",
        ["CLEARANCE_AMOUNT_DIFFERS"] = "Selmetix's clearance voucher posted a different amount than the cheque it clears; Talroria clears the cheque for its own amount.",
        ["SPLIT_DIFFERENCE"] = "The amount owed by or to the party is identical in both books; Talroria splits the same total between revenue, VAT and discount differently (per-line rounding of tax and discount).",
        ["HEADER_TOTAL_DIFFERS"] = "The invoice header's total differs from what its lines and Selmetix's own ledger agree on; the lines are posted (Talroria works the total out from the lines), so the books equal Selmetix's ledger.",
        ["LINES_VS_LEDGER_SMALL"] = "On a large invoice the lines (which Talroria posts) and Selmetix's own ledger or header differ by a small amount (up to 25.00): per-line rounding of tax and discount across many lines, or a small header edit.",
        ["VAT_LINE_ROUNDING"] = "Talroria works VAT out per line from the taxable value and rounds each line; Selmetix rounded differently (a few fils).",
        ["ROUNDING_WITHIN_1_00"] = "A difference of less than 1.00 on a document, from Talroria's per-line rounding of tax and discount.",
        ["CLEARANCE_BANK_SIDE"] = "The bank account of a cleared cheque differs from the one Selmetix debited or credited.",
        ["TALRORIA_ONLY_ACCOUNT"] = "Talroria posts this to an account Selmetix has no ledger for.",
        ["POSTED_FROM_QUEUE"] = "This document waited in Migration Review and was posted from the accepted correction; Selmetix's ledger rows for it differ from the document for the reason shown in the queue (its reason code is in the Exception list, status POSTED).",
        ["POSTED_FROM_QUEUE_REVIEW"] = "REVIEW: this document waited in Migration Review because its total disagreed with its lines, and was posted from the LINES although the source's own ledger agrees with the document's total. The customer or supplier balance and the VAT differ from the source's books by the amount shown: the accountant must confirm which figure is right (or reverse the posting).",
        ["UNEXPLAINED"] = "No rule explains this difference: a person must look.",
    };

    /// <summary>The default overshoot an allocation may have over the outstanding amount and still count as rounding.</summary>
    public const decimal AllocationTolerance = 1.00m;

    // ============================================================
    // ARCHIVE: the whole source database into Talroria, unmapped.
    // ============================================================

    /// <summary>
    /// Copies every row of every non-empty source table into the archive: as JSON with the source's own column
    /// names, so nothing is lost and nothing needs a Talroria field yet. Password columns are removed; rows are
    /// sent in batches of 1000.
    /// </summary>
    public async Task<ArchiveResult> ArchiveAsync(IProgress<ProgressInfo>? progress = null, CancellationToken ct = default)
    {
        using var session = OpenSource();
        var system = Adapter.Descriptor.Id;
        using var talroria = _conn.CreateTalroriaClient();
        await talroria.SignInAsync(ct);

        // Empty tables are not archived. The audit still lists them, as EMPTY.
        var tables = session.Archive.Tables()
            .Where(t => t.Rows > 0).Select(t => (t.Name, t.Rows)).ToList();
        var results = new List<(string Name, long Rows, long Stored)>();
        long done = 0, stored = 0;
        var all = tables.Sum(t => t.Rows);

        foreach (var (table, rows) in tables)
        {
            ct.ThrowIfCancellationRequested();
            long tStored = 0;
            var batch = new List<object>();
            // A row is keyed by a hash of its content. Two identical rows are both real source rows, so they are not
            // dropped: each gets a running number after the hash ("-0", "-1", ...) and both arrive.
            var dup = new Dictionary<string, int>(StringComparer.Ordinal);

            async Task Send()
            {
                if (batch.Count == 0) return;
                var r = await talroria.PostAsync("migration/archive/ingest", new { sourceSystem = system, sourceTable = table, rows = batch.ToArray() }, ct);
                if (!r.Ok) throw new InvalidOperationException($"The archive refused rows of {table}: {r.Message}");
                // "stored" is what the archive reports per batch. A missing field counts as 0, so
                // the log's "new" figure can be lower than the row count.
                tStored += r.Body?["stored"]?.GetValue<int>() ?? 0;
                batch.Clear();
            }

            foreach (var r in await Task.Run(() => session.Archive.Rows(table).ToList(), ct))
            {
                var body = new JsonObject();
                var text = new System.Text.StringBuilder();
                foreach (var (col, v) in r)
                {
                    // A null password stays null and any other becomes "[removed]", so the archive
                    // still shows whether one was set.
                    if (session.Archive.IsSecret(col)) { body[col] = v is null ? null : "[removed]"; continue; }
                    body[col] = ToNode(v);
                    // The length is checked before each append, so the search text can pass 3800
                    // by the length of one value. Binary values and nulls never go into it.
                    if (v is not null and not byte[] && text.Length < 3800) text.Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append(' ');
                }
                // The id hashes the row after password columns are replaced, so two rows that
                // differ only in a password share a hash. They still both arrive through the
                // running number.
                var n = Hashing.Hash(body.ToJsonString()).Substring(0, 16);
                // The id depends only on the row's content and on the order of duplicates within
                // the table, so the same source rows give the same ids on every run. The counter
                // restarts for each table.
                var seen = dup.GetValueOrDefault(n); dup[n] = seen + 1;
                batch.Add(new { key = n + "-" + seen.ToString(CultureInfo.InvariantCulture), payload = body, text = text.ToString() });
                done++;
                // Progress is only reported after a full batch of 1000. A table with fewer rows
                // reports none until the next table's first full batch.
                if (batch.Count >= 1000)
                {
                    await Send();
                    // The counts are capped at int.MaxValue because ProgressInfo takes ints.
                    progress?.Report(new ProgressInfo("Archive " + table, (int)Math.Min(done, int.MaxValue), (int)Math.Min(all, int.MaxValue), 0, 0, 0, 0));
                }
            }
            await Send();
            stored += tStored;
            _log.Info($"  archived {table,-34}{rows,10:N0} rows ({tStored:N0} new)");
            results.Add((table, rows, tStored));
        }
        return new ArchiveResult(results, all, stored);
    }

    /// <summary>
    /// The count proof for the whole source database. The Tables sheet lists every source table with its
    /// row count, what it becomes in Talroria, how many of its rows are live, waiting in review or skipped, and how
    /// many are in the Legacy Archive; a table is accounted for when every row is in the archive. The Columns
    /// sheet lists every column and where it goes; the Unaccounted sheet lists the tables that do not balance.
    /// Computed from the source and from Talroria live.
    /// </summary>
    public async Task<AuditResult> AuditAsync(CancellationToken ct = default)
    {
        using var session = OpenSource();
        var arc = session.Archive;
        var sourceName = Adapter.Descriptor.DisplayName;
        using var talroria = _conn.CreateTalroriaClient();
        await talroria.SignInAsync(ct);

        var tables = arc.Tables().Select(t => (t.Name, t.Rows)).ToList();
        var cols = arc.Columns();

        var res = await talroria.GetAsync("migration/map/summary?sourceSystem=" + Uri.EscapeDataString(Adapter.Descriptor.Id), ct);
        var map = new Dictionary<string, Dictionary<string, int>>();
        foreach (var n in res.Body as JsonArray ?? [])
        {
            var t = S(n!["sourceTable"]);
            if (!map.TryGetValue(t, out var m)) map[t] = m = [];
            m[S(n["status"])] = (int)D(n["count"]);
        }
        var arch = new Dictionary<string, int>();
        foreach (var n in (await talroria.GetAsync("migration/archive/tables", ct)).Body as JsonArray ?? [])
            arch[S(n!["table"])] = (int)D(n["rows"]);

        var sheet = new Sheet("Tables", [sourceName + " table", "Columns", "Rows in " + sourceName, "Becomes in Talroria", "Live: created or adopted", "Live: waiting in review", "Live: skipped", "In Legacy Archive", "Unaccounted rows", "Status"]);
        int bad = 0, with = 0;
        foreach (var (table, rows) in tables)
        {
            var c = cols.Count(x => x.Table == table);
            var destination = arc.DestinationOf(table);
            string? dest = destination.Destination, adopter = destination.MapTable, parent = destination.ParentTable;
            var m1 = adopter == null ? new Dictionary<string, int>() : map.GetValueOrDefault(adopter) ?? new Dictionary<string, int>();
            // An adopted record is written to the map as UNCHANGED, so it counts as live together
            // with the created ones.
            int ok = m1.GetValueOrDefault("CREATED") + m1.GetValueOrDefault("UNCHANGED");
            int review = m1.GetValueOrDefault("REJECTED");
            int skip = m1.GetValueOrDefault("SKIPPED");
            int a = arch.GetValueOrDefault(table);
            string becomes = dest ?? (parent != null ? "Lines of " + parent + " documents (replayed with them) and the archive" : rows == 0 ? "(empty)" : "Legacy Archive only (no live Talroria record)");
            long unacct = 0; string status;
            if (rows == 0) { status = "EMPTY"; }
            else
            {
                with++;
                // Unaccounted is the source count minus the archive count. It is negative when the
                // archive holds more rows than the source has now, and any nonzero value marks the
                // table UNACCOUNTED.
                unacct = rows - a;
                status = unacct == 0 ? "ACCOUNTED" : "UNACCOUNTED";
                if (unacct != 0) bad++;
            }
            // Tables with no map table show blanks rather than zeros in the three live columns,
            // which keeps "nothing mapped" apart from "mapped, none".
            sheet.Add(table, c, rows, becomes, adopter == null ? "" : (object)ok, adopter == null ? "" : (object)review, adopter == null ? "" : (object)skip, a, unacct, status);
        }
        var cs = new Sheet("Columns", [sourceName + " table", "Column", "Type", "Nullable", "Destination"]);
        foreach (var c in cols) cs.Add(c.Table, c.Column, c.Type, c.Nullable ? "yes" : "no",
            arc.IsSecret(c.Column) ? "NOT COPIED: a password (removed in the archive)" :
            arc.DestinationOf(c.Table).MapTable != null ? "Live Talroria record where Talroria has a field for it; always in the Legacy Archive" :
            arc.DestinationOf(c.Table).ParentTable != null ? "Document line (Talroria computes totals) and the Legacy Archive" : "Legacy Archive");
        var un = new Sheet("Unaccounted", [sourceName + " table", "Rows in", "In archive", "Missing"]);
        foreach (var t in tables.Where(t => t.Rows > 0 && t.Rows - arch.GetValueOrDefault(t.Name) != 0))
            un.Add(t.Name, t.Rows, arch.GetValueOrDefault(t.Name), t.Rows - arch.GetValueOrDefault(t.Name));
        return new AuditResult([sheet, cs, un], tables.Count, with, bad);
    }

    /// <summary>
    /// The same json a Talroria API body gets: types are kept (a number stays a number, a date keeps its
    /// clock, blank text stays blank so a missing value and an empty value are different questions).
    /// </summary>
    private static JsonNode? ToNode(object? v) => v switch
    {
        null => null,
        string s => JsonValue.Create(s),
        bool b => JsonValue.Create(b),
        DateTime d => JsonValue.Create(d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
        decimal d => JsonValue.Create(d),
        double d => JsonValue.Create(d),
        float f => JsonValue.Create((double)f),
        long l => JsonValue.Create(l),
        int i => JsonValue.Create(i),
        short s => JsonValue.Create((int)s),
        byte b => JsonValue.Create((int)b),
        byte[] bytes => JsonValue.Create("[binary " + bytes.Length.ToString(CultureInfo.InvariantCulture) + " bytes]"),
        Guid g => JsonValue.Create(g.ToString()),
        _ => JsonValue.Create(Convert.ToString(v, CultureInfo.InvariantCulture)),
    };

    /// <summary>
    /// Inspect the source (read-only): the table row counts, the ledger date range, the data-quality scan.
    /// </summary>
    public Task<InspectResult> InspectAsync(CancellationToken ct = default) =>
        Task.Run(() => { using var s = OpenSource(); return s.Inspect(ct); }, ct);

    public static IEnumerable<string> DescribeInspect(InspectResult i)
    {
        yield return "Source database: " + i.Database + " (read-only)";
        yield return $"Company: {i.CompanyName}  TRN {i.CompanyTrn}  books begin {i.BooksBegin:yyyy-MM-dd}";
        yield return "Table row counts:";
        foreach (var (k, v) in i.Counts) yield return $"  {k,-30}{v,10:N0}";
        yield return $"Ledger date range (sane rows): {i.FirstDate:yyyy-MM-dd} to {i.LastDate:yyyy-MM-dd}";
        yield return "Data-quality scan:";
        foreach (var f in i.Findings) yield return "  [" + f.Code + "] " + f.Text;
    }

    public Task<CleanReportResult> CleanReportAsync(DateTime? fromDate = null, DateTime? toDate = null, CancellationToken ct = default) =>
        Task.Run(() => { using var s = OpenSource(); return s.CleanReport(fromDate, toDate, ct) ?? throw new InvalidOperationException(Adapter.Descriptor.DisplayName + " has no cleaning report: see its capability list."); }, ct);

    // ============================================================
    // MASTER RECORDS
    // ============================================================

    private static JsonArray? AsArray(JsonNode? n, params string[] keys)
    {
        if (n is JsonArray a) return a;
        // The answer may be a bare array or an object holding one under any of the given keys. The
        // first key that holds an array wins.
        if (n is JsonObject o) foreach (var k in keys) if (o[k] is JsonArray aa) return aa;
        return null;
    }

    private static async Task<Dictionary<string, Guid>> ExistingAsync(TalroriaClient talroria, string path, string[] keys, string codeProp, CancellationToken ct)
    {
        var r = await talroria.GetAsync(path, ct);
        // Codes match without regard to case. A failed request gives an empty map, so nothing is
        // adopted and every record is posted. Entries with no code or no parsable id are left out.
        var map = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        if (!r.Ok) return map;
        foreach (var n in AsArray(r.Body, keys) ?? [])
        {
            var code = n?[codeProp]?.GetValue<string>();
            if (code is null) continue;
            if (Guid.TryParse(n?["id"]?.GetValue<string>(), out var id)) map[code] = id;
        }
        return map;
    }

    private sealed class MasterStats
    {
        public int Source, Created, Adopted, Unchanged, ChangedInSource, Rejected;
        public readonly List<string> Notes = [];
    }

    private static string Line(string label, MasterStats s) =>
        $"  {label,-14} source {s.Source,6:N0}  created {s.Created,6:N0}  adopted {s.Adopted,4:N0}  unchanged {s.Unchanged,6:N0}  changed-in-source {s.ChangedInSource,4:N0}  rejected {s.Rejected,4:N0}";

    /// <summary>
    /// Creates each master record in Talroria. A record the migration map already holds is left alone (a change in
    /// the source since then is only reported); a record whose code Talroria already has is adopted. On a dry run
    /// nothing is written.
    /// </summary>
    private static async Task<MasterStats> EnsureAsync(TalroriaClient? talroria, bool dry, string table, string entityType, IReadOnlyList<MasterRecord> items, Dictionary<string, Guid> existing, string batch, Sheet problems, CancellationToken ct, string sourceSystem, string sourceName, bool retryWithoutTrn = false, bool adoptOnConflict = false)
    {
        var st = new MasterStats { Source = items.Count };
        // Without a client (dry run) every item looks unmapped, so the counts come from code
        // matches and would-be creates.
        var map = talroria == null ? new Dictionary<string, MapEntry>() : await talroria.LookupAsync(table, items.Select(i => i.SourceId), ct);
        var pending = new List<MapWrite>();
        foreach (var it in items)
        {
            ct.ThrowIfCancellationRequested();
            // Only a CREATED or UNCHANGED entry of the same entity type counts as done. A REJECTED
            // entry, or one of another type, goes through adoption or creation again.
            if (map.TryGetValue(it.SourceId, out var m) && (m.Status is "CREATED" or "UNCHANGED") && m.EntityType == entityType)
            {
                if (m.ContentHash == it.Hash) st.Unchanged++;
                else
                {
                    st.ChangedInSource++;
                    problems.Add(entityType, it.SourceId, it.Name, "Changed in " + sourceName + " since it was migrated; Talroria's copy was not touched.", "Reported only (masters are never overwritten).");
                }
            }
            else if (existing.TryGetValue(it.Code, out var found))
            {
                st.Adopted++;
                pending.Add(new MapWrite(table, it.SourceId, entityType, found, "UNCHANGED", it.Hash, "already in Talroria - adopted"));
            }
            else if (dry || talroria == null) st.Created++;
            else
            {
                var res = await talroria.PostAsync(it.Path, it.Payload, ct);
                string? note = null;
                // The TRN-free retry runs only when it is allowed, a fallback payload exists and
                // the refusal message mentions "trn". Any other refusal goes straight to the
                // branches below.
                if (!res.Ok && retryWithoutTrn && it.Fallback != null && res.Message.Contains("trn", StringComparison.OrdinalIgnoreCase))
                {
                    note = "TRN refused (" + res.Message + "); created without a TRN";
                    problems.Add(entityType, it.SourceId, it.Name, note, "Created without TRN: the accountant must supply a valid one.");
                    res = await talroria.PostAsync(it.Path, it.Fallback(), ct);
                    // A queue item is raised only when the retry succeeded and a TRN was actually
                    // dropped. It lets the accountant supply the TRN later.
                    if (res.Ok && it.Trn != null)
                        await talroria.IntakeAsync(new
                        {
                            sourceSystem, sourceTable = table, sourceId = it.SourceId, docType = "PARTY", sourceNumber = it.Code, partyName = it.Name,
                            reasonCode = "PARTY_TRN_DUPLICATE",
                            reasonText = $"{it.Name} ({it.Code}) was created without its TRN {it.Trn}. Talroria said: " + note.Replace("TRN refused (", "").TrimEnd(')'),
                            original = new { entityType = "PARTY", code = it.Code, kind = it.Kind, trn = it.Trn, name = it.Name, note },
                            batchRef = batch,
                        }, ct);
                }
                if (res.Ok)
                {
                    st.Created++;
                    var newId = res.Body?["id"]?.GetValue<string>();
                    // The new id is added to the existing codes, so a later source row with the
                    // same code is adopted instead of posted a second time.
                    if (Guid.TryParse(newId, out var created)) existing[it.Code] = created;
                    pending.Add(new MapWrite(table, it.SourceId, entityType, Guid.TryParse(newId, out var mapped) ? mapped : null, "CREATED", it.Hash, note));
                }
                else if (adoptOnConflict && res.Status is 409 or 422)
                {
                    st.Adopted++;
                    pending.Add(new MapWrite(table, it.SourceId, entityType, null, "UNCHANGED", it.Hash, "already in Talroria (" + res.Message + ")"));
                }
                else
                {
                    st.Rejected++;
                    problems.Add(entityType, it.SourceId, it.Name, res.Message, "REJECTED (not created). Fix in " + sourceName + " or create by hand.");
                    pending.Add(new MapWrite(table, it.SourceId, entityType, null, "REJECTED", it.Hash, res.Message));
                }
                // The map is flushed every 100 entries, but only after a create attempt. Adopted
                // entries wait until the next create or the flush at the end.
                if (pending.Count >= 100)
                {
                    await talroria.WriteMapAsync(pending, batch, ct);
                    pending.Clear();
                }
            }
        }
        // On a dry run pending adoptions are dropped and the map is never written. The counts
        // still say what a real run would do.
        if (talroria != null && !dry && pending.Count > 0) await talroria.WriteMapAsync(pending, batch, ct);
        else if (talroria != null && dry) pending.Clear();
        return st;
    }

    /// <summary>
    /// Closes the fiscal years that end on or before <paramref name="closeThrough"/> and marks the given VAT
    /// periods filed (blank lines and lines starting with '#' are ignored). A dry run only lists what it would do.
    /// </summary>
    public async Task<PeriodsResult> ClosePeriodsAsync(DateTime? closeThrough, IEnumerable<string>? filedPeriods, bool dryRun, CancellationToken ct = default)
    {
        var lines = new List<string>();
        void Say(string s) { lines.Add(s); _log.Info(s); }
        int years = 0, filed = 0;
        using var talroria = _conn.CreateTalroriaClient();
        await talroria.SignInAsync(ct);

        if (closeThrough != null)
        {
            var through = closeThrough.Value;
            var settings = await talroria.GetAsync("settings/masters", ct);
            if (!settings.Ok) throw new InvalidOperationException("Talroria could not list the fiscal years: " + settings.Message);
            var fy = settings.Body?["fiscalYears"] as JsonArray ?? [];
            // Years go in order of their start text. A year closes only if it ends on or before
            // the given date and is still open.
            foreach (var f in fy.OrderBy(n => S(n!["starts"])))
            {
                // The end date must parse with the invariant culture; an unparsable one throws and
                // stops the loop.
                var ends = DateTime.Parse(S(f!["ends"]), CultureInfo.InvariantCulture).Date; if (ends > through.Date) continue;
                if (f!["isClosed"]?.GetValue<bool>() ?? false) continue;
                Say($"Fiscal year {S(f["name"])} ({S(f["starts"])} to {S(f["ends"])}): {(dryRun ? "would be closed" : "closing")}");
                if (dryRun) continue;
                // The PUT sends the year's name and dates back unchanged, with isClosed set to
                // true.
                var r = await talroria.PutAsync("settings/fiscal-years/" + S(f["id"]), new { name = S(f["name"]), starts = S(f["starts"]), ends = S(f["ends"]), isClosed = true }, ct);
                // A failure is reported and the loop goes on, so one refused year does not stop
                // later ones.
                if (r.Ok) years++; else Say("  could not close it: " + r.Message);
            }
        }
        if (filedPeriods != null)
        {
            foreach (var period in filedPeriods.Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith('#')))
            {
                Say("VAT period " + period + ": " + (dryRun ? "would be marked filed" : "marking filed"));
                if (dryRun) continue;
                var r = await talroria.PostAsync("vat/file", new { period }, ct);
                if (r.Ok) filed++; else Say("  could not mark it filed: " + r.Message);
            }
        }
        // An empty list of periods is not "nothing to do"; only two nulls give this message.
        if (closeThrough == null && filedPeriods == null) Say("Nothing to do: give a date to close fiscal years through, and/or the VAT periods the accountant says were filed.");
        return new PeriodsResult(lines, years, filed);
    }

    // ============================================================
    // RECONCILE: old (source system) ledger <-> Talroria ledger, by source document (never a single fils hidden by an account total)
    // ============================================================

    private static decimal D(JsonNode? n) =>
        n != null && decimal.TryParse(n.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;

    private static string S(JsonNode? n) => n?.ToString() ?? "";

    /// <summary>The Migration Review item for one evaluated document.</summary>
    internal static object ExceptionItem(string sourceSystem, ReplayEval e, string batch, string? idempotencyKey = null, string? reasonOverride = null, string? textOverride = null) => new
    {
        sourceSystem, e.SourceTable, sourceId = e.SourceId, docType = e.TalroriaDocType,
        sourceDate = e.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), sourceNumber = e.Number, partyName = e.PartyName, amount = e.Amount,
        reasonCode = reasonOverride ?? e.PrimaryCode, reasonText = textOverride ?? string.Join(" ", e.Issues.Select(i => i.Text)),
        original = new { type = e.Type, request = e.Request, issues = e.Issues.Select(i => new { code = i.Code, message = i.Text }), notes = e.Notes, source = e.Source, followUp = e.FollowUp,
            actionPath = e.ActionPath is null ? null : new { path = e.ActionPath, body = e.ActionBody } },
        proposed = e.Proposed is null ? null : new { note = e.ProposedNote, request = e.Proposed },
        batchRef = batch, idempotencyKey,
    };

    /// <summary>The receivable and payable account codes of Talroria's chart, and the payment modes Talroria knows.</summary>
    private static async Task<(string Receivable, string Payable, HashSet<string> PaymentModes)> TalroriaCodesAsync(TalroriaClient talroria, CancellationToken ct)
    {
        // 1200 and 2100 are used when the chart cannot be read or has no such type. If several
        // accounts share a type, the last one listed wins.
        var receivable = "1200"; var payable = "2100";
        var chart = await talroria.GetAsync("accounts", ct);
        if (chart.Ok && AsArray(chart.Body, "items") is { } accounts)
            foreach (var n in accounts)
            {
                var type = n?["accountType"]?.GetValue<string>(); var code = n?["code"]?.GetValue<string>();
                if (code is null) continue;
                if (string.Equals(type, "Receivable", StringComparison.OrdinalIgnoreCase)) receivable = code;
                else if (string.Equals(type, "Payable", StringComparison.OrdinalIgnoreCase)) payable = code;
            }
        var modes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pm = await talroria.GetAsync("payment-modes", ct);
        if (pm.Ok && AsArray(pm.Body, "items", "modes") is { } list)
            foreach (var n in list)
                { var code = n?["code"]?.GetValue<string>(); if (code is not null) modes.Add(code); }
        return (receivable, payable, modes);
    }

    /// <summary>
    /// Compares the two books at the same granularity the migration moves (the document). Per document: the rows the source system's
    /// ledger holds for it (Dr - Cr) against what Talroria posted for the same source document (Dr - Cr). Each difference is explained by a
    /// written reason or is a problem. Read-only over both books.
    /// </summary>
    public async Task<ReconcileResult> ReconcileAsync(DateTime? fromDate = null, DateTime? toDate = null, CancellationToken ct = default)
    {
        using var session = OpenSource();
        var proofSource = await Task.Run(() => session.ReadProof(fromDate, toDate), ct);
        var sourceName = Adapter.Descriptor.DisplayName;
        using var talroria = _conn.CreateTalroriaClient();
        await talroria.SignInAsync(ct);

        var docs = proofSource.Documents.Select(d => new SourceDoc(d.Type, d.Table, d.Id, d.Number, d.Date, d.Total, d.Cancelled, d.Lines)).ToList();
        var ledgerCat = proofSource.Ledgers;

        // Each source document's outcome as the migration map records it (an adopted row counts as created).
        var status = new Dictionary<(string Table, string Id), string>();
        foreach (var g in docs.GroupBy(d => d.Table))
        {
            var map = await talroria.LookupAsync(g.Key, g.Select(d => d.Id), ct);
            // An adopted row (UNCHANGED) counts as CREATED, so the proof treats it as replayed. A
            // document the map does not know is NOT_RUN.
            foreach (var d in g) status[(d.Table, d.Id)] = map.TryGetValue(d.Id, out var m) ? (m.Status == "UNCHANGED" ? "CREATED" : m.Status) : "NOT_RUN";
        }
        // Opening documents are asked for as "JV", the type Talroria holds them under. The
        // adapter's own Talroria types are always included.
        var typeCodes = string.Join(",", proofSource.TalroriaDocTypes.Concat(docs.Select(d => d.Type == proofSource.OpeningType ? "JV" : d.Type)).Distinct());
        var talroriaSide = await talroria.GetAsync("migration/reconcile/talroria?types=" + typeCodes
            + (fromDate is { } fd ? "&from=" + fd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "")
            + (toDate is { } td ? "&to=" + td.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : ""), ct);
        if (!talroriaSide.Ok) throw new InvalidOperationException("Talroria could not give its side of the comparison: " + talroriaSide.Message);
        var talroriaByMonth = (talroriaSide.Body!["byMonth"] as JsonArray ?? new JsonArray()).Select(n => n!).ToList();
        // Party and account codes must be unique in Talroria's answer; ToDictionary throws on a
        // duplicate code.
        var talroriaByParty = (talroriaSide.Body["byParty"] as JsonArray ?? new JsonArray()).ToDictionary(n => S(n!["code"]), n => n!);
        var talroriaByAccount = (talroriaSide.Body["byAccount"] as JsonArray ?? new JsonArray()).ToDictionary(n => S(n!["code"]), n => n!);
        var trial = talroriaSide.Body["totals"];

        // ---- old (source system) documents by month, against Talroria's, so nothing is partial without saying why ----
        var sheet = new Sheet("ByMonth", ["Type", "Month", sourceName + " documents", sourceName + " total", "Replayed", "Replayed total (" + sourceName + ")", "Waiting in review", "Waiting total", "Skipped", "Not run", "Talroria documents", "Talroria total", "Explanation"]);
        var summary = new Sheet("Summary", ["Document type", "In " + sourceName, "Replayed into Talroria", "Waiting in Migration Review", "Skipped", "Not replayed yet", "Talroria documents", sourceName + " total", "Replayed total (" + sourceName + ")", "Waiting total"]);
        var names = proofSource.TypeNames.ToDictionary(k => k.Key, k => k.Value);
        var headline = new List<(string, int, decimal)>();
        foreach (var type in proofSource.TypeNames.Select(k => k.Key))
        {
            // Types with no documents are left out. The month rows take the table of the first
            // document, so one source type is read from one table.
            var all = docs.Where(d => d.Type == type).ToList(); if (all.Count == 0) continue;
            var table = all[0].Table;
            var talroriaRows = talroriaByMonth.Where(m => S(m["sourceTable"]) == table).ToList();
            foreach (var g in all.GroupBy(d => d.Date?.ToString("yyyy-MM", CultureInfo.InvariantCulture) ?? "(no date)").OrderBy(g => g.Key))
            {
                var live = g.Where(d => !d.Cancelled).ToList();
                var replayed = live.Where(d => Status(d) == "CREATED").ToList();
                var waiting = live.Where(d => Status(d) == "REJECTED").ToList();
                // Skipped counts the cancelled documents as well, from the whole month group,
                // while the other columns count live documents only.
                var skip = g.Count(d => Status(d) == "SKIPPED" || d.Cancelled);
                var missing = live.Count(d => Status(d) == "NOT_RUN");
                var talroriaMonth = talroriaRows.Where(m => S(m["month"]) == g.Key).ToList();
                int talroriaCount = talroriaMonth.Sum(m => (int)D(m["count"])); decimal talroriaTotal = talroriaMonth.Sum(m => D(m["total"]));
                // The explanation compares Talroria's count with the replayed count only. A
                // bill-discount journal makes Talroria's count larger without anything being
                // wrong.
                sheet.Add(names[type], g.Key, live.Count, live.Sum(d => d.Total), replayed.Count, replayed.Sum(d => d.Total), waiting.Count, waiting.Sum(d => d.Total), skip, missing, talroriaCount, talroriaTotal,
                    talroriaCount == replayed.Count ? (waiting.Count + missing > 0 ? "Every replayed document is in Talroria; the rest are waiting or not run." : "Every document is in Talroria.") : $"Talroria holds {talroriaCount} documents for {replayed.Count} replayed from {sourceName}: check (a bill-discount journal counts as its own document).");
            }
            var final = all.Where(d => !d.Cancelled).ToList();
            var srcReplayed = final.Where(d => Status(d) == "CREATED").ToList();
            var srcQueued = final.Where(d => Status(d) == "REJECTED").ToList();
            summary.Add(names[type], final.Count, srcReplayed.Count, srcQueued.Count,
                all.Count(d => Status(d) == "SKIPPED" || d.Cancelled), final.Count(d => Status(d) == "NOT_RUN"),
                talroriaRows.Sum(m => (int)D(m["count"])), final.Sum(d => d.Total), srcReplayed.Sum(d => d.Total), srcQueued.Sum(d => d.Total));
            headline.Add((names[type] + ": replayed", srcReplayed.Count, srcReplayed.Sum(d => d.Total)));
        }

        // ---- by ledger: source system's ledger rows Dr - Cr against the Talroria account ----
        var net = new Dictionary<string, Bucket>();
        foreach (var d in docs)
        {
            // A cancelled document that was never run counts as skipped, the same rule Outcome
            // applies for the certificate.
            var s = Status(d); if (d.Cancelled && s == "NOT_RUN") s = "SKIPPED";
            foreach (var l in d.Gl)
            {
                if (!net.TryGetValue(l.LedgerKey, out var b)) net[l.LedgerKey] = b = new Bucket();
                decimal sd = l.Debit - l.Credit;
                switch (s) { case "CREATED": b.Replayed += sd; break; case "REJECTED": b.Queued += sd; break; case "SKIPPED": b.Skipped += sd; break; default: b.NotRun += sd; break; }
            }
        }
        var ledgers = new Sheet("Ledgers", [sourceName + " ledger", "Talroria account", sourceName + ": replayed (Dr-Cr)", "Waiting in review", "Skipped / not run", "Talroria (Dr-Cr)", "Talroria minus " + sourceName + " (replayed)", "Explanation"]);
        decimal vatSrc = 0, vatQueued = 0;   // VAT input and output are two ledgers in Talroria (1400 and 2200); the proof reads them as one.
        // Numeric ledger keys sort by value ("9" before "10"). Any key that is not a plain number
        // goes after them, in ordinal order.
        foreach (var (k, b) in net.OrderBy(x => long.TryParse(x.Key, NumberStyles.None, CultureInfo.InvariantCulture, out var nn) ? nn : long.MaxValue).ThenBy(x => x.Key, StringComparer.Ordinal))
        {
            // A ledger key with rows but no catalogue entry gets Talroria 0, so the whole replayed
            // amount shows as its difference.
            if (!ledgerCat.TryGetValue(k, out var lg)) { ledgers.Add("ledger " + k + " (deleted in " + sourceName + ")", "", b.Replayed, b.Queued, b.Skipped + b.NotRun, 0m, -b.Replayed, "The ledger no longer exists in " + sourceName + ": its vouchers wait in review (LEDGER_MISSING)."); continue; }
            if (lg.Role is LedgerRole.Customer or LedgerRole.Supplier) continue;   // each party ledger is on the Customers or Suppliers sheet
            if (lg.Role == LedgerRole.TaxControl) { vatSrc += b.Replayed; vatQueued += b.Queued; continue; }
            string code = lg.TalroriaCode; decimal talroriaNet = talroriaByAccount.TryGetValue(code, out var an) ? D(an["debit"]) - D(an["credit"]) : 0;
            // A PDC ledger is compared against its Talroria account plus the PDC sub-account 1210
            // or 2110, and the code column names both.
            string? sub = lg.Role == LedgerRole.PdcReceivable ? "1210" : lg.Role == LedgerRole.PdcPayable ? "2110" : null;
            if (sub != null && talroriaByAccount.TryGetValue(sub, out var subn)) { talroriaNet += D(subn["debit"]) - D(subn["credit"]); code += " + " + sub; }
            decimal dif = talroriaNet - b.Replayed;
            ledgers.Add(lg.Name, code, b.Replayed, b.Queued, b.Skipped + b.NotRun, talroriaNet, dif, Math.Abs(dif) < 0.01m ? "Matches." : $"Differs by {dif:N2}: see the review queue and the VAT note.");
        }
        // VAT is placed here once, as input plus output together.
        decimal talroriaVat = (talroriaByAccount.TryGetValue("1400", out var vi) ? D(vi["debit"]) - D(vi["credit"]) : 0) + (talroriaByAccount.TryGetValue("2200", out var vo) ? D(vo["debit"]) - D(vo["credit"]) : 0);
        // The source's tax-control ledgers are summed into one line against 1400 plus 2200,
        // because the two books split VAT differently.
        ledgers.Add(proofSource.VatLedgersLabel, "1400 VAT Input + 2200 VAT Output", vatSrc, vatQueued, 0m, talroriaVat, talroriaVat - vatSrc, sourceName + " may keep input and output VAT in one ledger; Talroria splits invoices into VAT Input and VAT Output and puts every journal on a VAT ledger (payments, settlements) against VAT Output. Talroria works VAT out per line from the taxable value (its own rounding rule), so a few fils differ.");

        var customers = Sub("Customers", LedgerRole.Customer);
        var suppliers = Sub("Suppliers", LedgerRole.Supplier);
        var talroriaAccounts = new Sheet("Talroria accounts", ["Code", "Name", "Type", "Debit", "Credit", "Net (Dr-Cr)"]);
        foreach (var a in talroriaByAccount.Values) talroriaAccounts.Add(S(a["code"]), S(a["name"]), S(a["accountType"]), D(a["debit"]), D(a["credit"]), D(a["debit"]) - D(a["credit"]));
        var by = await talroria.GetAsync("migration/exceptions/summary", ct);
        var ex = new Sheet("Exceptions", ["Reason", "Document", "Status", "Count", "Amount"]);
        foreach (var n in by.Body?["byReason"] as JsonArray ?? [])
            ex.Add(S(n!["reasonCode"]), S(n["docType"]), S(n["status"]), (int)D(n["count"]), D(n["amount"]));

        // Which queued documents were posted from an accepted correction (POSTED or CORRECTED): the one case where Talroria's
        // lines may legitimately differ from the source system's ledger rows.
        var fixedFromQueue = new Dictionary<(string Table, string Id), string>();                      // (table,id) -> the original reason code
        var exList = new Sheet("Exception list", ["Type", "Number", "Date", "Party", "Amount", "Reason", "Status", "Detail", "Posted document"]);
        for (int page = 1; ; page++)
        {
            var exr = await talroria.GetAsync($"migration/exceptions?size=500&page={page}", ct);
            if (exr.Body?["items"] is not JsonArray rows || rows.Count == 0) break;
            foreach (var n in rows)
            {
                var st = S(n!["status"]);
                // Only POSTED or CORRECTED items that carry a source id can be matched to a
                // document. The map keeps their original reason so the proof can tell
                // TOTAL_MISMATCH from the others.
                if ((st == "POSTED" || st == "CORRECTED") && !string.IsNullOrEmpty(S(n["sourceId"])))
                    fixedFromQueue[(S(n["sourceTable"]), S(n["sourceId"]))] = S(n["reasonCode"]);
            }
            foreach (var n in rows)
                exList.Add(S(n!["docType"]), S(n["sourceNumber"]), S(n["sourceDate"]), S(n["partyName"]), D(n["amount"]), S(n["reasonCode"]), S(n["status"]), S(n["reasonText"]), S(n["postedDocId"]));
            if (page * 500 >= (int)D(exr.Body!["total"])) break;
        }

        var proof = await ProofAsync(talroria, docs, Status, ledgerCat, fixedFromQueue, ct);
        var cert = new Sheet("Migration certificate", ["Section", "Item", sourceName + " (old)", "Talroria (new)", "Difference", "Status / reason"]);
        var bal = D(trial?["debit"]) - D(trial?["credit"]);
        // The books count as balanced when debit minus credit is under 0.005 in absolute value.
        cert.Add("1. Books balance", "Trial balance of everything replayed (debit minus credit)", 0m, bal, bal, Math.Abs(bal) < 0.005m ? "OK" : "NOT ZERO");
        int badRows = 0;
        foreach (var g in docs.GroupBy(d => d.Type))
        {
            var n = g.Count(); var c = g.Count(d => Outcome(d) == "CREATED"); var q = g.Count(d => Outcome(d) == "REJECTED"); var o = g.Count(d => Outcome(d) == "SKIPPED"); var m = g.Count(d => Outcome(d) == "NOT_RUN");
            // A map status outside the four outcomes drops out of every count and makes c+q+o+m
            // fall short of n. Any NOT_RUN also fails the row, so sign-off needs every row
            // replayed, queued or skipped.
            bool ok = c + q + o + m == n && m == 0; if (!ok) badRows++;
            cert.Add("2. One outcome per source row", names.GetValueOrDefault(g.Key, g.Key) + $" (created {c:N0}, waiting in review {q:N0}, skipped {o:N0}, not run {m:N0})", n, c + q + o, n - (c + q + o), ok ? "OK: every row has exactly one outcome" : "NOT ALL ROWS HAVE AN OUTCOME");
        }
        foreach (var k in proof.Totals.Keys.Where(Certified).OrderBy(x => x))
        {
            // Certified admits an "L:" key only when the catalogue holds that ledger, so this
            // index lookup cannot miss.
            string label = k.StartsWith("L:", StringComparison.Ordinal) ? ledgerCat[k[2..]].Name : k;
            var (oldTotal, newTotal) = proof.Totals[k];
            var lines = proof.Summary.Where(k2 => k2.Key.Group == label).GroupBy(k2 => k2.Key.Reason).Select(k2 => $"{k2.Key} {k2.Sum(x => x.Value.Diff):N2} ({k2.Sum(x => x.Value.Count):N0} documents)").ToList();
            // "All explained" needs the UNEXPLAINED part under 0.005. Other reasons may still
            // carry large amounts.
            decimal unaccounted = proof.Summary.Where(k2 => k2.Key.Group == label && k2.Key.Reason == "UNEXPLAINED").Sum(k2 => k2.Value.Diff);
            cert.Add(k == "VAT" ? "3. VAT old vs new" : k == "Customers and suppliers" ? "4. Ageing (customers and suppliers) old vs new" : "5. Bank / PDC / discount old vs new",
                label, oldTotal, newTotal, newTotal - oldTotal, lines.Count == 0 ? "Matches to the fils" : (Math.Abs(unaccounted) < 0.005m ? "All explained: " : "UNEXPLAINED PART: ") + string.Join("; ", lines));
        }
        cert.Add("6. Stock", "Stock documents posted from " + sourceName, 0m, 0m, 0m, proofSource.StockNote);
        // Column 6 of the Exception list is its status, so this counts the rows still OPEN.
        cert.Add("7. Queue remaining", "Documents waiting in Migration Review", 0m, (decimal)exList.Rows.Count(r => (string)r[6] == "OPEN"), 0m, "Each has a reason and, where Talroria can propose one, a one-click correction. See the Exception list.");
        cert.Add("7b. Review list", "Documents posted from a total mismatch (the lines were posted; the source's ledger agrees with the document total)",
            0m, (decimal)proof.ReviewDocuments, proof.ReviewParty,
            proof.ReviewDocuments == 0 ? "None." :
                $"REVIEW {proof.ReviewDocuments:N0} documents (sheet 'Proof by document', reason POSTED_FROM_QUEUE_REVIEW): they move the customer and supplier balances by {proof.ReviewParty:N2} and VAT by {proof.ReviewVat:N2}; the accountant confirms the lines or reverses the posting.");
        // Sign-off needs three things: no unexplained difference, every row with one outcome, and
        // a balanced trial. Review documents change the wording of the verdict but do not block
        // it.
        cert.Add("8. Verdict", "Differences with no reason code", 0m, (decimal)proof.Unexplained, proof.UnexplainedAmount, proof.Unexplained == 0 && badRows == 0 && Math.Abs(bal) < 0.005m ? (proof.ReviewDocuments == 0 ? "SIGN-OFF READY: books balance, every row has one outcome, every difference is explained" : $"SIGN-OFF AFTER REVIEW: books balance, every row has one outcome, every difference is explained, but {proof.ReviewDocuments:N0} documents need the accountant's review (line 7b)") : "NOT READY: see the lines above");
        var sheets = new List<Sheet> { cert, summary, ProofSummarySheet(proof), ProofSheet(proof), sheet, ledgers, customers, suppliers, talroriaAccounts, ex, exList };
        sheets.AddRange(proofSource.ExtraSheets);
        headline.Add(("Talroria: debit minus credit of everything replayed", 0, D(trial?["debit"]) - D(trial?["credit"])));
        foreach (var h in headline) _log.Info($"  {h.Item1,-52}{h.Item2,8}  {h.Item3:N2}");
        return new ReconcileResult(sheets, headline);

        // A document the map never reported defaults to NOT_RUN.
        string Status(SourceDoc d) => status.GetValueOrDefault((d.Table, d.Id), "NOT_RUN");

        // A cancelled document that was never run counts as skipped.
        string Outcome(SourceDoc d) { var s = Status(d); return d.Cancelled && s == "NOT_RUN" ? "SKIPPED" : s; }

        // The categories the certificate proves one by one: VAT, the parties together, and the bank, PDC and discount ledgers.
        bool Certified(string k) => k is "VAT" or "Customers and suppliers"
            || (k.StartsWith("L:", StringComparison.Ordinal) && ledgerCat.TryGetValue(k[2..], out var lg)
                && (lg.Role is LedgerRole.CashBank or LedgerRole.PdcReceivable or LedgerRole.PdcPayable or LedgerRole.DiscountAllowed or LedgerRole.DiscountReceived));

        // A subsidiary ledger: the source ledger's replayed rows against Talroria's balance for the party.
        // Rows still waiting in review (or not replayed) are shown so the difference against Talroria is explainable.
        Sheet Sub(string name, LedgerRole role)
        {
            var s = new Sheet(name, ["Talroria code", "Name", sourceName + ": replayed (Dr-Cr)", "Waiting in review", "Skipped / not run", "Talroria balance", "Talroria minus " + sourceName + " (replayed)", "Explanation"]);
            foreach (var l in ledgerCat.Values.Where(l => l.Role == role).OrderBy(l => long.TryParse(l.Key, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : long.MaxValue).ThenBy(l => l.Key, StringComparer.Ordinal))
            {
                if (!net.TryGetValue(l.Key, out var b)) continue;
                // A ledger without a party code is shown as "?" and compared against Talroria 0
                // unless Talroria holds that code.
                string party = l.PartyCode ?? "?";
                decimal talroriaBalance = talroriaByParty.TryGetValue(party, out var talroriaParty) ? D(talroriaParty["balance"]) : 0m;
                decimal dif = talroriaBalance - b.Replayed;
                var why = new List<string>();
                if (b.Queued != 0) why.Add($"{b.Queued:N2} waiting in Migration Review");
                if (b.NotRun != 0) why.Add($"{b.NotRun:N2} not replayed yet");
                // Only a difference of 1.00 or more, with nothing queued or unreplayed, is laid to
                // the source's own ledger. A smaller difference of at least 0.01 is put down to
                // per-line VAT rounding.
                if (Math.Abs(dif) >= 1.00m && b.Queued == 0 && b.NotRun == 0)
                    why.Add($"{dif:N2} because {sourceName}'s own ledger rows for this party disagree with its documents (for example a voucher posted twice in {sourceName}'s ledger); Talroria follows the documents");
                else if (Math.Abs(dif) >= 0.01m) why.Add($"Talroria computed {dif:N2} differently on replayed documents (per-line VAT rounding)");
                s.Add(party, l.Name, b.Replayed, b.Queued, b.Skipped + b.NotRun, talroriaBalance, dif, why.Count == 0 ? "Matches." : string.Join("; ", why) + ".");
            }
            return s;
        }
    }

    /// <summary>
    /// Per replayed document and per category (VAT, the parties together, each other source ledger, or a Talroria account no source
    /// ledger posts to): the source ledger rows against what Talroria posted for it. Every difference gets a reason code.
    /// </summary>
    private async Task<ProofResult> ProofAsync(TalroriaClient talroria, IReadOnlyList<SourceDoc> docs, Func<SourceDoc, string> statusOf, IReadOnlyDictionary<string, ProofLedger> ledgers, IReadOnlyDictionary<(string Table, string Id), string> fixedFromQueue, CancellationToken ct)
    {
        var result = new ProofResult();
        // When several source ledgers share one Talroria code, the first ledger in the catalogue's
        // order stands for that code.
        var byTalroriaCode = ledgers.Values.GroupBy(l => l.TalroriaCode).ToDictionary(g => g.Key, g => g.First().Key);
        var pdcRec = ledgers.Values.FirstOrDefault(l => l.Role == LedgerRole.PdcReceivable)?.Key;
        var pdcPay = ledgers.Values.FirstOrDefault(l => l.Role == LedgerRole.PdcPayable)?.Key;
        var discAllowed = ledgers.Values.FirstOrDefault(l => l.Role == LedgerRole.DiscountAllowed)?.Key;
        var discReceived = ledgers.Values.FirstOrDefault(l => l.Role == LedgerRole.DiscountReceived)?.Key;

        // Talroria's figures per document and category; a document's rows can span pages, so they are summed.
        var talroriaByDoc = new Dictionary<(string Table, string Id, string Category), decimal>();
        for (int page = 1; ; page++)
        {
            var talroriaDocs = await talroria.GetAsync($"migration/reconcile/talroria-docs?accounts=*&page={page}&size=400000", ct);
            if (!talroriaDocs.Ok) throw new InvalidOperationException("Talroria could not give its per-document figures: " + talroriaDocs.Message);
            if (talroriaDocs.Body?["rows"] is not JsonArray rows || rows.Count == 0) break;
            foreach (var n in rows)
            {
                // A row from a "<table>_discount" source is folded into its document's table, so a
                // bill-discount journal is proved together with the invoice it belongs to.
                var tbl = S(n!["table"]); if (tbl.EndsWith("_discount", StringComparison.Ordinal)) tbl = tbl[..^"_discount".Length];   // a discount posting belongs to its document
                var key = (tbl, S(n["id"]), ProofCat(S(n["account"])));
                talroriaByDoc[key] = talroriaByDoc.GetValueOrDefault(key) + D(n["net"]);
            }
            if (rows.Count < 400000) break;
        }

        foreach (var d in docs)
        {
            if (statusOf(d) != "CREATED") continue;
            var id = d.Id;
            var sourceSums = d.Gl.GroupBy(l => Cat(l.LedgerKey)).ToDictionary(g => g.Key, g => g.Sum(x => x.Debit - x.Credit));
            var groups = new HashSet<string>(sourceSums.Keys);
            // The categories are the union of both books, so a category only one side posted to is
            // still compared against zero on the other side.
            foreach (var k in talroriaByDoc.Keys.Where(k => k.Table == d.Table && k.Id == id)) groups.Add(k.Category);
            // The old books disagree with themselves: the header total differs from the party rows, while Talroria posted what the rows say.
            if ((d.Type is "SI" or "PI" or "PR") && sourceSums.TryGetValue("Customers and suppliers", out var sideSum))
            {
                var posted = Math.Abs(talroriaByDoc.GetValueOrDefault((d.Table, id, "Customers and suppliers")));
                // This fires only when the header is more than 1.00 off the source's own party
                // rows and Talroria is within 1.00 of those rows. Example: total 1,050.00, source
                // party rows 1,000.00, Talroria 1,000.40 gives a row with difference -49.60. The
                // row comes on top of the per-category rows below.
                if (d.Total > 0 && Math.Abs(Math.Abs(sideSum) - d.Total) > 1.00m && Math.Abs(posted - Math.Abs(sideSum)) <= 1.00m)
                    Put(new ProofRow("Header total vs posted total", d.Type, d.VoucherNo, d.Date, d.Total, posted, posted - d.Total, "HEADER_TOTAL_DIFFERS", ReasonText["HEADER_TOTAL_DIFFERS"]));
            }
            // The deltas are worked out for every category before the loop. ADVANCE_VAT reads the
            // VAT delta while judging the party category, and SPLIT_DIFFERENCE needs the party
            // delta while judging revenue or discount.
            var deltas = groups.ToDictionary(g => g, g => talroriaByDoc.GetValueOrDefault((d.Table, id, g)) - sourceSums.GetValueOrDefault(g));
            decimal partyDelta = deltas.GetValueOrDefault("Customers and suppliers");
            foreach (var g in groups)
            {
                decimal sourceSum = sourceSums.GetValueOrDefault(g), talroriaSum = talroriaByDoc.GetValueOrDefault((d.Table, id, g));
                // Totals are added before the equality skip, so the certificate's old and new
                // totals include every replayed document, not only the ones that differ.
                var (oldTotal, newTotal) = result.Totals.GetValueOrDefault(g); result.Totals[g] = (oldTotal + sourceSum, newTotal + talroriaSum);
                var dif = deltas[g];
                // Differences under 0.005 count as equal and get no row.
                if (Math.Abs(dif) < 0.005m) continue;
                var clearance = d.Type is "PDCRC" or "PDCPC";
                // The first matching rule wins, so the order is the rule. ADVANCE_VAT comes first:
                // on an ADR, a VAT difference, or a party difference that the VAT difference
                // cancels to within 1.00 (party -5.00, VAT +5.00, sum 0). Next come the 3900
                // balancing side and whole-document disagreements. A document posted from the
                // queue only gets its queue code when none of those apply. Rounding buckets come
                // last and UNEXPLAINED is the fallback.
                var reason =
                    d.Type == "ADR" && (g == "VAT" || g == "Customers and suppliers" && Math.Abs(dif + deltas.GetValueOrDefault("VAT")) <= 1.00m) ? "ADVANCE_VAT" :
                    g == "Z:3900" ? "BALANCING_ENTRY_3900" :
                    Math.Abs(dif) >= 1.00m && d.Total > 0 && Math.Abs(Math.Abs(talroriaSum) - d.Total) <= 1.00m && Math.Abs(Math.Abs(sourceSum) - d.Total) > 1.00m ? (clearance ? "CLEARANCE_AMOUNT_DIFFERS" : "SELMETIX_LEDGER_DISAGREES") :
                    fixedFromQueue.TryGetValue((d.Table, id), out var qcode) ? (qcode == "TOTAL_MISMATCH" ? "POSTED_FROM_QUEUE_REVIEW" : "POSTED_FROM_QUEUE") :
                    g.StartsWith("Z:", StringComparison.Ordinal) && sourceSum == 0 ? "TALRORIA_ONLY_ACCOUNT" :
                    g == "VAT" && Math.Abs(dif) <= 1.00m ? "VAT_LINE_ROUNDING" :
                    Math.Abs(dif) <= 1.00m ? "ROUNDING_WITHIN_1_00" :
                    Math.Abs(partyDelta) < 0.005m && Math.Abs(dif) <= 50m && (d.Type is "SI" or "SR" or "PI" or "PR" or "AP" or "EXP" or "CRN" or "DRN") ? "SPLIT_DIFFERENCE" :
                    Math.Abs(dif) <= 25m && (d.Type is "SI" or "PI" or "PR" or "SR" or "AP") ? "LINES_VS_LEDGER_SMALL" :
                    "UNEXPLAINED";
                // Both queue reasons append the code the document originally had in the queue.
                // fixedFromQueue is sure to hold it here, because the reason was only chosen when
                // the lookup succeeded.
                Put(new ProofRow(ProofName(g), d.Type, d.VoucherNo, d.Date, sourceSum, talroriaSum, dif, reason,
                    (reason is "POSTED_FROM_QUEUE" or "POSTED_FROM_QUEUE_REVIEW") ? ReasonText[reason] + " Queue reason: " + fixedFromQueue[(d.Table, id)] + "." : ReasonText[reason]));
            }
        }
        return result;

        // The category of a source ledger: VAT, the parties together, or the ledger itself.
        string Cat(string key) =>
            !ledgers.TryGetValue(key, out var lg) ? "L:" + key
            : lg.Role == LedgerRole.TaxControl ? "VAT"
            : (lg.Role is LedgerRole.Customer or LedgerRole.Supplier) ? "Customers and suppliers"
            : "L:" + key;

        // The category of a Talroria account code: the source ledger that posts to it, or the account itself when none does.
        string ProofCat(string code)
        {
            // The fixed VAT and party codes are checked before the source mapping, so they always
            // land in the VAT or party category, whatever ledger maps to them. The discount and
            // PDC accounts go to the ledger holding that role. Only then is the code looked up.
            if (code is "1400" or "2200") return "VAT";
            if (code is "1200" or "2100" or "1450" or "2300") return "Customers and suppliers";
            if (code == "6860" && discAllowed != null) return "L:" + discAllowed;
            if (code == "4930" && discReceived != null) return "L:" + discReceived;
            if (code == "1210" && pdcRec != null) return "L:" + pdcRec;
            if (code == "2110" && pdcPay != null) return "L:" + pdcPay;
            if (byTalroriaCode.TryGetValue(code, out var key)) return Cat(key);
            // "Z:" categories have no source rows. A difference on one is TALRORIA_ONLY_ACCOUNT
            // unless an earlier rule catches it, and "Z:3900" is BALANCING_ENTRY_3900.
            return "Z:" + code;  // an account no source-system ledger posts to
        }

        // The readable name of a category: the source ledger's own name, or the Talroria account.
        string ProofName(string group) => group.StartsWith("L:", StringComparison.Ordinal) && ledgers.TryGetValue(group[2..], out var l) ? l.Name
            : group.StartsWith("Z:", StringComparison.Ordinal) ? "Talroria account " + group[2..] : group;

        void Put(ProofRow row)
        {
            result.Rows.Add(row);
            var key = (row.Group, row.Reason);
            var (c, s0) = result.Summary.GetValueOrDefault(key);
            result.Summary[key] = (c + 1, s0 + row.Diff);
        }
    }

    private static Sheet ProofSheet(ProofResult p)
    {
        var s = new Sheet("Proof by document", ["Account group", "Type", "Number", "Date", "Selmetix (Dr-Cr)", "Talroria (Dr-Cr)", "Talroria minus Selmetix", "Reason code", "Why"]);
        // UNEXPLAINED rows sort to the top, then by category and then by the largest difference,
        // so what needs a person is read first.
        foreach (var r in p.Rows.OrderBy(r => r.Reason == "UNEXPLAINED" ? 0 : 1).ThenBy(r => r.Group).ThenByDescending(r => Math.Abs(r.Diff)))
            s.Add(r.Group, r.Type, r.Number, r.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "", r.Selmetix, r.Talroria, r.Diff, r.Reason, r.Why);
        return s;
    }

    private static Sheet ProofSummarySheet(ProofResult p)
    {
        var s = new Sheet("Proof summary", ["Account group", "Reason code", "Documents", "Total difference", "Why"]);
        foreach (var (key, value) in p.Summary.OrderBy(k => k.Key.Reason == "UNEXPLAINED" ? 0 : 1).ThenBy(k => k.Key.Group).ThenBy(k => k.Key.Reason))
            s.Add(key.Group, key.Reason, value.Count, value.Diff, ReasonText[key.Reason]);
        return s;
    }

    /// <summary>
    /// Turns a rejected document that is empty (no lines, no postings, no value) into a skip.
    /// </summary>
    public static ReplayEval SkipEmpty(ReplayEval e)
    {
        // Issues.Count > 0 is needed because All is true on an empty list. Without it a rejection
        // with no issues would be turned into a skip.
        if (e.Disposition == Disposition.Rejected && e.Amount == 0 && e.Issues.Count > 0
            && e.Issues.All(i => i.Code is "NO_LINES" or "NO_POSTINGS" or "ZERO_VALUE"))
        {
            e.Disposition = Disposition.Skipped;
            e.SkipReason = "EMPTY_DOCUMENT: no lines, no ledger rows and no value; nothing to post (the row is kept in the Legacy Archive).";
        }
        return e;
    }

    /// <summary>
    /// Clamps a payment's allocations to what is still outstanding on each document: an allocation that overshoots the
    /// outstanding amount by no more than the tolerance is cut down to it.
    /// </summary>
    /// <param name="req">The request to clamp.</param>
    /// <param name="outstanding">Outstanding per parent-document GUID (a GUID missing from the map has nothing outstanding).</param>
    /// <param name="changed">Set if anything changed.</param>
    /// <param name="tolerance">Overshoots up to this amount count as rounding rather than overpayment (default 1.00).</param>
    public static DocSubmitRequest ClampToOutstanding(DocSubmitRequest req, IReadOnlyDictionary<Guid, decimal> outstanding, out bool changed, decimal? tolerance = null)
    {
        changed = false;
        var allocations = new List<VoucherAllocationRequest>();
        foreach (var al in req.Allocations ?? [])
        {
            decimal o = outstanding.TryGetValue(al.DocId, out var v) ? v : 0;
            // An overshoot above 0.005 and up to the tolerance is cut to the outstanding amount.
            // Example: 100.00 outstanding, 100.60 allocated gives 100.00, while 101.50 (1.50 over)
            // is left unchanged. A document missing from the map counts as 0 outstanding, so an
            // allocation of up to 1.00 against it is dropped.
            if (al.Amount > o + 0.005m && al.Amount - o <= (tolerance ?? 1.00m))
            {
                changed = true;
                if (o > 0) allocations.Add(new VoucherAllocationRequest(al.DocId, o));
                // A document with nothing outstanding gets no allocation.
            }
            else allocations.Add(al);
        }
        // When nothing changed, the same request instance is returned.
        if (!changed) return req;
        return req with { Allocations = allocations };
    }

    /// <summary>
    /// Points every line allocation of a document at its parent document.
    /// </summary>
    /// <param name="req">The document to change.</param>
    /// <param name="parentDoc">Its parent's Talroria id (the document this one allocates against).</param>
    internal static DocSubmitRequest FillAllocation(DocSubmitRequest req, Guid parentDoc)
        => req with { Lines = req.Lines.Select(l => l.Allocations is { Count: > 0 } a
            ? l with { Allocations = a.Select(x => new VoucherAllocationRequest(parentDoc, x.Amount)).ToList() } : l).ToList() };

    /// <summary>A human report of the replay to display.</summary>
    public static IEnumerable<string> DescribeReplay(ReplayResult r)
    {
        var s = r.Summary;
        yield return r.DryRun ? "DRY RUN RESULT (nothing was written)" : r.Cancelled ? "REPLAY STOPPED (finished work is kept)" : "REPLAY RESULT";
        yield return $"  documents in scope       {s.Source,8:N0}";
        yield return $"  already done (re-run)    {s.AlreadyDone,8:N0}";
        yield return $"  clean (replayable)       {s.Clean,8:N0}   total {s.CleanTotal:N2}";
        // Created is only shown on a real run; on a dry run nothing was written.
        if (!r.DryRun) yield return $"  created in Talroria         {s.Created,8:N0}   (+ {s.FollowUps:N0} bill-discount journals)";
        yield return $"  to the review queue      {s.Queued,8:N0}";
        foreach (var (k, v) in s.QueuedByReason.OrderByDescending(k => k.Value)) yield return $"      {k,-24}{v,6:N0}";
        yield return $"  skipped                  {s.Skipped,8:N0}";
        if (r.ByType.Count > 1) { yield return "  by document type:"; foreach (var (t, x) in r.ByType) yield return $"      {t,-4} source {x.Source,7:N0}  clean {x.Clean,7:N0}  created {x.Created,7:N0}  queued {x.Queued,6:N0}  skipped {x.Skipped,5:N0}  done before {x.AlreadyDone,7:N0}"; }
        yield return "  every problem found (a document can have several):";
        foreach (var (k, v) in s.IssueCounts.OrderByDescending(k => k.Value)) yield return $"      {k,-24}{v,6:N0}";
        yield return $"  time {r.Took.TotalMinutes:0.0} min";
    }

    private sealed record ProofRow(string Group, string Type, string Number, DateTime? Date, decimal Selmetix, decimal Talroria, decimal Diff, string Reason, string Why);

    private sealed class ProofResult
    {
        public int Unexplained => Summary.Where(k => k.Key.Reason == "UNEXPLAINED").Sum(k => k.Value.Count);
        /// <summary>
        /// One document can give rows in several categories, so review documents are counted by
        /// distinct type and number, not by rows.
        /// </summary>
        public int ReviewDocuments => Rows.Where(r => r.Reason == "POSTED_FROM_QUEUE_REVIEW").Select(r => (r.Type, r.Number)).Distinct().Count();
        public decimal ReviewVat => Rows.Where(r => r.Reason == "POSTED_FROM_QUEUE_REVIEW" && r.Group == "VAT").Sum(r => r.Diff);
        public decimal ReviewParty => Rows.Where(r => r.Reason == "POSTED_FROM_QUEUE_REVIEW" && r.Group == "Customers and suppliers").Sum(r => r.Diff);
        public decimal UnexplainedAmount => Summary.Where(k => k.Key.Reason == "UNEXPLAINED").Sum(k => k.Value.Diff);
        public List<ProofRow> Rows { get; } = [];
        public Dictionary<(string Group, string Reason), (int Count, decimal Diff)> Summary { get; } = [];
        public Dictionary<string, (decimal Old, decimal New)> Totals { get; } = [];
    }

    private sealed record SourceDoc(string Type, string Table, string Id, string VoucherNo, DateTime? Date, decimal Total, bool Cancelled, IReadOnlyList<ProofLine> Gl);

    private sealed class Bucket
    {
        public decimal Replayed, Queued, Skipped, NotRun;
        public decimal All => Replayed + Queued + Skipped + NotRun;
    }

    private sealed class ReplayHost : IReplayHost
    {
        private readonly TalroriaClient? _talroria;

        public ReplayHost(TalroriaClient? talroria, ILog log, bool dry, string receivable, string payable, ISet<string> modes)
        {
            _talroria = talroria;
            Log = log;
            DryRun = dry;
            ReceivableCode = receivable;
            PayableCode = payable;
            PaymentModes = modes;
        }

        public ILog Log { get; }
        public bool DryRun { get; }
        /// <summary>False when looked-up documents cannot exist (dry run): every lookup then answers empty.</summary>
        public bool HasDestination => _talroria != null;
        public string ReceivableCode { get; }
        public string PayableCode { get; }
        public ISet<string> PaymentModes { get; }

        public async Task<Dictionary<string, MapEntry>> LookupAsync(string table, IEnumerable<string> ids, CancellationToken ct) =>
            _talroria == null ? new Dictionary<string, MapEntry>() : await _talroria.LookupAsync(table, ids, ct);

        public async Task<JsonNode?> GetAsync(string path, CancellationToken ct)
        {
            // A missing client (dry run) or a failed request both answer null, so callers cannot
            // tell them apart.
            if (_talroria == null) return null;
            var r = await _talroria.GetAsync(path, ct);
            return r.Ok ? r.Body : null;
        }
    }
}
