namespace Talroria.Edge.Domain.Garage;

/// <summary>One garage insurance claim with its job, vehicle and excess figures.</summary>
public sealed record ClaimFact(
    Guid ClaimId, Guid JobId, string JobNo, DateOnly JobDate, Guid? BranchId,
    string ClaimNo, string PolicyNo, string? LpoNo,
    Guid InsurerId, string InsurerName, string PartyName,
    string Plate, string Make, string Model, int? Year, DateOnly? AccidentOn,
    string ExcessMode, decimal ExcessAmount, decimal ExcessNet, decimal ExcessVat, decimal ExcessGross,
    Guid? ExcessInvoiceId, Guid? InsurerInvoiceId);
