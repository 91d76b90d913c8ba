/*
 * Record holds a finding's text with optional action, result and linked line keys.
 */
using System;
using System.Collections.Generic;
using Talroria.Contracts;

namespace Talroria.Contracts
{
    public record JobFindingDto(string Text, string? Action = null, string? Result = null,
                                List<Guid>? LineKeys = null);
}
