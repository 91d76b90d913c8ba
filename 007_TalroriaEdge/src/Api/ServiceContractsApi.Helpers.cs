using System.Text;
using System.Text.Json;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

// Shared pieces of ServiceContractsApi that its partial files call and no file declared:
// the caller's branch reach and its SQL filters, the settings key, the notification kinds and
// the JSON options. Written from the callers.
public static partial class ServiceContractsApi
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>app_setting key of the service-contract settings (ScSettings).</summary>
    private const string SettingsKey = "serviceContracts.settings";

    // notification.kind values of the service-contract notices.
    private const string KindVisit = "sc.visit";
    private const string KindAlert = "sc.alert";
    private const string KindDigest = "sc.digest";

    /// <summary>Contract invoice frequencies (the validation texts: Monthly, Quarterly, Every six months, Yearly).</summary>
    private static readonly HashSet<string> BillingFrequencies = new(StringComparer.Ordinal) { "MONTHLY", "QUARTERLY", "HALF_YEARLY", "YEARLY" };

    /// <summary>Attachment types: JPEG, PNG, WEBP, HEIC pictures and PDF files.</summary>
    private static readonly HashSet<string> AllowedMimes = new(StringComparer.Ordinal)
        { "image/jpeg", "image/png", "image/webp", "image/heic", "application/pdf" };

    /// <summary>The validation text for a visit duration outside 5..1440 minutes; null when it is fine or not given.</summary>
    private static string? DurationProblem(int? minutes) =>
        minutes is null or (>= 5 and <= 1440) ? null : "duration must be 5 to 1440 minutes.";

    // Money fields taken out of the replies for users without the money view (camelCase row keys).
    private static readonly string[] ListMoneyKeys = ["monthlyFee", "billedAmount"];
    private static readonly string[] HeadMoneyKeys = ["renewalUpliftPct"];
    private static readonly string[] ServiceMoneyKeys = ["monthlyFee", "visitRate"];

    /// <summary>The company's time zone (IANA name, also used in SQL AT TIME ZONE).</summary>
    internal const string CompanyZoneSqlName = "Asia/Dubai";

    private static readonly TimeZoneInfo CompanyZone = TimeZoneInfo.FindSystemTimeZoneById(CompanyZoneSqlName);

    /// <summary>Test-only clock: when set, CompanyNow reads it instead of the real UTC clock.</summary>
    internal static readonly AsyncLocal<DateTime?> ClockOverrideUtc = new();

    /// <summary>A UTC instant as company local time.</summary>
    internal static DateTime ToCompanyTime(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), CompanyZone);

    /// <summary>A company local time as the UTC instant.</summary>
    internal static DateTime FromCompanyTime(DateTime local) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), CompanyZone);

    /// <summary>The branches the caller may read in; null = every branch.</summary>
    internal static async ValueTask<Guid[]?> ReadBranchesAsync(RequestScope scope, CancellationToken ct) =>
        (await scope.UserAsync(ct))?.EffectiveScope.Read.Branches;

    /// <summary>The branches the caller may write in; null = every branch.</summary>
    internal static async ValueTask<Guid[]?> WriteBranchesAsync(RequestScope scope, CancellationToken ct) =>
        (await scope.UserAsync(ct))?.EffectiveScope.Write.Branches;

    /// <summary>Whether a row of that branch lies in the reach. No reach limit, or a row with no branch
    /// (company-wide), is always inside.</summary>
    internal static bool Inside(Guid[]? reach, Guid? branch) =>
        reach is null || branch is null || reach.Contains(branch.Value);

    /// <summary>SQL filter on a branch column for the reach ("" when unlimited). The ids are GUIDs
    /// formatted here, never caller text.</summary>
    internal static string BranchIn(Guid[]? reach, string column) =>
        reach is null ? "" : $" AND ({column} IS NULL OR {column} = ANY({UuidArray(reach)}))";

    /// <summary>SQL filter on a contract-id column: the contract's branch lies in the reach.</summary>
    internal static string ContractIn(Guid[]? reach, string column) =>
        reach is null ? "" : $" AND {column} IN (SELECT id FROM sc_contract WHERE branch_id IS NULL OR branch_id = ANY({UuidArray(reach)}))";

    private static string UuidArray(Guid[] ids) =>
        "'{" + string.Join(",", ids.Select(g => g.ToString("D"))) + "}'::uuid[]";

    /// <summary>Builds an iCalendar (RFC 5545) text: CRLF line ends, lines folded at 75 octets.</summary>
    internal sealed class IcsWriter
    {
        private readonly StringBuilder _sb = new();

        public void Line(string line)
        {
            var bytes = Encoding.UTF8.GetBytes(line);
            int start = 0, limit = 75;
            while (bytes.Length - start > limit)
            {
                int cut = start + limit;
                // never split a UTF-8 sequence
                while ((bytes[cut] & 0xC0) == 0x80) cut--;
                _sb.Append(Encoding.UTF8.GetString(bytes, start, cut - start)).Append("\r\n ");
                start = cut;
                limit = 74; // the continuation's leading space counts
            }
            _sb.Append(Encoding.UTF8.GetString(bytes, start, bytes.Length - start)).Append("\r\n");
        }

        /// <summary>Escapes a TEXT value: backslash, semicolon, comma and line breaks.</summary>
        public static string Escape(string? s) =>
            (s ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
                .Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "");

        public override string ToString() => _sb.ToString();
    }
}

/// <summary>A service-contract write refused part-way (thrown inside the write transaction so it rolls
/// back); the handler answers it with <see cref="ToResult"/>.</summary>
internal sealed class ScWriteRefused(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;

    public IResult ToResult() =>
        Results.Json(new Talroria.Contracts.ApiError(Code, Message, null, null), statusCode: Status);
}

// Request bodies of the lookup, site and team routes, written from the handlers that read them
// (ServiceContractsApi.Lookups.cs, ServiceContractsApi.TeamsAndBoard.cs).
public static partial class ServiceContractsApi
{
    public sealed record ScLookupRequest(string? Kind, string? Code, string Name, int? SortOrder, bool? IsActive);

    public sealed record ScSiteRequest(Guid? PartyId, string? Code, string Name, string? Address, string? Area,
        string? ContactPerson, string? ContactPhone, string? AccessNotes, decimal? Latitude, decimal? Longitude, bool? IsActive);

    public sealed record ScTeamRequest(string? Code, string? Name, Guid? LeaderId, List<Guid>? MemberIds, bool? IsActive);
}

// The state ServiceLineEdit's methods (ServiceContractsApi.ServiceLineEdit.cs) share: the write transaction of one
// contract's service-line change, the change date and what WriteServicesAsync (ServiceContractsApi.ServiceLines.cs) keeps.
public static partial class ServiceContractsApi
{
    private sealed partial class ServiceLineEdit(Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId,
        Guid contractId, Guid userId, DateOnly d, DateOnly? lastBilledTo, DateOnly startOf, List<Guid> keep, CancellationToken ct)
    {
        /// <summary>Lines ended by this change.</summary>
        internal int ended;

        /// <summary>A running line ends the day before the change date.</summary>
        private DateOnly dayBefore => d.AddDays(-1);

        /// <summary>A line with no start date starts with the contract.</summary>
        private DateOnly StartOf(ExistingLine x) => x.EffectiveFrom ?? startOf;

        /// <summary>A line that ended before the change date is history.</summary>
        private bool IsClosed(ExistingLine x) => !IsCurrentLine(x, d);
    }

    /// <summary>Whether the line still runs on <paramref name="d"/> (no end, or an end on or after it).</summary>
    private static bool IsCurrentLine(ExistingLine e, DateOnly d) => e.EffectiveTo is not { } to || to >= d;

    /// <summary>Dapper reads PostgreSQL date columns as DateTime; this maps them to DateOnly both ways.</summary>
    private sealed class DateOnlyHandler : Dapper.SqlMapper.TypeHandler<DateOnly>
    {
        public override void SetValue(System.Data.IDbDataParameter parameter, DateOnly value)
        {
            parameter.DbType = System.Data.DbType.Date;
            parameter.Value = value;
        }

        public override DateOnly Parse(object value) => value switch
        {
            DateOnly d => d,
            DateTime dt => DateOnly.FromDateTime(dt),
            _ => DateOnly.FromDateTime(Convert.ToDateTime(value, System.Globalization.CultureInfo.InvariantCulture)),
        };
    }

    /// <summary>Maps PostgreSQL time columns (TimeSpan) to TimeOnly both ways.</summary>
    private sealed class TimeOnlyHandler : Dapper.SqlMapper.TypeHandler<TimeOnly>
    {
        public override void SetValue(System.Data.IDbDataParameter parameter, TimeOnly value)
        {
            parameter.DbType = System.Data.DbType.Time;
            parameter.Value = value;
        }

        public override TimeOnly Parse(object value) => value switch
        {
            TimeOnly t => t,
            TimeSpan ts => TimeOnly.FromTimeSpan(ts),
            DateTime dt => TimeOnly.FromDateTime(dt),
            _ => TimeOnly.Parse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!, System.Globalization.CultureInfo.InvariantCulture),
        };
    }
}

public static partial class ServiceContractsApi
{
    /// <summary>Whether the code is a live entry of that reason list (sc_lookup kind) of the company.</summary>
    private static async Task<bool> ReasonExistsAsync(Npgsql.NpgsqlConnection conn, Guid companyId, string kind, string code, CancellationToken ct) =>
        await Dapper.SqlMapper.ExecuteScalarAsync<bool>(conn, new Dapper.CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM sc_lookup WHERE company_id = @C AND kind = @K AND upper(code) = upper(@R) AND NOT is_deleted)",
            new { C = companyId, K = kind, R = code }, cancellationToken: ct));

    /// <summary>The name of the branch when it is an active branch of the company; otherwise null.</summary>
    private static async Task<string?> ActiveBranchAsync(Npgsql.NpgsqlConnection conn, Guid companyId, Guid branchId, CancellationToken ct) =>
        await Dapper.SqlMapper.ExecuteScalarAsync<string?>(conn, new Dapper.CommandDefinition(
            "SELECT name FROM branch WHERE id = @Id AND company_id = @C AND is_active AND NOT is_deleted",
            new { Id = branchId, C = companyId }, cancellationToken: ct));
}

public static partial class ServiceContractsApi
{
    /// <summary>The branch of a new contract: the source order's or quotation's branch when it has one, else the
    /// branch picked (an active branch the caller may use), else the caller's own branch.</summary>
    private static async Task<(Guid? BranchId, IResult? Error)> NewContractBranchAsync(Npgsql.NpgsqlConnection conn, Guid companyId,
        Guid? docId, RequestScope scope, CancellationToken ct, Guid? picked = null)
    {
        if (docId is { } id && await Dapper.SqlMapper.ExecuteScalarAsync<Guid?>(conn, new Dapper.CommandDefinition(
                "SELECT branch_id FROM doc WHERE id = @Id AND company_id = @C AND NOT is_deleted",
                new { Id = id, C = companyId }, cancellationToken: ct)) is { } fromDoc)
            return (fromDoc, null);
        if (picked is { } b)
        {
            var active = await Dapper.SqlMapper.ExecuteScalarAsync<bool>(conn, new Dapper.CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM branch WHERE id = @Id AND company_id = @C AND is_active AND NOT is_deleted)",
                new { Id = b, C = companyId }, cancellationToken: ct));
            if (!active) return (null, ApiErrors.Validation("That branch is not an active branch of this company."));
            return (await scope.RequireBranchAsync(b, ct), null);
        }
        return (await scope.BranchIdAsync(ct), null);
    }
}
