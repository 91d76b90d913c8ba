using System.Text.Json.Serialization;

namespace Talroria.Edge.Security.Objects;

/// <summary>
/// What a route needs — the object:action read off the catalog pair every
/// admission decision already carried, resolved to the legacy key until the
/// profile carries object rows for human routes.
/// </summary>
public sealed record Requirement([property: JsonPropertyName("object")] string Object, [property: JsonPropertyName("action")] string Action, [property: JsonPropertyName("legacy")] string Legacy)
{
    /// <summary>
    /// Gives the object:action form used in Explain details; the legacy key is left out, so two
    /// requirements with equal text can differ in Legacy.
    /// </summary>
    public override string ToString() => Object + ":" + Action;
}
