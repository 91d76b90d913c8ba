/*
 * Request record whose Channel and LineKeys both default to null, so a caller may leave out either
 * one.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts
{
    public record IssueApprovalCodeRequest(
        string? Channel = null,
        List<Guid>? LineKeys = null
    );
}
