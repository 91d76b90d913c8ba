using System.Text.RegularExpressions;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Printing;

/// The insurance-claim block of the garage Tax Invoice. Every name below is a bd= field.
/// Empty is returned when the document's job has no live claim. role names which side the
/// document serves: the insurer, the excess invoice, or neither; policy, police report and
/// accident date print only for the first two.
public static class GarageInsurancePrint
{
    /// <summary>
    /// The order matches the template's bd= names, and Empty() builds its map from this list. A key
    /// added here but missing from BlockAsync and Sample leaves those maps without it.
    /// </summary>
    public static readonly string[] Keys = ["role", "insurerName", "insurerNameAr",
        "insurerTrn", "policyNo", "claimNo", "lpoNo", "lpoDate", "policeReportNo",
        "accidentDate", "excessAmount", "excessVatMode", "excessNet", "excessVat",
        "excessGross", "excessInvoiceNo", "insurerInvoiceNo", "jobNo", "plate"];

    /// The bd= segment. jobNo drops the amendment suffix: "JC-1023/A1" prints as "JC-1023".
    public static async Task<Dictionary<string, object?>> BlockAsync(NpgsqlConnection conn,
        Guid companyId, Guid docId, CancellationToken ct)
    {
        // One row describes both sides; the role is computed, never stored, because the
        // party on the document and the invoice it points at are joined fields.
        const string sql = """
SELECT CASE WHEN c.excess_invoice_id = d.id THEN 'EXCESS'
            WHEN c.insurer_party_id = d.party_id THEN 'INSURER' ELSE '' END AS Role,
       ip.name AS InsurerName, ip.name_ar AS InsurerNameAr, ip.trn AS InsurerTrn,
       c.policy_no AS PolicyNo, c.claim_no AS ClaimNo, c.lpo_no AS LpoNo, c.lpo_date::text AS LpoDate,
       c.police_report_no AS PoliceReportNo, c.accident_date::text AS AccidentDate,
       c.excess_amount AS ExcessAmount, c.excess_vat_mode AS ExcessVatMode, c.excess_net AS ExcessNet,
       c.excess_vat AS ExcessVat, c.excess_gross AS ExcessGross,
       CASE WHEN ei.status IN ('SUBMITTED', 'AMENDED') THEN ei.doc_no END AS ExcessInvoiceNo,
       CASE WHEN ii.status IN ('SUBMITTED', 'AMENDED') THEN ii.doc_no END AS InsurerInvoiceNo,
       j.doc_no AS JobNo, v.plate_display AS Plate
FROM doc d
JOIN garage_insurance_claim c ON c.company_id = d.company_id AND c.garage_job_id = d.garage_job_id AND NOT c.is_deleted
JOIN party ip ON ip.id = c.insurer_party_id
JOIN doc j ON j.id = c.garage_job_id
LEFT JOIN garage_vehicle v ON v.id = j.garage_vehicle_id
LEFT JOIN doc ei ON ei.id = c.excess_invoice_id AND NOT ei.is_deleted
LEFT JOIN doc ii ON ii.id = c.insurer_invoice_id AND NOT ii.is_deleted
WHERE d.id = @DocId AND d.company_id = @CompanyId AND NOT d.is_deleted
""";
        // One document sits on at most one job, and the join allows a single live claim per job. A
        // document with no job, no live claim or no insurer party returns no row.
        var row = await conn.QuerySingleOrDefaultAsync<Row>(
            new CommandDefinition(sql, new { DocId = docId, CompanyId = companyId }, cancellationToken: ct));
        // No row still yields every key, so the template never meets a missing name.
        if (row is null) return Empty();
        // Policy, police report and accident date are blanked for any other role. accidentDate
        // becomes null, not empty, to match its date type in Empty().
        var insurer = row.Role is "INSURER" or "EXCESS";
        // Ordinal keys must match the template's bd= names exactly, including case.
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["role"] = row.Role,
            ["insurerName"] = row.InsurerName ?? "",
            ["insurerNameAr"] = row.InsurerNameAr ?? "",
            ["insurerTrn"] = row.InsurerTrn ?? "",
            ["policyNo"] = insurer ? row.PolicyNo ?? "" : "",
            ["claimNo"] = row.ClaimNo ?? "",
            ["lpoNo"] = row.LpoNo ?? "",
            ["lpoDate"] = row.LpoDate,
            ["policeReportNo"] = insurer ? row.PoliceReportNo ?? "" : "",
            ["accidentDate"] = insurer ? row.AccidentDate : null,
            ["excessAmount"] = row.ExcessAmount,
            ["excessVatMode"] = row.ExcessVatMode ?? "",
            ["excessNet"] = row.ExcessNet,
            ["excessVat"] = row.ExcessVat,
            ["excessGross"] = row.ExcessGross,
            ["excessInvoiceNo"] = row.ExcessInvoiceNo ?? "",
            ["insurerInvoiceNo"] = row.InsurerInvoiceNo ?? "",
            ["jobNo"] = AmendSuffix.Replace(row.JobNo ?? "", ""),
            ["plate"] = row.Plate ?? "",
        };
    }

    /// The insurance print template for a sales invoice whose job has a claim it belongs
    /// to, as insurer or excess invoice; the company's own template wins over the shared one.
    public static Task<Guid?> TemplateIdForAsync(NpgsqlConnection conn, Guid companyId, Guid docId,
        CancellationToken ct)
    {
        // The claim must belong to this invoice as either the excess invoice or the insurer's
        // invoice. Otherwise an SI that merely shares the job would switch to the insurance
        // layout.
        const string sql = """
SELECT t.id
FROM doc d
JOIN garage_insurance_claim c ON c.company_id = d.company_id AND c.garage_job_id = d.garage_job_id AND NOT c.is_deleted
     AND (c.excess_invoice_id = d.id OR c.insurer_party_id = d.party_id)
JOIN print_template t ON t.kind = 'DOCUMENT' AND t.doc_type = 'SI' AND t.name = @Name AND NOT t.is_deleted
     AND (t.company_id = d.company_id OR t.company_id IS NULL)
WHERE d.id = @DocId AND d.company_id = @CompanyId AND d.doc_type = 'SI' AND NOT d.is_deleted
ORDER BY t.company_id NULLS LAST
LIMIT 1
""";
        // Null when no template carries this exact name. The name must match the stored template
        // character for character, em dash included.
        return conn.ExecuteScalarAsync<Guid?>(
            new CommandDefinition(sql, new { DocId = docId, CompanyId = companyId,
                Name = "Tax Invoice — Insurance (A4)" }, cancellationToken: ct));
    }

    /// <summary>
    /// Amounts and dates are null while text keys are "". A date or number formatter then sees "no
    /// value" rather than an empty string.
    /// </summary>
    public static Dictionary<string, object?> Empty()
    {
        var map = new Dictionary<string, object?>(StringComparer.Ordinal);
        // This list of null-valued keys must stay in step with the non-text columns of Row.
        foreach (var k in Keys) map[k] = k is "excessAmount" or "excessNet" or "excessVat" or "excessGross"
            or "lpoDate" or "accidentDate" ? null : "";
        return map;
    }

    /// The repertoire exemplar: a customer's car at an insurer's workshop, claim carried
    /// onto the invoice, with an excess charged. Every name is present.
    public static Dictionary<string, object?> Sample() =>
        new(StringComparer.Ordinal)
        {
            ["role"] = "INSURER",
            ["insurerName"] = "Oman Insurance Co.",
            ["insurerNameAr"] = "شركة عُمان للتأمين",
            ["insurerTrn"] = "100245871900003",
            ["policyNo"] = "OIC/MTR/2026/889214",
            ["claimNo"] = "CLM-889",
            ["lpoNo"] = "7712",
            ["lpoDate"] = "2026-03-14",
            ["policeReportNo"] = "DXB-PR-2026-118734",
            ["accidentDate"] = "2026-03-10",
            ["excessAmount"] = 500.00m,
            ["excessVatMode"] = "EXCLUSIVE",
            ["excessNet"] = 500.00m,
            ["excessVat"] = 25.00m,
            ["excessGross"] = 525.00m,
            ["excessInvoiceNo"] = "INV-00045",
            ["insurerInvoiceNo"] = "INV-00046",
            ["jobNo"] = "JC-1023",
            ["plate"] = "DXB A 12345",
        };

    /// The "/A<n>" suffix an amendment leg carries on the job number.
    private static readonly Regex AmendSuffix = new(@"/A\d+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Property names are the SQL aliases that Dapper maps by. Renaming one without its alias
    /// leaves it at its default.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// Role starts as "" and the CASE always yields a string, so the comparison with
        /// INSURER/EXCESS never sees null.
        /// </summary>
        public string Role { get; set; } = "";
        public string? InsurerName { get; set; }
        public string? InsurerNameAr { get; set; }
        public string? InsurerTrn { get; set; }
        public string? PolicyNo { get; set; }
        public string? ClaimNo { get; set; }
        public string? LpoNo { get; set; }
        public string? LpoDate { get; set; }
        public string? PoliceReportNo { get; set; }
        public string? AccidentDate { get; set; }
        /// <summary>
        /// The excess amounts are non-nullable. A NULL column must therefore not reach them, or
        /// mapping fails.
        /// </summary>
        public decimal ExcessAmount { get; set; }
        public string? ExcessVatMode { get; set; }
        public decimal ExcessNet { get; set; }
        public decimal ExcessVat { get; set; }
        public decimal ExcessGross { get; set; }
        public string? ExcessInvoiceNo { get; set; }
        public string? InsurerInvoiceNo { get; set; }
        public string? JobNo { get; set; }
        public string? Plate { get; set; }
    }
}
