/*
 * Immutable request records carrying fiscal year and payment term fields.
 */
namespace Talroria.Contracts;

public record CreateFiscalYearRequest(string Name, string Starts, string Ends, bool IsClosed = false);
public record UpdateFiscalYearRequest(string Name, string Starts, string Ends, bool IsClosed = false);

/// <summary>
/// An omitted Days is 0 and an omitted IsActive is true.
/// </summary>
public record CreatePaymentTermRequest(string Code, string Name, int Days = 0, bool IsDefault = false, bool IsActive = true);
