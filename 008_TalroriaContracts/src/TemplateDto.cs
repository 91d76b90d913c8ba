/*
 * Full template read shape, with the layout kept as an untyped JsonElement instead of a fixed
 * schema.
 */
using System.Text.Json;

namespace Talroria.Contracts;

public record TemplateDto(
	Guid Id,
	string Kind,
	string DocType,
	string Name,
	JsonElement Layout,
	bool IsDefault,
	int Version,
	bool IsSystem = false,
	bool OverridesStandard = false,
	DateTimeOffset? UpdatedAt = null);
