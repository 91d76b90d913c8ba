namespace Talroria.Contracts;

/// <summary>POS sale request. One document, multiple pay-rows (cash part + card part).</summary>
public record PosSaleRequest(
    Guid ShiftId,
    List<PosSaleLine> Lines,
    List<PosPayment> Payments,
    string? ClientRef = null,
    string? Terminal = null,
    string? Date = null,
    string? PartyCode = null);
