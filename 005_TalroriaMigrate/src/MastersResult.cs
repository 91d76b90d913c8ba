/*
 * Bundles master-data output lines with their problems sheet and batch string.
 */
namespace Talroria.Migrate;

public sealed record MastersResult(IReadOnlyList<string> Lines, Sheet Problems, string Batch);
