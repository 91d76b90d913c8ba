/*
 * Immutable record carrying the descriptive fields of one permission action.
 */
namespace Talroria.Edge.Security.Objects;

public sealed record PermAction(string Name, string Label, string Inherits,
   bool Special, string Risk, string Source, string Enforcement)
{
}
