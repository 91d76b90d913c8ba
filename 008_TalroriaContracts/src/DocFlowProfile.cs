namespace Talroria.Contracts;

/// <summary>The client-agnostic DTO for one named profile. Id identifies the profile; Name is the display label.</summary>
/// <param name="EngineGated">The knob paths the engine does NOT yet apply, so a client can grey/flag them.</param>
public sealed record DocFlowProfile(string Id, string Name, string? Description, DocFlowPolicyDto Patch,
    IReadOnlyList<string> EngineGated);
