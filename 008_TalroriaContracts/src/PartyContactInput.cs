/*
 * Contact input record: only Name is required; other fields default to null or false.
 */
namespace Talroria.Contracts
{
    public record PartyContactInput(string Name, string? Designation = null, string? Phone = null, string? Email = null, bool IsPrimary = false);
}
