/*
 * Ledger definitions, plus debit and credit lines that point to a ledger by its Key.
 */
namespace Talroria.Migrate;

public sealed record ProofLedger(string Key, string Name, LedgerRole Role, string TalroriaCode, string? PartyCode = null);

public sealed record ProofLine(string LedgerKey, decimal Debit, decimal Credit);
