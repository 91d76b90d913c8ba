/*
 * Positional records carrying print image uploads, next-service suggestions, resolved print
 * templates and workshop profile reads and saves.
 */
using System.Text.Json;

namespace Talroria.Contracts;

public record UploadGaragePrintImageRequest(string ContentBase64);

public record GarageNextServiceSuggestRequest(
    string Date,
    decimal? OdometerKm,
    List<string> ItemCodes);

public record GarageNextServiceSuggestionDto(string Date, decimal? Km, List<string> Services);

/// <summary>
/// Layout is kept as a raw JsonElement, not bound to a fixed type.
/// </summary>
public record GaragePrintResolvedDto(
    Guid? TemplateId,
    string? TemplateName,
    string Paper,
    string Variant,
    bool Generated,
    JsonElement Layout,
    object? Payload);

public record WorkshopProfileDto(string Profile, bool AutoApprove, bool Customised);

/// <summary>
/// Both members default to null, so either may be left out.
/// </summary>
public record SaveWorkshopProfileRequest(string? Profile = null, bool? AutoApprove = null);
