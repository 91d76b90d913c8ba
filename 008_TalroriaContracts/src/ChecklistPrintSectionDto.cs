/*
 * Carries one printable checklist section, its two names and its item list, as JSON.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

#region DTOs
/// <summary>
/// The attributes pin the JSON keys, so renaming these properties leaves the serialized names
/// unchanged.
/// </summary>
public record ChecklistPrintSectionDto([property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("name_ar")] string NameAr, [property: JsonPropertyName("items")] List<ChecklistPrintItemDto> Items);
#endregion
