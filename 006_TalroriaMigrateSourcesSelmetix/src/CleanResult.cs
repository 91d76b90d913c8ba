using Talroria.Contracts;

namespace Talroria.Migrate.Sources.Selmetix;

/// <summary>
/// Outcome of cleaning one issuance, plus zero or more <see cref="Issues"/>.
/// </summary>
public sealed class CleanResult
{
    public Disposition Disposition { get; set; }
    public DocSubmitRequest? Request { get; set; }
    /// <summary>
    /// The cleaned header proposed for a <see cref="Disposition.NeedsFix"/> result.
    /// </summary>
    public DocSubmitRequest? Proposed { get; set; }
    /// <summary>Human-readable account of the substitutions behind <see cref="Proposed"/>.</summary>
    public string? ProposedNote { get; set; }
    public DocSubmitRequest? FollowUp { get; set; }
    public string? SkipReason { get; set; }
    /// <summary>
    /// Never replaced, only appended to.
    /// </summary>
    public List<Issue> Issues { get; } = new();
    public List<string> Notes { get; } = new();
    /// <summary>
    /// Reflects only the first issue added, so the order issues are appended decides it; empty when
    /// there are none.
    /// </summary>
    public string PrimaryCode => Issues.Count > 0 ? Issues[0].Code : "";
}
