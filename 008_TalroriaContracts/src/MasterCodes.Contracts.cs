/*
 * Immutable records that carry master-code data: a hint with the next code, a record's current
 * code with its change history, a rename request, and the rename result with per-target update
 * counts.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

public record MasterCodeHintDto(string MasterType, string Label, string Mode, string NextCode, bool CanChangeCodes, bool AllowImportCodes);

public record MasterCodeHistoryDto(DateTime At, string ChangedBy, string OldCode, string NewCode, string Reason);

public record MasterCodeStatusDto(string MasterType, string Label, Guid Id, string Code, string Name,
    string Mode, bool CanChange, string LockedReason, List<MasterCodeHistoryDto> History);

public record RenameMasterCodeRequest(string NewCode, string Reason);

/// <summary>
/// Pairs a label for what the rename changed with how many of it changed.
/// </summary>
public record MasterCodeCascadeDto(string What, long Count);

public record RenameMasterCodeResultDto(string MasterType, Guid Id, string OldCode, string NewCode,
    string Name, List<MasterCodeCascadeDto> Updated);
