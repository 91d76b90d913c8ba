using System;

namespace Talroria.Contracts;

/// <summary>One row of the Technician Log.</summary>
public record WorkLogRowDto(
    Guid EventId,
    string Kind,
    string At,
    Guid? TechnicianId,
    string TechnicianName,
    Guid? LineKey,
    string LineLabel,
    Guid? RefDocId,
    string RefDocNo,
    string Note,
    bool IsManual,
    bool Voided,
    string RecordedBy);
