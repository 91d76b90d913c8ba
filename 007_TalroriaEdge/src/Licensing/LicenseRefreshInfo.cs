using System.Text.Json.Serialization;

namespace Talroria.Edge.Licensing;

/// <summary>
/// Outcome des letzten kontaktlosen Erneuerungsversuchs — reine Sicht-Information.
/// </summary>
public sealed record LicenseRefreshInfo(
	[property: JsonPropertyName("at")] DateTimeOffset At,
	[property: JsonPropertyName("outcome")] string Outcome,
	[property: JsonPropertyName("message")] string? Message,
	[property: JsonPropertyName("revision")] long? Revision);
