/*
 * Immutable record for one numbered job sheet line; callers omitting the trailing arguments get a
 * null item code, section "SERVICES" and null hours.
 */
namespace Talroria.Contracts;

public record JobSheetLineDto(
    int LineNo,
    string Description,
    string Qty,
    string Uom,
    string Origin,
    string Status,
    string Technicians,
    string? ItemCode = null,
    string Section = "SERVICES",
    string? Hours = null
);
