using System.Text.Json.Serialization;

namespace Talroria.Edge.Licensing;

/// <summary>
/// Eine offene Lizenz-Anfrage, zu der noch keine passende Antwort vorliegt. Der Nonce ist
/// die Kopplung zwischen der Anfrage und der Antwort.
/// </summary>
public sealed record PendingOfflineRequest(
	[property: JsonPropertyName("nonce")] string Nonce,
	[property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt);
