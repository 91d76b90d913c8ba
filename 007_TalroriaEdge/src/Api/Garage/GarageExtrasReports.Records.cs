/*
 * Holds the raw query-string values for the two garage reports as unparsed text, each null when
 * the caller leaves it out.
 */
namespace Talroria.Edge.Api.Garage;

internal sealed record SupplementQuery(
    string? From = null, string? To = null, string? Payer = null, string? Branch = null,
    string? Q = null, string? IncludeAll = null, string? AsOf = null);

/// <summary>
/// The day and kilometre values are parsed later as whole numbers, with defaults when absent.
/// </summary>
internal sealed record ServiceDueQuery(
    string? WithinDays = null, string? NotSeenDays = null, string? KmWindow = null,
    string? Q = null, string? Branch = null, string? AsOf = null);
