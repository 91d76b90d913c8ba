namespace Talroria.Contracts;

/// <summary>Request to perform branch year-end closing.</summary>
public record YearEndCloseRequest(Guid? FiscalYearId = null, string? RetainedEarningsAccountCode = null, string? Notes = null, bool? CloseEarly = null);
