using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>Patches metadata and replaces the full structure when sections or items are present.
/// When both sections and items are null/absent, only metadata is updated without bumping the template version.</summary>
/// <param name="RowVersion">Concurrency token. If the supplied value does not match the stored row, the server returns 412.</param>
/// <param name="Name">English name. Required, max 160 chars.</param>
/// <param name="NameAr">Arabic name. Required, max 160 chars.</param>
/// <param name="AppliesTo">One of <see cref="ChecklistAppliesTo"/>.</param>
/// <param name="VehicleTypes">Subset of <see cref="ChecklistVehicleTypes"/>.</param>
/// <param name="OfferMode">One of <see cref="ChecklistOfferModes"/>.</param>
/// <param name="Sections">If non null, the structure is replaced and TemplateVersion is bumped.</param>
/// <param name="Items">If non null, the structure is replaced and TemplateVersion is bumped.</param>
/// <param name="SortOrder">Display order in the dropdown.</param>
/// <param name="ChangeNote">Free text noted in the audit trail.</param>
public record UpdateChecklistTemplateRequest(
    long RowVersion,
    string Name,
    string NameAr,
    string AppliesTo,
    List<string> VehicleTypes,
    string OfferMode,
    List<ChecklistSectionInput>? Sections,
    List<ChecklistItemInput>? Items,
    int? SortOrder = null,
    string? ChangeNote = null);
