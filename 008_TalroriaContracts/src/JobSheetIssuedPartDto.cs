/*
 * Immutable record describing one issued part, with quantity kept as text alongside its unit and
 * source.
 */
namespace Talroria.Contracts;

public record JobSheetIssuedPartDto(
    string ItemCode,
    string Description,
    string Qty,
    string Uom,
    string Source);
