/*
 * Declares the request records for visit actions (start, complete, miss, reschedule, cancel) and a
 * private VisitHead record that pairs a visit's fields with its contract's status and date range.
 */
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    /// <summary>
    /// Done is nullable, so a checklist item can be left unanswered instead of being forced to true
    /// or false.
    /// </summary>
    public sealed record ScCheckItem(
        string Text,
        bool? Done,
        string Note);

    public sealed record ScStartRequest(
        decimal? Latitude,
        decimal? Longitude);

    /// <summary>
    /// CheckInAt and CheckOutAt are strings that default to null, so callers may leave them out.
    /// </summary>
    public sealed record ScCompleteRequest(
        List<ScCheckItem> Checklist,
        string Remarks,
        string SignedBy,
        int? Rating,
        decimal? Latitude,
        decimal? Longitude,
        string? CheckInAt = null,
        string? CheckOutAt = null);

    public sealed record ScMissRequest(
        string ReasonCode,
        string? Note,
        string? MakeUpDate);

    /// <summary>
    /// Date and Time arrive as plain strings, and TeamId may be null.
    /// </summary>
    public sealed record ScRescheduleRequest(
        string Date,
        string Time,
        string ReasonCode,
        string? Note,
        Guid? TeamId);

    public sealed record ScCancelVisitRequest(
        string? Note);

    private sealed partial record VisitHead(
        Guid Id,
        Guid ContractId,
        Guid ServiceId,
        Guid PartyId,
        Guid? SiteId,
        Guid? BranchId,
        string Status,
        string Origin,
        DateOnly Date,
        TimeOnly? Time,
        int Duration,
        Guid? TeamId,
        string ContractStatus,
        DateOnly ContractStart,
        DateOnly ContractEnd);
}
