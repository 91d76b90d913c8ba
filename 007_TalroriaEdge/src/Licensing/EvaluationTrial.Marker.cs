namespace Talroria.Edge.Licensing;

public sealed partial class EvaluationTrial
{
    /// <summary>One marker: the clock start that never moves, and the sticky
    /// "holds a paid licence" flag. Union-merged with "earliest start wins" -
    /// a file wipe, reinstall or another Windows user can never ADD trial time.</summary>
    internal sealed record Marker(DateTimeOffset? Start, bool Licensed)
    {
        public static readonly Marker Empty = new(null, false);

        public Marker Merge(Marker? other) =>
            other is null ? this : new(Earliest(Start, other.Start), Licensed || other.Licensed);

        private static DateTimeOffset? Earliest(DateTimeOffset? a, DateTimeOffset? b)
        {
            if (a is null) return b;
            if (b is null) return a;
            return a.Value < b.Value ? a : b;
        }
    }
}
