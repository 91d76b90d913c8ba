namespace Talroria.Edge.Domain.Garage;

// F.8: the job list's state tiles. Every state belongs to exactly one, CANCELLED by document status
// first — the GarageJobState catalogue has no CANCELLED row (status cancel predates the state set), so
// a cancelled job's leftover intermediate state would otherwise miss every tile. KeySql is the list's CASE
// expression and KeyOf the API's row label, from the same assignment — one source, so the sidebar
// counts and the list can never disagree on a row. The pill states (ON_HOLD, CANCELLED) are listed in
// PillKeys.
public static class GarageJobTile
{
    public const string All = "ALL";
    public const string CheckIn = "CHECK_IN";
    public const string NonApproved = "NON_APPROVED";
    public const string Approved = "APPROVED";
    public const string OnHold = "ON_HOLD";
    public const string Wip = "WIP";
    public const string WorkDone = "WORK_DONE";
    public const string Invoiced = "INVOICED";
    public const string Delivered = "DELIVERED";
    public const string Cancelled = "CANCELLED";

    public static readonly string[] Keys = [All, CheckIn, NonApproved, Approved, OnHold, Wip, WorkDone, Invoiced, Delivered, Cancelled];
    public static readonly string[] PillKeys = [OnHold, Cancelled];

    // States wear their own names on badges and sidebar; only INTAKE reads better as a process name.
    public static string Word(string? stateCode, string? stateName) =>
        string.Equals(stateCode?.Trim(), "INTAKE", StringComparison.OrdinalIgnoreCase)
        || string.Equals(stateName?.Trim(), "Intake", StringComparison.OrdinalIgnoreCase)
            ? "Check-in"
            : string.IsNullOrWhiteSpace(stateName) ? stateCode ?? "Check-in" : stateName;

    private static readonly (string State, string Tile)[] ByState =
    [
        ("INTAKE", CheckIn),
        ("AWAITING_APPROVAL", NonApproved),
        ("APPROVED", Approved),
        ("ON_HOLD", OnHold),
        ("IN_PROGRESS", Wip),
        ("WORK_DONE", WorkDone),
        ("INVOICED", Invoiced),
        ("DELIVERED", Delivered),
        ("CANCELLED", Cancelled),
    ];

    public static string? KeyOf(string? stateCode, string? docStatus)
    {
        // Cancellation is checked before the state code, so a cancelled job keeps its CANCELLED
        // tile whatever intermediate state it was left in.
        if (string.Equals(docStatus, Cancelled, StringComparison.OrdinalIgnoreCase))
        {
            return Cancelled;
        }

        // A null or blank state with a status other than cancelled belongs to no tile, the same as
        // the ELSE NULL in KeySql.
        if (string.IsNullOrWhiteSpace(stateCode))
        {
            return null;
        }

        string code = stateCode.Trim();
        foreach ((string state, string tile) in ByState)
        {
            // State codes are trimmed and matched without regard to case; unknown codes give null.
            if (string.Equals(state, code, StringComparison.OrdinalIgnoreCase))
            {
                return tile;
            }
        }

        return null;
    }

    public static IReadOnlyList<string> StatesOf(string tile) =>
        ByState.Where(s => s.Tile == tile).Select(s => s.State).ToList();

    public static bool IsKey(string? key) => key != null && Keys.Contains(key, StringComparer.Ordinal);

    // The list's aggregate tile expression. Keys interpolate as literals (deterministic IN sets).
    public static string KeySql(string stateColumn, string statusColumn)
    {
        var sb = new System.Text.StringBuilder();
        // The cancelled-status branch comes first, matching KeyOf. The column names are
        // interpolated as raw SQL, so callers must pass fixed identifiers.
        sb.Append($"CASE WHEN {statusColumn} = 'CANCELLED' THEN '{Cancelled}'");
        // ALL is skipped because it is the first key and has no states; any tile with no state
        // would produce an empty IN list.
        foreach (string tile in Keys.Skip(1))
        {
            IReadOnlyList<string> states = StatesOf(tile);
            sb.Append($" WHEN {stateColumn} IN ({string.Join(", ", states.Select(s => $"'{s}'"))}) THEN '{tile}'");
        }

        sb.Append(" ELSE NULL END");
        return sb.ToString();
    }
}
