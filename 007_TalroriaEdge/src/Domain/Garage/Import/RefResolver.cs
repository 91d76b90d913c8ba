using System.Text.Json;

namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>
/// Resolves legacy PARTY and VEHICLE ids against the rows planned in the
/// current run first, and against the id map second, so it works whether the
/// target is planned in this run or imported in an earlier one.
/// </summary>
internal sealed class RefResolver
{
    private readonly ImportPlanInput _input;
    private readonly Dictionary<string, PlannedRow> _parties;
    private readonly Dictionary<Guid, StagedRow> _partyRows;
    private readonly Dictionary<string, PlannedRow> _vehicles;
    private readonly Dictionary<Guid, PartySnap> _snaps;

    public RefResolver(ImportPlanInput input)
    {
        _input = input;
        // Key the first PARTY row per old id.
        _parties = input.PlannedOf("PARTY")
            .GroupBy(p => p.SourceKey)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        _partyRows = input.RowsOf("PARTY").ToDictionary(r => r.Id);

        _vehicles = input.PlannedOf("VEHICLE")
            .GroupBy(p => p.SourceKey)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        _snaps = input.Parties.ToDictionary(p => p.Id);
    }

    /// <summary>
    /// PARTY: returns (false, false) for a missing/blank/"1" legacy id or an
    /// unresolved one; otherwise (true, customerBearing) where customerBearing
    /// says the target row is a customer.
    /// </summary>
    public (bool Resolved, bool CustomerBearing) Party(string? oldId)
    {
        var t = oldId?.Trim();
        // "1" is treated like a blank id and resolves to nothing.
        if (string.IsNullOrEmpty(t) || t == "1")
        {
            return (false, false);
        }

        if (_parties.TryGetValue(t, out var row))
        {
            var writes = ImportPlanner.WillExist(row.Effective);
            if (!writes)
            {
                return (false, false);
            }

            // Customer-bearing comes from the staged row's kind cell.
            var @true = _partyRows.TryGetValue(row.RowId, out var staged) &&
                        PartyPlanner.TalroriaKind(ImportCells.Get(staged.Cells, "kind")) == "CUSTOMER";
            // The flag reflects only the staged row's kind cell mapped to "CUSTOMER"; a missing
            // staged row or any other kind yields false, not an error.
            return (true, @true);
        }

        // Only a live id map entry counts as resolved; a planned row that will not exist returns
        // before this and never falls back to the map.
        if (_input.MapOf("PARTY", t) is { Live: true } snap)
        {
            var live = _snaps.TryGetValue(snap.TargetId, out var p) &&
                       p.Kind is "CUSTOMER" or "BOTH";
            // Resolved but not customer-bearing: the target exists, yet the party is active as a
            // customer only when its snapshot kind is CUSTOMER or BOTH and it is active.
            return (true, live && p!.IsActive);
        }

        return (false, false);
    }

    /// <summary>
    /// VEHICLE: true when the legacy id resolves to a vehicle that will exist.
    /// </summary>
    public bool Vehicle(string? oldId)
    {
        var t = oldId?.Trim();
        if (string.IsNullOrEmpty(t))
        {
            return false;
        }

        if (_vehicles.TryGetValue(t, out var row))
        {
            // A planned vehicle decides the answer even when it will not exist; the id map is
            // consulted only for ids not planned in this run.
            return ImportPlanner.WillExist(row.Effective);
        }

        return _input.MapOf("VEHICLE", t) is { Live: true };
    }
}
