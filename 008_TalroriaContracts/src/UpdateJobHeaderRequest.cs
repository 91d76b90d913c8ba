/*
 * Carries the data to update a Job header: a required row version, then optional fields that
 * default to null, with text capped at 20 or 200 characters.
 */
using Talroria.Contracts.Abstractions.Attributes;

namespace Talroria.Contracts;

public record UpdateJobHeaderRequest(
    [property: Required] long RowVersion,
    Guid? PartyId = null,
    Guid? AssetId = null,
    [property: MaxLength(20)] string? SalespersonCode = null,
    [property: MaxLength(20)] string? Date = null,
    [property: MaxLength(200)] string? Remarks = null,
    JobCardHeaderRequest? JobCard = null,
    string? IdempotencyKey = null);
