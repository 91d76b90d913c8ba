using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>The run-level settings the planner needs (a slim view of the contract's ImportRunSettings).</summary>
public sealed record ImportSettings(string DialCode, string DefaultPlateRegion, DateOnly? Cutover, string Currency, bool SeriesCustomer, bool SeriesSupplier, int MaxYear);

/// <summary>Everything the planner needs: the settings, the staged rows, and the pre-apply snapshots (parties / items / vehicles) and operator-map refs.</summary>
public sealed class ImportPlanInput
{
    /// <summary>
    /// Nothing in this record is read by the members of this class; Settings only passes the
    /// run-level values through to the planner.
    /// </summary>
    public required ImportSettings Settings { get; init; }
    /// <summary>Staged rows per entity, each set sorted ascending by source_rowno (ordinal key compare).</summary>
    public required IReadOnlyDictionary<string, IReadOnlyList<StagedRow>> Rows { get; init; }
    /// <summary>
    /// Party, item and vehicle snapshots are the state before the run is applied, so rows created
    /// in this run are not in them.
    /// </summary>
    public required IReadOnlyList<PartySnap> Parties { get; init; }
    public required IReadOnlyList<ItemSnap> Items { get; init; }
    public required IReadOnlyList<VehicleSnap> Vehicles { get; init; }
    /// <summary>Operator import_map refs keyed (entity, sourcekey).</summary>
    public required IReadOnlyDictionary<(string Entity, string Key), MapSnap> Map { get; init; }
    // The planner's fold of planned parties/items/etc. across the run (filled as the entity order proceeds).
    public Dictionary<string, IReadOnlyList<PlannedRow>> Planned { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// An entity with no staged rows yields an empty list rather than null, so callers can loop
    /// over it without a key check.
    /// </summary>
    public IReadOnlyList<StagedRow> RowsOf(string entity) => Rows.TryGetValue(entity, out var r) ? r : Array.Empty<StagedRow>();
    /// <summary>The planned set of an entity so far (this or an earlier entity in the order); empty if not yet planned.</summary>
    public IReadOnlyList<PlannedRow> PlannedOf(string entity) => Planned.TryGetValue(entity, out var p) ? p : Array.Empty<PlannedRow>();
    /// <summary>
    /// The lookup needs both the entity and the source key, so the same key under another entity
    /// never matches; a miss gives null.
    /// </summary>
    public MapSnap? MapOf(string entity, string key) => Map.TryGetValue((entity, key), out var r) ? r : null;
}

/// <summary>
/// One planned row — the output of the pure planner, the decisions of a <c>garage_import_row</c>. Holds the
/// derived action (the contract's <see cref="ImportDecision"/>), the operator decision (null = none recorded / applied),
/// the match resolution, and the deterministic <c>map_hash</c>; the persistence event supplies the audit stamps
/// (planned_by / planned_at / row_id etc.). Its <see cref="Effective"/> is the action unless a KO decision overrides it.
/// </summary>
public sealed record PlannedRow(Guid RowId, string Entity, int RowNo, string SourceKey,
                                string Action, string ReasonCode, IReadOnlyList<string> Warnings,
                                int? MergeRowNo, string? MatchTable, Guid? MatchId, string? MatchBasis,
                                string MapHash, string? Decision)
{
    /// <summary>The effective outcome: <see cref="ImportPlanner.Effective"/> (a KO skip_override/create_override overrides the planner's action).</summary>
    public string Effective => ImportPlanner.Effective(Action, ReasonCode, Decision, MatchId, MergeRowNo);
}

/// <summary>A run-level blocker finding (ordinal code + raw file-relative ref), not tied to one row.</summary>
public sealed record ImportBlocker(string Code, string Message, string? File = null);

/// <summary>
/// Rows and Blockers are separate lists because a blocker belongs to the whole run, not to one
/// planned row.
/// </summary>
public sealed record ImportPlanResult(IReadOnlyList<PlannedRow> Rows, IReadOnlyList<ImportBlocker> Blockers);
