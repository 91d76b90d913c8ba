/*
 * Request record for job card header fields, including findings, bay and an optional comeback;
 * every parameter defaults to null, so callers may send any subset.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

public record JobCardHeaderRequest(
    string? ReceivedAt = null, string? PromisedAt = null, decimal? OdometerIn = null,
    string? FuelLevel = null, string? Complaints = null, string? InspectionNotes = null,
    string? DriverName = null, string? DriverMobile = null, List<JobFindingDto>? Findings = null,
    string? Bay = null, JobComebackRequest? Comeback = null);
