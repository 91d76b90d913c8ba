using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Follow-up-on-costs bearer vocabulary. Doubles as the vocabulary for two
/// different fields, kept as two separate keys deliberately:
///   covered:  CUSTOMER | WARRANTY
///   bearer:   GARAGE | SUPPLIER | INSURER  (only meaningful when covered=WARRANTY)
/// </summary>
public sealed record JobComeback(
    Guid?   OriginalJobId,
    string? OriginalJobNo,
    string? Reason,
    string  Covered,
    string? Bearer     = null,
    string? BearerName = null)
{
    public const string Warranty = "WARRANTY";
    public const string Customer = "CUSTOMER";

    /// <summary>
    /// Must match the literal 'garageComeback' in ReadAsync's SQL and the key used by WarrantySql
    /// and AnySql; renaming one alone breaks reads or filters.
    /// </summary>
    public const string ExtraKey = "garageComeback";

    public const string BearerGarage   = "GARAGE";
    public const string BearerSupplier = "SUPPLIER";
    public const string BearerInsurer  = "INSURER";
    public static readonly IReadOnlyList<string> Bearers = [BearerGarage, BearerSupplier, BearerInsurer];

    /// <summary>
    /// Neither limit is enforced in this type; Reason and BearerName pass through at any length.
    /// </summary>
    public const int ReasonMax     = 300;
    public const int BearerNameMax = 100;

    public static bool IsBearer(string? bearer) =>
        bearer is BearerGarage or BearerSupplier or BearerInsurer;

    /// <summary>True when the garage pays for the work — no labour or parts chargeable.</summary>
    public bool ZeroBill => Covered == Warranty;

    /// <summary>
    /// SQL fragment for a doc alias — zero-bill: garage-paid, certainly zero.
    /// </summary>
    public static string WarrantySql(string alias) =>
        $"({alias}.extra->'{ExtraKey}'->>'covered' = '{Warranty}')";

    /// <summary>SQL fragment — any follow-up-on-costs lane, WARRANTY or CUSTOMER.</summary>
    public static string AnySql(string alias) =>
        $"({alias}.extra->'{ExtraKey}'->>'covered' IN ('{Warranty}', '{Customer}'))";

    public static bool IsCovered(string? covered) => covered is Warranty or Customer;

    /// <summary>Whole extra blob — use when you already have it.</summary>
    public static JobComeback? Parse(string? extraJson)
    {
        if (string.IsNullOrWhiteSpace(extraJson)) return null;
        // JSON that is valid but not an object, such as an array, becomes null via the cast and
        // yields null, not an exception.
        try { return Parse(JsonNode.Parse(extraJson) as JsonObject); }
        catch (JsonException) { return null; }
    }

    public static JobComeback? Parse(JsonObject? extra) => ParseFlag(extra?[ExtraKey] as JsonObject);

    /// <summary>Just the flag — get it from Postgres as a scalar and parse it here.</summary>
    public static JobComeback? ParseFlag(string? flagJson)
    {
        if (string.IsNullOrWhiteSpace(flagJson)) return null;
        try { return ParseFlag(JsonNode.Parse(flagJson) as JsonObject); }
        catch (JsonException) { return null; }
    }

    private static JobComeback? ParseFlag(JsonObject? o)
    {
        if (o == null) return null;
        try
        {
            // GetValue<string> throws InvalidOperationException when covered is a number or other
            // non-string; the catch below turns that into null, so a malformed flag reads as no
            // flag.
            var covered = o["covered"]?.GetValue<string>()?.Trim().ToUpperInvariant();
            if (!IsCovered(covered))
                return null;

            Guid? origId = null;
            var origNode = o["originalJobId"];
            if (origNode != null)
            {
                // A present but unparseable originalJobId drops the whole flag rather than just
                // the link.
                if (!Guid.TryParse(origNode.GetValue<string>(), out var g)) return null;
                origId = g;
            }

            // No bearer when covered is CUSTOMER: a customer bill has no
            // warranty bearer to record.
            var bearer = covered == Warranty
                ? o["bearer"]?.GetValue<string>()?.Trim().ToUpperInvariant()
                : null;

            // A warranty flag without a valid bearer means GARAGE.
            if (covered == Warranty && !IsBearer(bearer)) bearer = BearerGarage;

            // The name is kept only for SUPPLIER or INSURER; a GARAGE bearer, including one
            // defaulted from a missing value, never carries a name.
            var name = bearer is BearerSupplier or BearerInsurer
                ? o["bearerName"]?.GetValue<string>() : null;

            // With an original job id but no number, the number becomes an empty string; without
            // an id the number is always null.
            return new JobComeback(
                origId,
                origId.HasValue ? o["originalJobNo"]?.GetValue<string>() ?? "" : null,
                o["reason"]?.GetValue<string>(),
                covered!,
                bearer,
                string.IsNullOrWhiteSpace(name) ? null : name.Trim());
        }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Reads the flag of a job card back from the stored document.
    /// </summary>
    public static async Task<JobComeback?> ReadAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid jobId, CancellationToken ct)
    {
        // Returns null for a missing, deleted or other-company job and for a job with no flag;
        // both read as no comeback.
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            @"SELECT (extra->'garageComeback')::text FROM doc WHERE id = @JobId AND company_id = @CompanyId AND doc_type = 'JC' AND NOT is_deleted",
            new { JobId = jobId, CompanyId = companyId }, tx, cancellationToken: ct));
        return ParseFlag(json);
    }

    /// <summary>True when the flag is WARRANTY — the job will not be billed.</summary>
    public static async Task<bool> IsWarrantyAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid jobId, CancellationToken ct)
    {
        var c = await ReadAsync(conn, tx, companyId, jobId, ct);
        // A missing flag counts as not warranty, so the job is treated as billable.
        return c?.ZeroBill == true;
    }

    public JsonObject ToJson()
    {
        var o = new JsonObject();
        if (OriginalJobId is { } id)
        {
            o["originalJobId"] = id.ToString();
            o["originalJobNo"] = OriginalJobNo;
        }
        // A blank reason is written as an explicit JSON null rather than being omitted.
        o["reason"] = string.IsNullOrWhiteSpace(Reason) ? null : Reason.Trim();
        o["covered"] = Covered;
        // An unknown or missing bearer is normalised to GARAGE.
        if (Covered == Warranty)
        {
            // Bearer is not trimmed or upper-cased here, so a lower-case value such as "supplier"
            // is written as GARAGE.
            o["bearer"] = Bearer != null && IsBearer(Bearer) ? Bearer : BearerGarage;
            if (Bearer is BearerSupplier or BearerInsurer && !string.IsNullOrWhiteSpace(BearerName))
                o["bearerName"] = BearerName.Trim();
        }
        return o;
    }
}
