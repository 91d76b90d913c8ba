/*
 * Immutable record pairing a required DueDate string with nullable DueReading and KmLeft decimals.
 */
namespace Talroria.Contracts;

public sealed record CarFileNextServiceDto(
    string DueDate,
    decimal? DueReading,
    decimal? KmLeft
);
