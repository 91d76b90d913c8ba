using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>Creates a new template at version 1. The whole sections and items lists are submitted in one go;
/// the server validates the shape before persisting.</summary>
/// <param name="Name">English name. Required, max 160 chars.</param>
/// <param name="NameAr">Arabic name. Required, max 160 chars.</param>
/// <param name="Type">One of <see cref="ChecklistTypes"/>.</param>
/// <param name="AppliesTo">One of <see cref="ChecklistAppliesTo"/>.</param>
/// <param name="VehicleTypes">Subset of <see cref="ChecklistVehicleTypes"/>. Empty for non vehicle templates.</param>
/// <param name="OfferMode">One of <see cref="ChecklistOfferModes"/>. Required for offer templates.</param>
/// <param name="Sections">One or more sections. Each section index is referenced by its items.</param>
/// <param name="Items">One or more items. Every item must reference a valid section index.</param>
/// <param name="Code">Stable identifier used by mobile to reference the template. Must be unique. Lowercase, letters and digits only.
/// Keep it stable across version creates. Optional.</param>
/// <param name="SortOrder">Display order in the dropdown. Lower first. Optional, default 0.</param>
/// <param name="ChangeNote">Free text noted in the audit trail. Optional.</param>
public record CreateChecklistTemplateRequest(
    string Name,
    string NameAr,
    string Type,
    string AppliesTo,
    List<string> VehicleTypes,
    string OfferMode,
    List<ChecklistSectionInput> Sections,
    List<ChecklistItemInput> Items,
    string? Code = null,
    int SortOrder = 0,
    string? ChangeNote = null);
