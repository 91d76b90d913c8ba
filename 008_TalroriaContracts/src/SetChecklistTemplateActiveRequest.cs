namespace Talroria.Contracts;

/// <summary>Toggles whether a template is shown in mobile dropdowns. Inactive templates keep their items
/// and previously captured snapshots.</summary>
/// <param name="RowVersion">Concurrency token. If the supplied value is stale, the server returns 412.</param>
/// <param name="IsActive">New value for IsActive.</param>
public record SetChecklistTemplateActiveRequest(long RowVersion, bool IsActive);
