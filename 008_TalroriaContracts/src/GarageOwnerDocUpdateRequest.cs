/*
 * Edits a document's details without file content; every field except DocType defaults to null.
 */
namespace Talroria.Contracts
{
    public record GarageOwnerDocUpdateRequest(
        string DocType,
        string? DocNo = null,
        string? IssuedOn = null,
        string? ExpiresOn = null,
        string? Notes = null,
        int? RemindDays = null
    );
}
