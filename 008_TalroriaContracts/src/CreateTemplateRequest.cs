/*
 * Create payload with no Id or Version; IsDefault is false when omitted.
 */
using System.Text.Json;

namespace Talroria.Contracts;

public record CreateTemplateRequest(
	string Kind,
	string DocType,
	string Name,
	JsonElement Layout,
	bool IsDefault = false);
