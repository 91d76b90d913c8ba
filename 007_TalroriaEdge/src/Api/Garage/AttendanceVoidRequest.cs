namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Voiding a raw punch, with the reason it was voided.
/// </summary>
public sealed record AttendanceVoidRequest(string Reason);
