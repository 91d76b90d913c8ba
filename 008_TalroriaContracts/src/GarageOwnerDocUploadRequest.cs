/*
 * Uploads a new document with its file content as Base64 text; only DocType, Filename and Base64
 * lack null defaults.
 */
namespace Talroria.Contracts
{
    public record GarageOwnerDocUploadRequest(
        string DocType,
        string Filename,
        string Base64,
        string? Mime = null,
        string? DocNo = null,
        string? IssuedOn = null,
        string? ExpiresOn = null,
        string? Notes = null,
        int? RemindDays = null
    );
}
