/*
 * Request form of a comeback link; every value is optional, and Clear defaults to false.
 */
using System;

namespace Talroria.Contracts;

public record JobComebackRequest(Guid? OriginalJobId = null, string? Reason = null,
    string? Covered = null, bool Clear = false);
