/*
 * Sealed record for one timeline entry, with At and Kind as strings, Text, Detail, Who, an
 * optional linked document (DocId, DocType, DocNo), an Amount and a Note, all nullable.
 */
using System;

namespace Talroria.Contracts
{
    public sealed record JobTimelineEventDto(
        string? At,
        string? Kind,
        string? Text,
        string? Detail,
        string? Who,
        Guid? DocId,
        string? DocType,
        string? DocNo,
        decimal? Amount,
        string? Note
    );
}
