/*
 * Sums each party's receivable ledger entries for one company inside the caller's transaction,
 * counting only submitted or amended documents and skipping deleted entries and documents.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api.Garage;

/// <summary>What the owner still owes the shop.</summary>
internal static class GarageOwnerBalance
{
    internal static async Task<Dictionary<Guid, decimal>> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        IReadOnlyCollection<Guid> partyIds, CancellationToken ct)
    {
        var balances = new Dictionary<Guid, decimal>();
        // An empty list returns an empty dictionary without querying.
        if (partyIds.Count == 0) return balances;
        // Balance is debit minus credit, so a 500 debit and a 200 credit give 300 still owed.
        const string sql = """
            SELECT g.party_id AS PartyId, SUM(g.debit - g.credit) AS Balance
            FROM gl_entry g JOIN account ac ON ac.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND g.party_id = ANY(@PartyIds) AND ac.account_type = 'Receivable'
              AND d.status IN ('SUBMITTED','AMENDED') AND NOT g.is_deleted AND NOT d.is_deleted
            GROUP BY g.party_id
            """;
        // Parties with no matching entries get no key at all rather than a zero.
        foreach (var row in await conn.QueryAsync<BalanceRow>(new CommandDefinition(sql,
            new { CompanyId = companyId, PartyIds = partyIds.ToArray() }, transaction: tx, cancellationToken: ct)))
            balances[row.PartyId] = row.Balance;
        return balances;
    }

    /// <summary>
    /// Dapper fills these from the PartyId and Balance column aliases.
    /// </summary>
    private sealed class BalanceRow { public Guid PartyId { get; set; } public decimal Balance { get; set; } }
}
