using System;

namespace Talroria.Contracts;

/// <summary>One job's profitability, P&amp;L drill-down.</summary>
public sealed record DashboardJobPnlDto(
    Guid JobId,
    string DocNo,
    string? PartyName,
    bool IsInsurance,
    string InvoicedOn,
    decimal Revenue,
    decimal Cost,
    decimal Profit,
    decimal? MarginPct,
    bool IsLowMargin,
    string MarginBasis = "CLOCK");
