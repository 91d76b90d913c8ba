namespace Talroria.Edge.Security.Objects;

/// <summary>
/// Why a check came out the way it did — kept alongside every decision so
/// screens can explain themselves ("Needs Purchase register view") and the admin
/// Effective-Access inspector has something to print. The bool alone forces
/// every caller to invent its own wording; the reason travels with the answer.
/// </summary>
public sealed record AccessReason(bool Allowed, string Source, string Detail)
{
    /// <summary>Which layer produced the answer: "admin", "user-override",
    /// "role-override", "role-grant", "user-flag", "implied", "view-gate", "none".</summary>
    public string Source { get; init; } = Source;
}
