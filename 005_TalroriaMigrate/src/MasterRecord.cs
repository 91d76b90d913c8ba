/*
 * Immutable record holding an item's identifiers, path, payload and optional fallback delegate.
 */
namespace Talroria.Migrate;

public sealed record MasterRecord(
	string SourceId,
	string Name,
	string Code,
	string Hash,
	string Path,
	object? Payload,
	Func<object?>? Fallback = null,
	string? Trn = null,
	string? Kind = null);
