/*
 * Holds a company's code settings for one master type. It defaults to MANUAL mode, a NONE period
 * and empty text parts.
 */
using System.Text.Json.Serialization;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

internal sealed class MasterCodeRule
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }

    public string MasterType { get; set; } = "";

    /// <summary>
    /// IsAuto compares this with AUTO, ignoring case, so any other value leaves IsAuto false.
    /// </summary>
    public string Mode { get; set; } = "MANUAL";

    public string Prefix { get; set; } = "";

    public string Separator { get; set; } = "";

    public int Pad { get; set; }

    public bool IncludeBranch { get; set; }

    public string Suffix { get; set; } = "";

    public string PeriodKind { get; set; } = "NONE";

    public string? PeriodKey { get; set; }

    public long NextNo { get; set; }

    public string? LastUsed { get; set; }

    public bool AllowImportCodes { get; set; }

    /// <summary>
    /// This is derived from Mode, so JSON serialization skips it, and "auto" or "Auto" also counts.
    /// </summary>
    [JsonIgnore]
    public bool IsAuto => string.Equals(Mode, "AUTO", StringComparison.OrdinalIgnoreCase);
}
