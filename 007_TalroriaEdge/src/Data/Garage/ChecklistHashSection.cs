/*
 * One section's input to ChecklistContentHash.Compute; Items are hashed in list order, so
 * reordering changes the hash.
 */
namespace Talroria.Edge.Data.Garage;

public sealed record ChecklistHashSection(
    string Name,
    string? NameAr,
    IReadOnlyList<ChecklistHashItem> Items);
