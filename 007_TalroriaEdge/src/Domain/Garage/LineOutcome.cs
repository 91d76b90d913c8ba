namespace Talroria.Edge.Domain.Garage;

/// <summary>A closed line's review outcome, as WorkTime.LineOutcomes reports it and the work store accepts it.</summary>
public static class LineOutcome
{
    public const string Done = "DONE";
    public const string NotNeeded = "NOT_NEEDED";
    public const string Carried = "CARRIED";
}
