using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Insurance companies: the per-company settings and the open-claims pointer list a company
/// inspects to find the insurer's still-open, unpaid Sales Invoices.
/// </summary>
public static partial class GarageInsuranceApi
{
    // ---------------------------------------------------------------- open claims

    /// <summary>
    /// The insurer's open Sales Invoices — pointers only (number, date, job, claim, plate).
    ///
    /// "Open, still unpaid" is SUBMITTED/AMENDED with an outstanding balance. Strictly read-only —
    /// nothing here issues a number, writes an outbox row, or moves cash.
    /// </summary>
    public static async Task<IResult> OpenClaimsAsync(
        Guid partyId,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        // The garage entitlement gate runs before any data access; a denied caller gets the gate's
        // own result and no database connection is opened.
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        // Each company holds its own insurer Party and its own invoice series, so the caller's own
        // company is the only data there is to inspect: a partyId naming some other company's
        // insurer is just not ours, and says so.
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // The price check covers only the two money fields of each row; the pointer fields
        // (numbers, claim, plate, customer) go out to every caller who passed the gate.
        var canSee = GarageAccess.CanSeePrices(user);
        // When allBranches is false the SQL keeps only rows whose branch_id is in
        // allowedBranchIds, so an empty list yields an empty result rather than an error.
        var (allBranches, allowedBranchIds) = await GarageAccess.BranchScopeAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The insurer check is scoped to the caller's company and skips deleted parties, so
        // another company's insurer, a deleted party or a non-insurer all get the same NotFound as
        // an unknown id.
        var isInsurer = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM party WHERE id = @Id AND company_id = @CompanyId AND"
            + " garage_is_insurer AND NOT is_deleted)", new { Id = partyId, CompanyId = companyId }, cancellationToken: ct));
        if (!isInsurer) return ApiErrors.NotFound($"Party {partyId} is not an insurance company of this company.");

        // "Branches the caller is entitled to" — branch-scoped callers see only their own work.
        var rows = (await conn.QueryAsync<OpenClaimRow>(new CommandDefinition(
            """
            SELECT d.id AS DocId, d.doc_no AS DocNo, d.doc_date AS Date, d.grand_total AS GrandTotal,
                   j.id AS JobId, j.doc_no AS JobNo, c.claim_no AS ClaimNo, COALESCE(c.lpo_no, d.lpo_no) AS LpoNo,
                   v.plate_display AS Plate, cp.name AS CustomerName
            FROM doc d
            JOIN garage_insurance_claim c ON c.company_id = d.company_id AND c.garage_job_id = d.garage_job_id
                                         AND c.insurer_party_id = d.party_id AND NOT c.is_deleted
            JOIN doc j ON j.id = d.garage_job_id
            LEFT JOIN garage_vehicle v ON v.id = j.garage_vehicle_id
            LEFT JOIN party cp ON cp.id = j.party_id
            WHERE d.company_id = @CompanyId AND d.party_id = @PartyId AND d.doc_type = 'SI'
              AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
              AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
            ORDER BY d.doc_date, d.doc_no
            """,
            new { CompanyId = companyId, PartyId = partyId, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds },
            cancellationToken: ct))).AsList();

        // The outstanding reads the company's own ledger: it rides the prices-visible tier with the
        // rest of the money the operational role holds back.
        var open = await JobMoneyQueries.OutstandingBySiAsync(conn, null, companyId,
            rows.Select(r => r.DocId).ToArray(), ct);

        // A row survives only if the ledger reports a non-zero outstanding for it; a Sales Invoice
        // the ledger query returns nothing for counts as 0 and drops out, so fully paid invoices
        // never appear. The filter runs for every caller, so staff without price rights still see
        // exactly the same rows, just with GrandTotal and outstanding nulled.
        List<InsurerOpenClaimDto> result = rows
            .Where(r => open.GetValueOrDefault(r.DocId) != 0m)
            .Select(r => new InsurerOpenClaimDto(
                r.DocId, r.DocNo, r.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                canSee ? r.GrandTotal : null, canSee ? open.GetValueOrDefault(r.DocId) : null,
                r.JobId, Display(r.JobNo), r.ClaimNo, r.LpoNo, r.Plate, r.CustomerName))
            .ToList();
        return Results.Ok(result);
    }

    // ---------------------------------------------------------------- insurance settings

    /// <summary>The company's insurance settings, read back as stored.</summary>
    public static async Task<IResult> GetSettingsAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Same gate as the claims list; the settings carry no prices, so no price check follows.
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await SettingsDtoAsync(conn, companyId, ct));
    }

    /// <summary>
    /// Shared reader that maps the stored setting to the wire shape, with the excess item given by
    /// code instead of by id.
    /// </summary>
    private static async Task<GarageInsuranceSettingsDto> SettingsDtoAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var setting = await GarageInsuranceClaims.LoadSettingAsync(conn, null, companyId, ct);
        // The stored excess item is turned into its code; a deleted item, one from another
        // company, or no item set all come back as a null code.
        var excessItemCode = setting.ExcessItemId is { } codeId
            ? await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT code FROM item WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                new { Id = codeId, CompanyId = companyId }, cancellationToken: ct))
            : null;
        return new GarageInsuranceSettingsDto(excessItemCode, setting.DefaultExcessVatMode,
            setting.InsurerShareExemptFromRelease);
    }

    /// <summary>The claim on the job's Show page.</summary>
    private sealed class ClaimView
    {
        public Guid Id { get; set; }
        public Guid JobId { get; set; }
        public string JobNo { get; set; } = "";
        public Guid InsurerPartyId { get; set; }
        public string InsurerCode { get; set; } = "";
        public string InsurerName { get; set; } = "";
        public string? InsurerTrn { get; set; }
        public string? PolicyNo { get; set; }
        public string? ClaimNo { get; set; }
        public string? LpoNo { get; set; }
        public string? LpoDate { get; set; }
        public string? PoliceReportNo { get; set; }
        public string? AccidentDate { get; set; }
        public decimal ExcessAmount { get; set; }
        public Guid ExcessItemId { get; set; }
        public string ExcessItemCode { get; set; } = "";
        public Guid ExcessTaxCodeId { get; set; }
        public string ExcessTaxCode { get; set; } = "";
        public decimal ExcessNet { get; set; }
        public decimal ExcessVat { get; set; }
        public decimal ExcessRounding { get; set; }
        public decimal ExcessGross { get; set; }
        public Guid? ExcessInvoiceId { get; set; }
        public string? ExcessInvoiceNo { get; set; }
        public string? ExcessInvoiceStatus { get; set; }
        public Guid? InsurerInvoiceId { get; set; }
        public string? InsurerInvoiceNo { get; set; }
        public string? InsurerInvoiceStatus { get; set; }
        public string Currency { get; set; } = "";
        public string ExcessVatMode { get; set; } = "";
        public string? Notes { get; set; }
        public long RowVersion { get; set; }
    }

    /// <summary>A stored claim row.</summary>
    private sealed class StoredClaim
    {
        public Guid Id { get; set; }
        public Guid InsurerPartyId { get; set; }
        public string? PolicyNo { get; set; }
        public string? ClaimNo { get; set; }
        public string? LpoNo { get; set; }
        public string? LpoDate { get; set; }
        public string? PoliceReportNo { get; set; }
        public string? AccidentDate { get; set; }
        public decimal ExcessAmount { get; set; }
        public Guid ExcessItemId { get; set; }
        public Guid ExcessTaxCodeId { get; set; }
        public string ExcessVatMode { get; set; } = "";
        public long RowVersion { get; set; }
    }

    /// <summary>A point-in-time read of a document.</summary>
    private sealed class PointerDoc
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public string Status { get; set; } = "";
        public Guid? PartyId { get; set; }
    }

    /// <summary>
    /// Matches an amendment suffix at the very end of a document number, for example "SI-0042/A2";
    /// "/A" with no digits, or a suffix followed by more text, does not match.
    /// </summary>
    private static readonly Regex AmendSuffix = new(@"/A\d+$", RegexOptions.CultureInvariant);

    /// <summary>The outstanding figure for the claims list, hidden unless prices are visible.</summary>
    private static decimal? OutstandingOrNull(Guid? id, string status, bool canSee, IReadOnlyDictionary<Guid, decimal> outstanding) =>
        !canSee || id is not { } i || !Live(status) || !outstanding.TryGetValue(i, out var v) ? null : v;
    /// <summary>
    /// Hides a money figure from callers without price rights; with rights the value passes through
    /// unchanged, zero included.
    /// </summary>
    private static decimal? FigureOrNull(decimal v, bool canSee) => !canSee ? null : v;

    /// <summary>A row of the insurer's open Sales Invoices list.</summary>
    private sealed class OpenClaimRow
    {
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        /// <summary>
        /// Sent out as yyyy-MM-dd with the invariant culture, so the time part and the server
        /// culture never show in the response.
        /// </summary>
        public DateTime Date { get; set; }
        public decimal GrandTotal { get; set; }
        public Guid JobId { get; set; }
        public string JobNo { get; set; } = "";
        public string? ClaimNo { get; set; }
        public string? LpoNo { get; set; }
        public string? Plate { get; set; }
        public string? CustomerName { get; set; }
    }

}
