/*
 * One item's input to ChecklistContentHash.Compute; blank or null optional text is hashed as JSON
 * null.
 */
namespace Talroria.Edge.Data.Garage;

public sealed record ChecklistHashItem(
    string Text,
    string? TextAr,
    string AnswerType,
    bool PhotosAllowed,
    string? Hint,
    string? HintAr,
    string? NumberUnit);
