/*
 * Request record carrying InPerson, Phone, WhatsApp and Threshold settings, where every parameter
 * defaults to null so any may be left out.
 */
namespace Talroria.Contracts
{
    public record SaveApprovalProofSettingsRequest(
        string InPerson = null,
        string? Phone = null,
        string? WhatsApp = null,
        decimal? Threshold = null
    );
}
