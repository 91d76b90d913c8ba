/*
 * Immutable record of a required Date string and decimal Value, with nullable Delta and DocNo.
 */
namespace Talroria.Contracts;

public sealed record CarFileOdoDto(
    string Date,
    decimal Value,
    decimal? Delta,
    string? DocNo
);
