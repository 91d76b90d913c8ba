/*
 * Immutable record of serial-unit counts: a total plus per-status tallies.
 */
namespace Talroria.Contracts;

public record SerialSummaryDto(
    int Total,
    int InStock,
    int Sold,
    int InService,
    int Replaced,
    int ReturnedSupplier,
    int Scrapped,
    int ExpiredWarranty);
