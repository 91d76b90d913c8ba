/*
 * Request records for creating and updating a price list; both default to a SALES list in AED,
 * with validity dates carried as optional strings.
 */
namespace Talroria.Contracts;

/// <summary>
/// Code appears only here, so it is fixed at creation.
/// </summary>
public record CreatePriceListRequest(
    string Code,
    string Name,
    string Kind = "SALES",
    string Currency = "AED",
    string? ValidFrom = null,
    string? ValidTo = null,
    string? BasedOnCode = null,
    decimal? BasedOnPct = null,
    bool IsDefault = false);

/// <summary>
/// Adds IsActive, which defaults to true when omitted.
/// </summary>
public record UpdatePriceListRequest(
    string Name,
    string Kind = "SALES",
    string Currency = "AED",
    string? ValidFrom = null,
    string? ValidTo = null,
    string? BasedOnCode = null,
    decimal? BasedOnPct = null,
    bool IsDefault = false,
    bool IsActive = true);
