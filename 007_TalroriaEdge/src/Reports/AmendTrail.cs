/*
 * Labels general-ledger rows by the posting state of their document. LoadAsync reads one event per
 * distinct posted_at for each document that holds a reversing entry, and notes whether that event
 * held reversing or reposting rows. LabelRows walks those events in time order, infers reversals
 * where a row does not say, and records which rows a later reversal superseded. Shape turns the
 * labels into report items, either one per row or with cancelled lines folded into one item.
 * LabelRows and Shape need the DocFacts that LoadAsync loaded for the same documents.
 */
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Reports;

// amend_seq is a counter, not a history. LoadAsync recovers the chain itself from the
// ledger, so a report does not have to trust it.
internal static partial class AmendTrail
{
    public const string Original = "ORIGINAL", Amendment = "AMENDMENT", Reversal = "REVERSAL",
        Cancellation = "CANCELLATION", Adjustment = "ADJUSTMENT",
        Amended = "AMENDED", Cancelled = "CANCELLED";

    /// <summary>
    /// Matches only a trailing /A plus digits, so "INV-7/A2" becomes "INV-7" while an /A earlier in
    /// the number stays.
    /// </summary>
    private static readonly Regex AmendSuffix = new(@"/A\d+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Null, blank and any other text are false; case and surrounding spaces are ignored, so " Yes
    /// " is true.
    /// </summary>
    public static bool Wants(string? history) =>
        history is not null && history.Trim().ToLowerInvariant() is "1" or "y" or "yes" or "true" or "on";

    public static string BaseNo(string? docNo) => AmendSuffix.Replace(docNo ?? "", "");
    /// <summary>
    /// Always rebuilds from the base number, so NoAt("INV-7/A2", 3) gives "INV-7/A3" and state 0
    /// gives "INV-7".
    /// </summary>
    public static string NoAt(string? docNo, int state) => state > 0 ? BaseNo(docNo) + "/A" + state : BaseNo(docNo);

    public static async Task<IReadOnlyDictionary<Guid, DocFacts>> LoadAsync(
        NpgsqlConnection conn, IEnumerable<Guid> docIds, CancellationToken ct)
    {
        var ids = docIds.Distinct().ToArray();
        var result = new Dictionary<Guid, DocFacts>();
        // An empty id list returns an empty map without querying.
        if (ids.Length == 0) return result;
        // One row per document and distinct posted_at of its undeleted entries. A document without
        // an undeleted reversing entry returns nothing, so it is absent from the result and its
        // rows stay unlabelled.
        const string sql = """
            SELECT d.id AS DocId, d.doc_no AS DocNo, d.doc_type AS DocType, d.status AS Status, d.amend_seq AS AmendSeq,
                   e.posted_at AS PostedAt, e.rev AS Rev, e.repost AS Repost
            FROM doc d
            CROSS JOIN LATERAL (
                SELECT g.posted_at, bool_or(g.is_reversal) AS rev, bool_or(NOT g.is_reversal) AS repost
                FROM gl_entry g WHERE g.doc_id = d.id AND NOT g.is_deleted GROUP BY g.posted_at
            ) e
            WHERE d.id = ANY(@Ids)
              AND EXISTS (SELECT 1 FROM gl_entry r WHERE r.doc_id = d.id AND r.is_reversal AND NOT r.is_deleted)
            ORDER BY d.id, e.posted_at
            """;
        var rows = await conn.QueryAsync<FactRow>(new CommandDefinition(sql, new { Ids = ids }, cancellationToken: ct));
        foreach (var g in rows.GroupBy(r => r.DocId))
        {
            // Events must ascend for EventOf's binary search, and an event's index is its state
            // number; the document columns repeat on every row, so the first row supplies them.
            var first = g.OrderBy(r => r.PostedAt).ToList();
            var head = first[0];
            result[g.Key] = new DocFacts(
                g.Key, head.DocNo, head.DocType, head.Status, head.AmendSeq,
                first.Select(r => r.PostedAt).ToArray(), first.Select(r => r.Rev).ToArray(), first.Select(r => r.Repost).ToArray());
        }
        return result;
    }

    internal readonly record struct Row(Guid DocId, DateTime PostedAt, bool? IsReversal, string Key, decimal A, decimal B = 0);
    internal readonly record struct Label(string Kind, int Seq, string No, bool Reversal, int SupersededAt)
    {
        /// <summary>
        /// Also the final label of any row whose document or posting instant is unknown.
        /// </summary>
        public static readonly Label None = new("", 0, "", false, -1);
        public bool Superseded => SupersededAt >= 0;
    }

    public static Label[] LabelRows(IReadOnlyList<Row> rows, IReadOnlyDictionary<Guid, DocFacts> docs)
    {
        var labels = new Label[rows.Count];
        for (var i = 0; i < labels.Length; i++) labels[i] = Label.None;
        var fallback = new bool[rows.Count];
        // Which state each labelled row was cancelled away in. -1 unless a ReversalEvent
        // came later, which is the one thing that separates a superseding row from the row
        // that introduced the state.
        var superseded = new int[rows.Count]; Array.Fill(superseded, -1);
        // Rows whose PostedAt matches no event are skipped; the rest are visited state by state in
        // time order, with ties kept in input order.
        foreach (var docGroup in Enumerable.Range(0, rows.Count).GroupBy(i => rows[i].DocId))
        {
            if (!docs.TryGetValue(docGroup.Key, out var f)) continue;
            // Non-reversing rows posted since the last reversing state; these are what a later
            // reversal can cancel.
            var pending = new List<int>();
            foreach (var run in docGroup.Select(i => (I: i, Event: f.EventOf(rows[i].PostedAt))).Where(x => x.Event >= 0)
                                        .OrderBy(x => x.Event).ThenBy(x => x.I).GroupBy(x => x.Event))
            {
                var state = run.Key;
                var owned = new HashSet<string>();                        // fallback pairs already assigned in this state
                foreach (var (i, _) in run)
                {
                    var r = rows[i];
                    if (r.IsReversal is { } isRev) { fallback[i] = isRev; continue; }
                    // The first state and a state without a reversing row reverse nothing.
                    if (state == 0 || !f.ReversalEvent[state]) { fallback[i] = false; continue; }
                    decimal netA = 0, netB = 0; var any = false;
                    foreach (var p in pending)
                        if (rows[p].Key == r.Key) { netA += rows[p].A; netB += rows[p].B; any = true; }
                    // The row must exactly negate the nonzero net of the pending rows with its
                    // key, and owned.Add runs last, so only one matching row per key per state
                    // counts. Example: pending key 4000 nets A 100, B 0; a state-2 row with key
                    // 4000 and A -100 is a reversal, and a second such row in that state is not.
                    fallback[i] = any && (netA != 0 || netB != 0) && r.A == -netA && r.B == -netB && owned.Add(r.Key);
                }
                // Pending rows are marked superseded and cleared before this state's own
                // non-reversing rows join, so a repost in the same state survives as the new
                // pending set.
                if (f.ReversalEvent[state])
                    foreach (var p in pending) superseded[p] = state;
                if (f.ReversalEvent[state]) pending.Clear();
                foreach (var (i, _) in run) if (!fallback[i]) pending.Add(i);
                foreach (var (i, _) in run)
                {
                    if (fallback[i])
                    {
                        // A cancellation only for the last event of a cancelled document when that
                        // event reposted nothing.
                        var cancelled = f.IsCancelled && state == f.Events.Length - 1 && !f.HasRepost[state];
                        // A reversal is numbered by the state it undoes: one posted in state 2 of
                        // INV-7 carries Seq 1 and INV-7/A1.
                        labels[i] = new Label(cancelled ? Cancellation : Reversal, state - 1, NoAt(f.DocNo, state - 1), true, -1);
                    }
                    else
                        labels[i] = state == 0 ? new Label(Original, 0, NoAt(f.DocNo, 0), false, -1)
                            : state <= f.AmendSeq ? new Label(Amendment, state, NoAt(f.DocNo, state), false, -1)
                            : new Label(Adjustment, state, f.DocNo, false, -1);
                }
            }
        }
        // Applied after all documents, since a row's superseding state is known only once later
        // states have run.
        for (var i = 0; i < labels.Length; i++) labels[i] = labels[i] with { SupersededAt = superseded[i] };
        return labels;
    }

    // Shape already built rows into the published contract: History shows every row; Live collapses cancelled lines.
    internal readonly record struct Item(int Row, string Posting, int Seq, string No, bool Collapsed,
        decimal WasA, decimal WasB, bool Live = true);

    public static List<Item> Shape(IReadOnlyList<Row> rows, IReadOnlyDictionary<Guid, DocFacts> docs, bool history)
    {
        var items = new List<Item>(rows.Count);
        // Without facts about any document every row stays unlabelled.
        if (docs.Count == 0)
        {
            for (var i = 0; i < rows.Count; i++)
                items.Add(new Item(i, "", 0, "", false, 0, 0));
            return items;
        }
        var labels = LabelRows(rows, docs);
        if (history)
        {
            // Every row, as written: the cancelled original keeps the ORIGINAL posting it
            // was made with.
            for (var i = 0; i < rows.Count; i++)
                items.Add(new Item(i, labels[i].Kind, labels[i].Seq, labels[i].No, false, 0, 0,
                    Live: !labels[i].Reversal && !labels[i].Superseded));
            return items;
        }
        // Lines are keyed by document and Key, and only documents with facts take part.
        var byK = new Dictionary<(Guid, string), List<int>>();
        for (var i = 0; i < rows.Count; i++)
        {
            if (!docs.ContainsKey(rows[i].DocId)) continue;
            if (!byK.TryGetValue((rows[i].DocId, rows[i].Key), out var l))
                byK[(rows[i].DocId, rows[i].Key)] = l = [];
            l.Add(i);
        }
        // A line is cancelled when its superseding rows net to zero on both amounts.
        var cancelled = new Dictionary<(Guid, string), bool>();
        foreach (var (k, ix) in byK)
        {
            // Only superseding rows; a row that introduced its own state keeps its label.
            var superb = ix.Where(i => labels[i].Reversal || labels[i].Superseded).ToList();
            // An empty set also sums to zero, so a line with no superseding rows counts here, and
            // its rows take the document-level label below.
            cancelled[k] = superb.Sum(i => rows[i].A) == 0 && superb.Sum(i => rows[i].B) == 0;
        }
        var emitted = new HashSet<(Guid, string)>();
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // The lookup always succeeds here, because every row of a document with facts was
            // grouped into byK.
            if (!docs.TryGetValue(r.DocId, out var f) || !cancelled[(r.DocId, r.Key)])
            { items.Add(new Item(i, labels[i].Kind, labels[i].Seq, labels[i].No, false, 0, 0));
              continue; }
            // A superseding row of a cancelled line yields at most one folded item, filed under
            // the line's first row index; while the line keeps a live row it yields nothing.
            if (labels[i].Reversal || labels[i].Superseded)
            {
                var ix = byK[(r.DocId, r.Key)];
                // collapse a line once, and only when none of its rows is still live
                if (!ix.Any(j => !labels[j].Reversal && !labels[j].Superseded)
                    && emitted.Add((r.DocId, r.Key)))
                {
                    // the amounts are those of the line's rows that its own last reversal superseded
                    var q = ix.Where(j => labels[j].Superseded).Select(j => labels[j].SupersededAt)
                              .DefaultIfEmpty(f.LastReversalEvent).Max();
                    // A loaded document always holds a reversing event, so q is at least 0; rows
                    // superseded by earlier reversals are left out of the amounts.
                    var victim = ix.Where(j => labels[j].SupersededAt == q).ToList();
                    items.Add(new Item(ix[0], f.IsCancelled ? Cancelled : Amended, f.AmendSeq,
                        f.DocNo, true, victim.Sum(j => rows[j].A), victim.Sum(j => rows[j].B)));
                }
            }
            else
                items.Add(new Item(i, f.AmendSeq > 0 && !f.IsCancelled ? Amended : "", f.AmendSeq, f.DocNo, false, 0, 0));
        }
        return items;
    }

    /// <summary>
    /// Dapper fills these by the column aliases in the query.
    /// </summary>
    private sealed class FactRow
    {
        public Guid DocId { get; set; }
        public int AmendSeq { get; set; }
        public DateTime PostedAt { get; set; }
        public bool Rev { get; set; }
        public bool Repost { get; set; }
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public string Status { get; set; } = "";
    }

    // One document as the ledger stored it: when each state posted, which states held a
    // reversing row and which a reposting one.
    internal sealed record DocFacts(Guid DocId, string DocNo, string DocType, string Status, int AmendSeq,
        DateTime[] Events, bool[] ReversalEvent, bool[] HasRepost)
    {
        public bool IsCancelled => string.Equals(Status, Cancelled, StringComparison.OrdinalIgnoreCase);

        public int EventOf(DateTime postedAt)
        {
            // Only an exact timestamp match counts; any other instant gives -1.
            var at = Array.BinarySearch(Events, postedAt);
            return at < 0 ? -1 : at;
        }

        public int LastReversalEvent
        {
            // Gives -1 when no state held a reversal.
            get { for (var s = ReversalEvent.Length - 1; s >= 0; s--) if (ReversalEvent[s]) return s; return -1; }
        }
    }
}
