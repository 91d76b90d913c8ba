/*
 * Describes one custom-field metadata entry as an immutable path, label and optional format.
 */
namespace Talroria.Contracts;

/// <summary>Custom-field metadata entry (guide §5.4).</summary>
public sealed class MetadataFieldDto
{
    public string Path { get; init; } = "";
    public string Label { get; init; } = "";
    public string? Format { get; init; }
}
