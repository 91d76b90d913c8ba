namespace Talroria.Contracts;

/// <summary>One pay-row of a POS sale. Multiple rows of the same sale = multi-method / split tender.</summary>
public record PosPayment(string Mode, decimal Amount, string? ModeCode = null, string? Ref = null);
