using System;

namespace Talroria.Contracts;

// Per-job timeline entry: batch/E-Case events and Job documents.
public sealed record JobTimelineEventDto(
    string At,            // ISO UTC timestamp
    string Kind,          // batch|ecase-raised|ecase-*(allocation|advance|advance-clear|resolution|closed)|finance-approved|doc
    string Text,          // headline
    string Detail,        // e.g. "XXX → YYY by Zzz" (nullable)
    string Who,           // user (nullable)
    Guid? DocId,          // Job document id (null for batch/ecase)
    string? DocType,      // document type code
    string? DocNo,        // document number
    decimal? Amount,      // optional document total (null = absent, not 0)
    string? Note          // operator note (nullable)
);
