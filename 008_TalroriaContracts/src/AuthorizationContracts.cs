/*
 * Declares data-transfer records for authorization settings: data-scope and field rules held per
 * subject, each read shape paired with a save request of identical fields, plus catalog
 * descriptions of fields and scope dimensions.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

public record DataScopeRulesDto(string SubjectKind, Guid SubjectId, List<DataScopeRuleDto> Rules);
public record SaveDataScopeRulesRequest(string SubjectKind, Guid SubjectId, List<DataScopeRuleDto> Rules);

/// <summary>
/// Note is optional and defaults to null when a caller omits it.
/// </summary>
public record FieldRuleDto(string FieldKey, string Access, string? Note = null);

public record FieldRulesDto(string SubjectKind, Guid SubjectId, List<FieldRuleDto> Rules);
public record SaveFieldRulesRequest(string SubjectKind, Guid SubjectId, List<FieldRuleDto> Rules);

public record FieldCatalogEntryDto(
    string Key, string Label, string Group, string Description, bool CanMask, List<string> JsonNames);

public record ScopeDimensionDto(string Key, string Label, string Kind, string Description);
