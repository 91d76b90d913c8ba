using System;
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>
/// The part of the work that is done in memory: it decides what each row will become.
/// Everything about the old records (which already exist, which are old, who owns a car)
/// is read from the database first, into the objects the caller passes in, and nothing
/// here talks to the database. So the same input always gives the same answer, and the
/// decisions can be checked without a database.
/// </summary>
public static class ImportPlanner
{
    // ---------------------------------------------------------------- actions

    public const string Create = "CREATE";
    /// <summary>
    /// Action values are compared as exact strings, so their spelling and case are part of the
    /// contract.
    /// </summary>
    public const string Link = "LINK";
    public const string Merge = "MERGE";
    public const string Unchanged = "UNCHANGED";
    public const string NeedsDecision = "NEEDS_DECISION";
    public const string Reject = "REJECT";
    public const string Skip = "SKIP";
    public const string ChangedInOld = "CHANGED_IN_OLD";

    /// <summary>
    /// Every action a planned row can carry. Code that filters or validates by action should take
    /// it from this list.
    /// </summary>
    public static readonly IReadOnlyList<string> Actions =
        new[] { Create, Link, Merge, Unchanged, NeedsDecision, Reject, Skip, ChangedInOld };

    /// <summary>
    /// Only these three can be chosen by a person for a NEEDS_DECISION row. MERGE is never chosen
    /// directly; it comes from a LINK with only a file row to join.
    /// </summary>
    public static readonly IReadOnlyList<string> Decisions = new[] { Link, Create, Skip };

    // ---------------------------------------------------------------- order of work

    public static readonly IReadOnlyList<IEntityPlanner> Registry = new IEntityPlanner[]
    {
        new PartyPlanner(),
        new BalancePlanner(),
        new ItemPlanner("ITEM"),
        new ItemPlanner("SERVICE"),
        new StockPlanner(),
        new VehiclePlanner(),
        new JobPlanner(),
        new JobLinePlanner(),
    };

    /// <summary>
    /// The planners run strictly in Registry order. Each one reads input.Planned for the entities
    /// before it, so moving a planner up the list makes it see no plan for entities it depends on.
    /// </summary>
    public static ImportPlanResult PlanAll(ImportPlanInput input)
    {
        // Rows and blockers stay in two separate lists. A blocker is not tied to a planned row.
        var rows = new List<PlannedRow>();
        var blockers = new List<ImportBlocker>();
        foreach (var planner in Registry)
        {
            // This mutates the caller's input. After PlanAll, input.Planned holds every entity's
            // rows, keyed by planner.Entity. A second planner with the same Entity would replace
            // the first one's rows there.
            var r = planner.Plan(input);
            // A later entity needs to know what became of an earlier one (a customer that
            // is to be created already exists from the point of view of the jobs that
            // will point at them). The rows of each entity are worked out once and
            // handed on from here.
            input.Planned[planner.Entity] = r.Rows;
            // Rows are gathered in registry order, and within an entity in the order its planner
            // returned them.
            rows.AddRange(r.Rows);
            // Blockers do not stop the loop. Every planner still runs, so all problems are
            // reported in one pass.
            blockers.AddRange(r.Blockers);
        }
        return new ImportPlanResult(rows, blockers);
    }

    // ---------------------------------------------------------------- the merge reviews

    /// <summary>The answer a new row gets when nobody has chosen one.</summary>
    public static string DefaultDecision(string reasonCode) =>
        reasonCode is "PLATE_MATCH_VIN_DIFFERS" or "TYPE_DIFFERS"
            ? Skip
            : Create;

    /// <summary>
    /// Whether a decision may be offered for a row. LINK always needs the thing it
    /// would join; CREATE is not offered where the plate or the type differs.
    /// </summary>
    public static bool Offers(string? reasonCode, Guid? matchId, int? mergeRowNo, string? decision) =>
        decision switch
        {
            Link => matchId is not null || mergeRowNo is not null,
            Create => reasonCode is not ("PLATE_MATCH_VIN_DIFFERS" or "TYPE_DIFFERS"),
            Skip => true,
            _ => false,
        };

    /// <summary>
    /// What the row will be. A LINK with no record to link to, but with a row of the
    /// file to join, is a MERGE.
    /// </summary>
    public static string Effective(
        string? action, string? reasonCode, string? decision, Guid? matchId = null, int? mergeRowNo = null) =>
        action is not NeedsDecision
            ? action!
            : (decision ?? DefaultDecision(reasonCode!)) switch
            {
                Link when matchId is null && mergeRowNo is not null => Merge,
                var d => d,
            };

    // ---------------------------------------------------------------- the common outcomes

    internal static PlannedRow Row(
        StagedRow s,
        string action,
        string? reason,
        IEnumerable<string>? warnings = null,
        int? mergeRowNo = null,
        string? matchTable = null,
        Guid? matchId = null,
        string? basis = null,
        string? mapHash = null) => new(
            s.Id,
            s.Entity,
            s.RowNo,
            s.SourceKey,
            action,
            reason,
            (warnings ?? []).Distinct(StringComparer.Ordinal).ToList(),
            mergeRowNo,
            matchTable,
            matchId,
            basis,
            mapHash ?? s.ContentHash,
            action is NeedsDecision ? s.Decision : null);

    /// <summary>
    /// An old id that already has a map row: this very row was imported on an earlier
    /// try. UNCHANGED if the old record has not been touched since, CHANGED_IN_OLD if
    /// it has. Either way the link already exists and nothing is added twice.
    /// </summary>
    internal static PlannedRow? MapHit(ImportPlanInput input, StagedRow s, string mapEntity, string targetTable, string mapHash)
    {
        // The map is looked up by the old key within one entity's map, so the same old number used
        // by two different entities never collides.
        var hit = input.MapOf(mapEntity, s.SourceKey);
        // A map row that is not live counts as no hit. The row then goes through the normal
        // matching, as if it had never been imported.
        if (hit is null || !hit.Live)
        {
            // Null tells the caller to go on with its own checks; it does not mean the row is
            // rejected.
            return null;
        }
        // The hashes are compared byte for byte, with no culture rules. Any change in the hashed
        // content, even in letter case, reads as CHANGED_IN_OLD. Both outcomes keep the existing
        // target id, so a rerun never plans a second record.
        return !string.Equals(hit.ContentHash, mapHash, StringComparison.Ordinal)
            ? Row(s, ChangedInOld, "CHANGED_IN_OLD_APP",
                matchTable: targetTable, matchId: hit.TargetId, basis: "MAP", mapHash: mapHash)
            : Row(s, Unchanged, "ALREADY_IMPORTED",
                matchTable: targetTable, matchId: hit.TargetId, basis: "MAP", mapHash: mapHash);
    }

    /// <summary>A row with no usable old number, or with one already seen in the file,
    /// cannot be imported.</summary>
    internal static PlannedRow? KeyProblem(StagedRow s, HashSet<string> seenKeys) =>
        s.SourceKey.StartsWith("?row", StringComparison.Ordinal)
            ? Row(s, Reject, "OLD_ID_REQUIRED")
            : !seenKeys.Add(s.SourceKey) ? Row(s, Reject, "DUPLICATE_OLD_ID") : null;

    /// <summary>
    /// Whether an action means the row will exist when everything is done. It is what
    /// decides whether a reference to this row from another one may stay a reference or
    /// has to be left out: a job never points at something that will not be there.
    /// </summary>
    internal static bool WillExist(string effective) =>
        effective is Create or Link or Merge or Unchanged or ChangedInOld;
}
