namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The raw query parameters, normalized into one value type.
/// </summary>
internal sealed record ClaimsQuery(
    string? From = null,
    string? To = null,
    string? Insurer = null,
    string? Status = null,
    string? Branch = null,
    string? Q = null,
    string? AsOf = null);

/// <inheritdoc cref="ClaimsQuery" />
internal sealed record InsurerAgeingQuery(
    string? Insurer = null,
    string? Branch = null,
    string? AsOf = null);

/// <inheritdoc cref="ClaimsQuery" />
internal sealed record ExcessInvoicesQuery(
    string? From = null,
    string? To = null,
    string? Status = null,
    string? Branch = null,
    string? Q = null,
    string? AsOf = null);
