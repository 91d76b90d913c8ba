/*
 * Record holding a reason code, its label and an AppliesTo string.
 */
namespace Talroria.Contracts;

public record StockReasonDto(
    string Code,
    string Label,
    string AppliesTo
);
