namespace Talroria.Contracts;

// Acknowledge / resolve / triage a logged exception with an optional note.
public sealed record ExceptionStatusRequest(string Status, string? Note = null);
