namespace Talroria.Edge.Reminders;

/// <summary>One reminder rule as the API reads and writes it.</summary>
public sealed record ReminderRule(string Kind, bool Enabled, int Days, int RepeatDays, string[] Roles, Guid[] UserIds);

/// <summary>The outcome of one reminder kind in a run.</summary>
public sealed record ReminderKindResult(string Kind, int Detected, int Told, int Notifications, string Error);
