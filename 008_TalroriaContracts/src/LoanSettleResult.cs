/*
 * Reports which advance was settled, the amount settled, and the posted document's Guid and
 * number.
 */
namespace Talroria.Contracts;

public record LoanSettleResult(
    Guid    AdvanceId,
    decimal Settled,
    Guid    DocId,
    string  DocNo
);
