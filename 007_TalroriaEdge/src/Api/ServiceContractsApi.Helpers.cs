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
// (ServiceContractsApi.7.cs, ServiceContractsApi.8.cs).
public static partial class ServiceContractsApi
{
    public sealed record ScLookupRequest(string? Kind, string? Code, string Name, int? SortOrder, bool? IsActive);

    public sealed record ScSiteRequest(Guid? PartyId, string? Code, string Name, string? Address, string? Area,
        string? ContactPerson, string? ContactPhone, string? AccessNotes, decimal? Latitude, decimal? Longitude, bool? IsActive);

    public sealed record ScTeamRequest(string? Code, string? Name, Guid? LeaderId, List<Guid>? MemberIds, bool? IsActive);
}
