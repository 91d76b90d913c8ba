/*
 * Request to update one rack, given by warehouse and rack code.
 */
namespace Talroria.Contracts
{

    public record UpdateRackRequest(
        string WarehouseCode,
        string Code,
        string? Description  = null,
        string? CapacityNote = null,
        bool    IsActive     = true);
}
