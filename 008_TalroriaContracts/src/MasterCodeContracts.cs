namespace Talroria.Contracts;

// Master-code management (System → 番号管理). Lives alongside the other
// system contracts so the Cyrolor.App API client and the Cyrolor.Api endpoints
// agree on the wire shape without one owning the DTO.

public record MasterCodeRuleDto(
	string MasterType,            // invariant type key (= table name)
	string Label,                 // display name, e.g. "集客チャネルマスタ"
	string? Group,                // grouping bucket for the UI
	/// Sequential | PeriodSequential | Manual
	string Mode,
	string Prefix,
	string Separator,
	int Pad,
	string Suffix,
	/// whether the tenant branch code participates in generated numbering
	bool IncludeBranch,
	/// None | Yearly | Monthly — how often a numbering rule can reset;
	/// None when the schema has no period column for this master type
	string PeriodKind,
	long NextNo,
	/// illustrative example, e.g. "TK-2026-000001"
	string Example,
	/// ISO-8601 UTC of the latest code used; null when none is used yet
	string? LastUsed,
	/// highest numeric code of the active rows (always reported — no rule needed)
	string? HighestExisting,
	/// number of active rows of this master type (always reported)
	long ExistingCount,
	/// whether a manually entered code is accepted
	bool AllowImportCodes,
	/// false when the rule is built-in and protected (在庫トレーサビリティID, レジUUID)
	bool CanChangeCodes,
	/// machine permission key, e.g. "番号管理.マスタ番号採番"
	string PermissionKey
);

/// <summary>
/// The rules are wrapped in a record so the response is a JSON object and not a bare array.
/// </summary>
public record MasterCodeRulesDto(List<MasterCodeRuleDto> Rules);

/// <summary>
/// Every field is nullable, so a caller can send only the settings it wants to change. Null is
/// meant to leave the stored value unchanged, with nothing here marking a field as cleared.
/// </summary>
public record UpdateMasterCodeRuleRequest(
	string? Mode,
	string? Prefix,
	string? Separator,
	int? Pad,
	string? Suffix,
	bool? IncludeBranch,
	string? PeriodKind,
	long? NextNo,
	bool? AllowImportCodes
);

/// <summary>
/// HighestExisting is null when there is no numeric code among the active rows, so NextFree and
/// Example cannot be checked against existing codes then.
/// </summary>
public record MasterCodeNextFreeDto(
	long NextFree,
	string Example,
	string? HighestExisting
);
