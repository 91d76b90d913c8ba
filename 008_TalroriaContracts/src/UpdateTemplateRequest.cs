/*
 * Changes only name and layout; Kind and DocType aren't updatable, and ExpectedVersion is
 * optional.
 */
using System.Text.Json;

namespace Talroria.Contracts;

public record UpdateTemplateRequest(
	string Name,
	JsonElement Layout,
	int? ExpectedVersion = null);
