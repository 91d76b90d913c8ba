/*
 * Immutable exchange-rate records, with each rate date carried as a string.
 */
namespace Talroria.Contracts;

public record FxRateDto(Guid Id, string Currency, string RateDate, decimal Rate);
public record FxRateLatestDto(string Currency, string RateDate, decimal Rate, bool IsBase);
/// <summary>
/// RateDate may be omitted, leaving it null.
/// </summary>
public record UpsertFxRateRequest(string Currency, decimal Rate, string? RateDate = null);
