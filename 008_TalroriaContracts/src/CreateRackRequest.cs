/*
 * Positional record where an omitted description and note stay null and the rack starts active.
 */
namespace Talroria.Contracts;

public record CreateRackRequest(string WarehouseCode, string Code, string? Description = null, string? CapacityNote = null, bool IsActive = true);
