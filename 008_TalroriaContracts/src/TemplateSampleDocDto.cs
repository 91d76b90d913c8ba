using System.Text.Json;

namespace Talroria.Contracts;

// Moved here from Templates.cs (that file's other types repeat ones built elsewhere; it stays out of the build).

/// <summary>A doc row offered for printing: id + the label columns we show the user.</summary>
public record TemplateSampleDocDto(
    Guid   Id,
    string DocNo,
    string Date,
    string PartyName,
    decimal GrandTotal,
    string Status);

/// <summary>
/// Sample payload for the editor preview. <c>SampleSource</c> names where the sample came from;
/// <c>SampleDocId</c> is null when there is no source doc.
/// </summary>
public record TemplateSampleDto(
    string SampleSource,
    Guid?  SampleDocId,
    string SampleDocNo,
    JsonElement Sample);
