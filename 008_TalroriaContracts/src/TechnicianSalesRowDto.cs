using System;

namespace Talroria.Contracts;

/// <summary>One row of the per-tech performance block under KPIs. Revenue, RevenuePerHour and
/// SharePct are nullable so they can be left empty when not available.</summary>
public sealed record TechnicianSalesRowDto(
	string Key,
	Guid? TechnicianId,
	string Label,
	int Jobs,
	int Lines,
	decimal SoldHours,
	decimal? Revenue,
	decimal? RevenuePerHour,
	decimal? SharePct);
