/*
 * Request record carries a job row version plus optional reason, validity date text and line keys.
 */
using System;
using System.Collections.Generic;
using Talroria.Contracts;

namespace Talroria.Contracts
{
    public record IssueEstimateRevisionRequest(long JobRowVersion, string? Reason = null, string? ValidUntil = null,
                                               List<Guid>? LineKeys = null);
}
