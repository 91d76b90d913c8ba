/*
 * Carries a summary of one draft document as plain data.
 */
namespace Talroria.Contracts;

/// <summary>
/// Date is text, so callers format and parse it themselves.
/// </summary>
public record YearEndDraftDto(Guid DocId, string TypeName, string DocNo, string Date, string PartyName, decimal Total);
