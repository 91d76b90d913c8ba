/*
 * Decides what the importer does with each staged party row: skip, reject, reuse a mapping, link
 * to an existing party, fold into an earlier row of the same file, ask for a decision, or create.
 * Plan indexes every existing party once, then walks the rows in row-number order. After each row
 * whose outcome will exist, Plan adds that row to a second index so that later rows can find it.
 * PlanRow tries TRN, then phone plus name, then name alone, then phone alone, and checks existing
 * parties before earlier rows at each step. BuildRequest and ExplicitCode shape what a create
 * sends.
 */
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>
/// WHAT BECOMES OF EACH PARTY ROW.
///
/// A row links to an existing party (TRN, then phone plus name), folds into an earlier row of the
/// same file, waits for a decision (name only, phone only, ambiguous TRN) or is created.
/// The kind is a hard gate: a match must be compatible with the row's kind.
/// </summary>
public sealed class PartyPlanner : IEntityPlanner
{
    /// <summary>
    /// Used as the key that selects this planner's rows through RowsOf.
    /// </summary>
    public string Entity => "PARTY";

    /// <summary>
    /// Source party kind → Talroria party kind, or null when it is not a kind we must write.
    /// </summary>
    public static string? TalroriaKind(string? kind) => (kind ?? "").Trim().ToUpperInvariant() switch
    {
        "CUSTOMER" or "INSURER" => "CUSTOMER",
        "SUPPLIER" => "SUPPLIER",
        _ => null,
    };

    /// <summary>
    /// An existing party of kind BOTH satisfies either side; otherwise the kinds must be equal.
    /// Earlier-row candidates carry a mapped kind, which is never BOTH, so folds compare kinds with
    /// plain equality instead.
    /// </summary>
    private static bool Compatible(string talroriaKind, string partyKind) =>
        partyKind == "BOTH" || partyKind == talroriaKind;

    public ImportPlanResult Plan(ImportPlanInput input)
    {
        // The same dial code normalises phones for existing parties and for rows, so their phone
        // sets compare as equal strings.
        var dial = input.Settings.DialCode;
        // Inactive parties are indexed too; their Active flag only orders TRN hits and raises
        // MATCH_IS_INACTIVE.
        var existing = new Index();
        foreach (var p in input.Parties)
            existing.Add(new Candidate(p.Id, null, p.Kind, NameKey.Of(p.Name),
                PartyKeys.Trn(p.Trn), PartyKeys.PhoneSet(p.Mobile, p.Phone, dial), p.IsActive));

        var earlier = new Index();
        var planned = new List<PlannedRow>();
        // Shared across every row so that KeyProblem can see keys already used earlier in the
        // file.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Rows are walked in file order so the outcome does not depend on storage order.
        foreach (var s in input.RowsOf(Entity).OrderBy(r => r.RowNo))
        {
            var row = PlanRow(input, s, seen, existing, earlier, dial, out var candidate);
            planned.Add(row);
            // Candidate is null for rows stopped before validation finished, so keyed, skipped,
            // kind-rejected and nameless rows never become fold targets. Mapped rows do get a
            // candidate.
            if (candidate is not null && ImportPlanner.WillExist(row.Effective))
            {
                // A merged row is filed under the row it merged into. For example, row 7 merging
                // into row 3 is indexed with RowNo 3, so a later duplicate also points at row 3.
                var rel = row.Effective is "MERGE" ? row.MergeRowNo : null;
                var resolved = rel ?? row.RowNo;
                // Keeping the match id for resolved rows makes a later fold link to that party
                // instead of merging.
                var filed = row.Effective is "LINK" or "UNCHANGED" or "CHANGED_IN_OLD";
                earlier.Add(candidate with { RowNo = resolved, Id = filed ? row.MatchId : null });
            }
        }
        return new ImportPlanResult(planned, Array.Empty<ImportBlocker>());
    }

    private static PlannedRow PlanRow(ImportPlanInput input, StagedRow s, HashSet<string> seen,
        Index existing, Index earlier, string dial, out Candidate? candidate)
    {
        candidate = null;
        // Key problems win over every other outcome, including the walk-in check.
        if (ImportPlanner.KeyProblem(s, seen) is { } keyed) return keyed;

        if (s.SourceKey == "1") // THE WALK-IN LEDGER ROW — not a person
            return ImportPlanner.Row(s, "SKIP", "WALK_IN_LEDGER");

        var kind = TalroriaKind(ImportCells.Get(s.Cells, "kind"));
        if (kind is null) return ImportPlanner.Row(s, "REJECT", "KIND_UNKNOWN");

        // The name is capped at 200 characters; cutN reports the cut and feeds TEXT_TRUNCATED.
        var name = ImportCells.Clean(ImportCells.Get(s.Cells, "name"), 200, out var cutN);
        if (name is null) return ImportPlanner.Row(s, "REJECT", "NAME_REQUIRED");

        var warnings = Warnings(s.Cells, dial, cutN);
        var trn = PartyKeys.Trn(ImportCells.Get(s.Cells, "trn"));
        var phones = PartyKeys.PhoneSet(ImportCells.Get(s.Cells, "mobile"), ImportCells.Get(s.Cells, "phone"), dial);
        var key = NameKey.Of(name);
        // The candidate is built before the map check, so a mapped row can still be folded into by
        // later rows.
        candidate = new Candidate(null, s.RowNo, kind, key, trn, phones, true);
        if (ImportPlanner.MapHit(input, s, "PARTY", "party", s.ContentHash) is { } mapped)
            return mapped with { Warnings = warnings };

        if (trn is not null)
        {
            // OrderByDescending on the bool puts active parties first. One hit links even if it is
            // inactive; with several hits, the first one offered for decision is an active party
            // if any exists.
            var hits = existing.ByTrn(trn).Where(c => Compatible(kind, c.TalroriaKind)).OrderByDescending(c => c.Active).ToList();
            if (hits.Count == 1)
            {
                if (!hits[0].Active) warnings.Add("MATCH_IS_INACTIVE");
                return ImportPlanner.Row(s, "LINK", "MATCH_TRN", warnings, null, "party", hits[0].Id, "TRN");
            }
            if (hits.Count > 1)
                return ImportPlanner.Row(s, "NEEDS_DECISION", "AMBIGUOUS_TRN", warnings,
                    null, "party", hits[0].Id, "TRN");
            // Reached only when no compatible party holds the TRN; matching then falls through to
            // the weaker keys.
            if (existing.ByTrn(trn).Any(c => !Compatible(kind, c.TalroriaKind)))
                warnings.Add("TRN_USED_BY_OTHER_KIND"); // the database already holds it for the other side
            // Same party given twice in this file with the same kind: fold.
            var foldable = earlier.ByTrn(trn).FirstOrDefault(c => c.TalroriaKind == kind);
            // A TRN fold needs the exact same mapped kind.
            if (foldable is not null)
                return FoldInto(s, foldable, "TRN", warnings);
        }

        if (phones.Count > 0)
        {
            // Needs at least one shared normalised number and an equal name key. Hits are not
            // ordered by activity, so the first hit in index order wins.
            var byPhone = existing.ByPhone(phones).FirstOrDefault(c => Compatible(kind, c.TalroriaKind) && c.NameKey == key);
            if (byPhone is not null)
            {
                if (!byPhone.Active) warnings.Add("MATCH_IS_INACTIVE");
                return ImportPlanner.Row(s, "LINK", "MATCH_PHONE_NAME", warnings, null, "party", byPhone.Id, "PHONE_NAME");
            }
            var foldable = earlier.ByPhone(phones).FirstOrDefault(c => c.TalroriaKind == kind && c.NameKey == key);
            if (foldable is not null)
                return FoldInto(s, foldable, "PHONE_NAME", warnings);
        }

        // An empty key is never indexed by Index.Add, so a lookup could not hit.
        if (key.Length > 0)
        {
            // A match must be compatible with the row's kind or a create would duplicate it.
            var byName = existing.ByName(key).FirstOrDefault(c => Compatible(kind, c.TalroriaKind));
            if (byName is not null)
            {
                return ImportPlanner.Row(s, "NEEDS_DECISION", "NAME_ONLY", warnings, null, "party", byName.Id, "NAME_ONLY");
            }
            var fileMate = earlier.ByName(key).FirstOrDefault(c => c.TalroriaKind == kind);
            if (fileMate is not null)
            {
                // Points at the earlier row, and also at its party when that row already resolved
                // to one.
                return ImportPlanner.Row(s, "NEEDS_DECISION", "NAME_ONLY", warnings, fileMate.RowNo,
                    fileMate.Id is null ? null : "party", fileMate.Id, "NAME_ONLY");
            }
        }
        if (phones.Count > 0)
        {
            // PHONE ONLY. The weakest claim: a shared number decides nothing on its own.
            var byPhone = existing.ByPhone(phones).FirstOrDefault(c => Compatible(kind, c.TalroriaKind));
            if (byPhone is not null)
            {
                return ImportPlanner.Row(s, "NEEDS_DECISION", "PHONE_ONLY", warnings, null, "party", byPhone.Id, "PHONE_ONLY");
            }
            var fileMate = earlier.ByPhone(phones).FirstOrDefault(c => c.TalroriaKind == kind);
            if (fileMate is not null)
            {
                return ImportPlanner.Row(s, "NEEDS_DECISION", "PHONE_ONLY", warnings, fileMate.RowNo,
                    fileMate.Id is null ? null : "party", fileMate.Id, "PHONE_ONLY");
            }
        }

        // Only reached when no key found anything compatible.
        return ImportPlanner.Row(s, "CREATE", "NEW_RECORD", warnings);
    }

    /// <summary>The same party was already planned once in this file.</summary>
    /// <remarks>
    /// When the earlier row resolved to an existing party this row links to it too; otherwise it
    /// merges into the earlier row.
    /// </remarks>
    private static PlannedRow FoldInto(StagedRow s, Candidate mate, string basis, List<string> warnings)
    {
        // An unresolved earlier row has no id, so this row merges into it by row number.
        if (mate.Id is not { } resolved)
            return ImportPlanner.Row(s, "MERGE", "DUPLICATE_IN_FILE", warnings, mate.RowNo, null, null, basis);
        return ImportPlanner.Row(s, "LINK", basis == "TRN" ? "MATCH_TRN" : "MATCH_PHONE_NAME", warnings,
            null, "party", resolved, basis);
    }

    private static List<string> Warnings(IReadOnlyDictionary<string, string> cells, string dial, bool nameCut)
    {
        var w = new List<string>();
        if (nameCut) w.Add("TEXT_TRUNCATED");

        var trnRaw = ImportCells.Get(cells, "trn");
        // A TRN is present but PartyKeys.Trn rejects it, so it takes no part in matching.
        if (trnRaw is not null && PartyKeys.Trn(trnRaw) is null) w.Add("TRN_INVALID_DROPPED");

        foreach (var k in new[] { "mobile", "phone" })
        {
            var raw = ImportCells.Get(cells, k);
            // Break after the first unreadable number, so a row gets this warning once even when
            // both numbers fail.
            if (raw is not null && Talroria.Edge.Api.Garage.GaragePhone.Normalize(raw, dial) is null)
            {
                w.Add("PHONE_UNREADABLE");
                break;
            }
        }

        // Mirrors BuildRequest, which leaves negative credit values out of the create.
        if (ImportCells.ParseDecimal(ImportCells.Get(cells, "credit_limit")) is < 0m
            || ImportCells.ParseDecimal(ImportCells.Get(cells, "credit_days")) is < 0m)
            w.Add("NEGATIVE_DROPPED");
        foreach (var (k, cap) in new[] { ("mailing_name", 200), ("address", 400), ("email", 200) })
        {
            var raw = ImportCells.Get(cells, k);
            // These caps equal the Clean lengths in BuildRequest, so the warning appears when that
            // field will be cut.
            if (raw is not null && raw.Trim().Length > cap)
            {
                w.Add("TEXT_TRUNCATED");
                break;
            }
        }

        return w;
    }

    /// <summary>
    /// The wire body for a create.
    /// </summary>
    public static CreatePartyRequest BuildRequest(IReadOnlyDictionary<string, string> cells,
        string code, string? companyCountry)
    {
        // Falls back to CUSTOMER for an unknown kind, although Plan rejects such rows.
        var kind = TalroriaKind(ImportCells.Get(cells, "kind")) ?? "CUSTOMER";
        var clean = ImportCells.Clean(ImportCells.Get(cells, "name"), 200, out _) ?? "";
        var mailing = ImportCells.Clean(ImportCells.Get(cells, "mailing_name"), 200, out _);
        // Negative credit values are dropped, not written.
        var limit = ImportCells.ParseDecimal(ImportCells.Get(cells, "credit_limit"));
        // Days are capped and truncated, not rounded: 45.9 gives 45, 5000 gives 3650, and -2 gives
        // null.
        var days = ImportCells.ParseDecimal(ImportCells.Get(cells, "credit_days"));
        // Arguments are positional. The mailing name is sent only when its name key differs from
        // the name's, so a mailing name that differs only in form is dropped.
        return new CreatePartyRequest(
            code,
            clean,
            kind,
            null,
            PartyKeys.Trn(ImportCells.Get(cells, "trn")),
            limit is >= 0m ? limit : null,
            days is >= 0m ? (int)decimal.Truncate(Math.Min(days.Value, 3650m)) : null,
            "CREDIT",
            ImportCells.Clean(ImportCells.Get(cells, "phone"), 60, out _),
            ImportCells.Clean(ImportCells.Get(cells, "mobile"), 60, out _),
            ImportCells.Clean(ImportCells.Get(cells, "email"), 200, out _),
            ImportCells.Clean(ImportCells.Get(cells, "address"), 400, out _),
            null,
            null,
            string.IsNullOrWhiteSpace(companyCountry) ? null : companyCountry,
            null,
            null,
            null,
            null,
            mailing is not null && NameKey.Of(mailing) != NameKey.Of(clean) ? mailing : null,
            null, null, null, null, null, null, null, null,
            false,
            null, null, null, null, null, null, null, null, null,
            null,
            false);
    }

    /// <summary>
    /// Example: SUPPLIER and " 42 " give "OG-S-00042". Ids longer than five characters are not cut.
    /// </summary>
    public static string ExplicitCode(string talroriaKind, string oldId) =>
        (talroriaKind == "SUPPLIER" ? "OG-S-" : "OG-C-") + oldId.Trim().PadLeft(5, '0').ToUpperInvariant();

    /// <summary>
    /// Id is null for an earlier row that has not resolved to a party; RowNo is null for existing
    /// parties.
    /// </summary>
    private sealed record Candidate(Guid? Id, int? RowNo, string TalroriaKind, string NameKey, string? Trn,
        IReadOnlySet<string> Phones, bool Active);

    /// <summary>
    /// Three ordinal lookups; a candidate is listed under each of its phones, once under its TRN
    /// and once under its name key.
    /// </summary>
    private sealed class Index
    {
        private readonly Dictionary<string, List<Candidate>> _trn = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<Candidate>> _phone = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<Candidate>> _name = new(StringComparer.Ordinal);

        public void Add(Candidate c)
        {
            // A null TRN and an empty name key are not indexed.
            if (c.Trn is not null) Put(_trn, c.Trn, c);
            foreach (var phone in c.Phones) Put(_phone, phone, c);
            if (c.NameKey.Length > 0) Put(_name, c.NameKey, c);
        }

        private static void Put(Dictionary<string, List<Candidate>> d, string k, Candidate c)
        {
            if (!d.TryGetValue(k, out var list)) d[k] = list = new List<Candidate>();
            list.Add(c);
        }

        public IEnumerable<Candidate> ByTrn(string trn) =>
            _trn.TryGetValue(trn, out var list) ? list : Enumerable.Empty<Candidate>();

        public IEnumerable<Candidate> ByName(string key) =>
            _name.TryGetValue(key, out var list) ? list : Enumerable.Empty<Candidate>();

        public IEnumerable<Candidate> ByPhone(IReadOnlySet<string> phones) =>
            phones.SelectMany(k => _phone.TryGetValue(k, out var list) ? list : Enumerable.Empty<Candidate>()).Distinct();
    }
}
