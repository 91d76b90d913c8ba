/*
 * Names an original job by id and number, with optional reason and covered text.
 */
using System;

namespace Talroria.Contracts;

public record JobComebackDto(Guid OriginalJobId, string OriginalJobNo, string? Reason, string? Covered);
