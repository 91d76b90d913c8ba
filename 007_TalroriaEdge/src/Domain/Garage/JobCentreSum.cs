using System;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Debit and credit totals of a Garage Job per cost centre.
/// </summary>
public sealed record JobCentreSum(
    Guid CentreId,
    string? Root,
    string? AccountType,
    string? DocType,
    decimal Debit,
    decimal Credit);
