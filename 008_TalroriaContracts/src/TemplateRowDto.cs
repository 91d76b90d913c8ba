/*
 * Listing row with template metadata and flags but no layout; trailing members are optional.
 */
namespace Talroria.Contracts;

public record TemplateRowDto(
	Guid Id,
	string Kind,
	string DocType,
	string Name,
	bool IsDefault,
	int Version,
	bool IsSystem = false,
	bool OverridesStandard = false,
	DateTimeOffset? UpdatedAt = null,
	string? Format = null,
	string? Paper = null);
