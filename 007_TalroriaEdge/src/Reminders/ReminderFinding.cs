/*
 * Defines an immutable record holding text plus an optional route and ids.
 */
namespace Talroria.Edge.Reminders;

/// <summary>
/// Record equality compares all six fields, so identical findings count as equal.
/// </summary>
public sealed record ReminderFinding(string Key, string Title, string Body, string? Route, Guid? DocId, Guid? BranchId);
