namespace Talroria.Edge.Domain.Garage;

/// <summary>Policy + balance state for one claim.</summary>
public sealed record ClaimStatus(
    ClaimFact Claim, JobInvoiceFact? ExcessInvoice,
    IReadOnlyList<JobInvoiceFact> InsurerInvoices, JobInvoiceFact? PrimaryInsurerInvoice,
    decimal InsurerInvoiced, decimal InsurerOwes, string ClaimState, string ExcessFlag);
