/*
 * Applies the rules around garage insurance claims. A claim is locked once a live SUBMITTED or
 * AMENDED document is its excess invoice, or is an SI or PFI to the insurer on the same job.
 * LockingDocPredicate holds that rule as SQL text with the aliases d and c, and the two lock
 * queries write the same condition inline. The class also sets the insurer deduction on a draft
 * insurer invoice, reads the company's insurance setting with defaults, and splits billable line
 * totals between the job card and the invoice once the excess is taken off.
 */
namespace Talroria.Edge.Domain.Garage;

using System.Text.Json;
using Dapper;
using Npgsql;

public sealed record GarageInsuranceSetting(Guid? ExcessItemId, string DefaultExcessVatMode, bool InsurerShareExemptFromRelease);

public static class GarageInsuranceClaims
{
    /// <summary>
    /// Only valid inside SQL that names the document table d and the claim table c.
    /// </summary>
    internal const string LockingDocPredicate = """
        d.company_id = c.company_id AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
          AND (d.id = c.excess_invoice_id
               OR (d.garage_job_id = c.garage_job_id AND d.party_id = c.insurer_party_id AND d.doc_type IN ('SI', 'PFI')))
        """;

    /// <summary>
    /// Returns the numbers of the locking documents for one claim, ordered by date and then number;
    /// an empty list means nothing locks the claim.
    /// </summary>
    public static async Task<IReadOnlyList<string>> LockingDocNosAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid claimId, CancellationToken ct)
        => (await conn.QueryAsync<string>(new CommandDefinition("""
            SELECT d.doc_no
            FROM garage_insurance_claim c
            JOIN doc d ON d.company_id = c.company_id AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
              AND (d.id = c.excess_invoice_id
                   OR (d.garage_job_id = c.garage_job_id AND d.party_id = c.insurer_party_id AND d.doc_type IN ('SI', 'PFI')))
            WHERE c.id = @ClaimId
            ORDER BY d.doc_date, d.doc_no
            """, new { ClaimId = claimId }, tx, cancellationToken: ct))).AsList();

    public static async Task<IReadOnlySet<Guid>> LockedJobIdsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, IReadOnlyCollection<Guid> jobIds, CancellationToken ct)
    {
        // An empty job list returns at once, without a query.
        if (jobIds.Count == 0) return new HashSet<Guid>();
        var rows = await conn.QueryAsync<Guid>(new CommandDefinition("""
            SELECT c.garage_job_id
            FROM garage_insurance_claim c
            WHERE c.company_id = @CompanyId AND c.garage_job_id = ANY(@JobIds) AND NOT c.is_deleted
              AND EXISTS (SELECT 1 FROM doc d WHERE d.company_id = c.company_id AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
              AND (d.id = c.excess_invoice_id
                   OR (d.garage_job_id = c.garage_job_id AND d.party_id = c.insurer_party_id AND d.doc_type IN ('SI', 'PFI'))))
            """, new { CompanyId = companyId, JobIds = jobIds.ToArray() }, tx, cancellationToken: ct));
        // A job with several locked claims appears once, because the rows are gathered into a set.
        return rows.ToHashSet();
    }

    /// <summary>
    /// Touches only a DRAFT SI to the claim's insurer on the same job and leaves everything else
    /// alone. The discount is the excess net, or 0 when the claim already points at a different
    /// insurer invoice that is live, so the excess is taken off only once. With excess_net 100, a
    /// first draft gets 100; once the claim records a submitted invoice A, a second draft B gets 0.
    /// </summary>
    public static Task NormalizeInsurerDeductionAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition("""
            UPDATE doc d
            SET doc_discount = CASE WHEN c.insurer_invoice_id IS NOT NULL AND c.insurer_invoice_id <> d.id
                                     AND EXISTS (SELECT 1 FROM doc p WHERE p.id = c.insurer_invoice_id AND p.status IN ('SUBMITTED', 'AMENDED') AND NOT p.is_deleted)
                                THEN 0 ELSE c.excess_net END
            FROM garage_insurance_claim c
            WHERE d.id = @DocId AND d.company_id = @CompanyId AND d.doc_type = 'SI' AND d.status = 'DRAFT'
              AND c.company_id = d.company_id AND c.garage_job_id = d.garage_job_id AND c.insurer_party_id = d.party_id AND NOT c.is_deleted
            """, new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct));

    public static async Task<GarageInsuranceSetting> LoadSettingAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
    {
        // The exemption is read only when the JSON value is a real boolean; anything else yields
        // null.
        var row = await conn.QuerySingleOrDefaultAsync<(string? ItemId, string? Mode, bool? Exempt)?>(new CommandDefinition("""
            SELECT value->>'excessItemId' AS ItemId, value->>'defaultExcessVatMode' AS Mode,
                   CASE WHEN jsonb_typeof(value -> 'insurerShareExemptFromRelease') = 'boolean'
                        THEN (value ->> 'insurerShareExemptFromRelease')::boolean END AS Exempt
            FROM app_setting
            WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted
            """, new { CompanyId = companyId, Key = "garage.insurance" }, tx, cancellationToken: ct));
        // A missing or non-Guid item id leaves ExcessItemId null.
        var itemId = row?.ItemId is not null && Guid.TryParse(row.Value.ItemId, out var id) ? (Guid?)id : null;
        // The mode is trimmed and upper-cased, and it is kept only if InsuranceExcessMath.IsMode
        // accepts it; otherwise it becomes INCLUSIVE.
        var mode = row?.Mode is { } m && InsuranceExcessMath.IsMode(m.Trim().ToUpperInvariant()) ? m.Trim().ToUpperInvariant() : "INCLUSIVE";
        // If there is no setting row or no boolean flag, the exemption defaults to true.
        return new GarageInsuranceSetting(itemId, mode, row?.Exempt ?? true);
    }

    /// <summary>
    /// Skips lines that are not billable. JC lines carry the excess net plus VAT, floored at zero,
    /// and the invoice gets the gross excess plus all other lines. For example, JC 1000, other 200,
    /// net 100, VAT 5 and gross 105 give JcShare 895 and InvoiceShare 305.
    /// </summary>
    public static (decimal JcShare, decimal InvoiceShare) Shares(
        IReadOnlyList<ServiceLineState> states,
        decimal excessNet,
        decimal excessVat,
        decimal excessGross)
    {
        decimal jcLines = 0m;
        decimal invoiceLines = 0m;
        foreach (var state in states)
        {
            if (!state.Billable) continue;
            if (state.Line.DocType == "JC") jcLines += state.Line.LineTotal;
            else invoiceLines += state.Line.LineTotal;
        }
        return (Math.Max(jcLines - (excessNet + excessVat), 0m), excessGross + invoiceLines);
    }
}
