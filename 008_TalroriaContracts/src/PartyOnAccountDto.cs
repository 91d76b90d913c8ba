namespace Talroria.Contracts;

/// <summary>A customer or supplier's on-account (advance) balance and net balance.</summary>
public record PartyOnAccountDto(decimal AdvanceBalance, decimal NetBalance);
