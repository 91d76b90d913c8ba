/*
 * Immutable record summarising one technician's line count and planned versus clocked hours, with
 * hours kept as text.
 */
namespace Talroria.Contracts;

public record JobSheetTechnicianDto(
    string Name,
    int Lines,
    string PlannedHours,
    string ClockedHours);
