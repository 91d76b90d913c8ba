/*
 * Immutable transfer records describing dashboard catalog entries and results, plus data-reset
 * scopes with per-table row counts and backup readiness.
 */
using System.Collections.Generic;

namespace Talroria.Contracts
{
    public sealed record DashboardCatalogEntryDto(string Key, string Label, string Screen, string[] Sections, string Feature);
    /// <summary>
    /// Record equality compares the Sections array and Data dictionary by reference, so two results
    /// with equal contents still differ.
    /// </summary>
    public sealed record DashboardResult(string Dept, string From, string To, string[] Sections, Dictionary<string, object> Data);
    public record DataResetTableDto(string Table, string Label, long Rows);
    public record DataResetScopeDto(string Scope, string Title, string Summary, List<DataResetTableDto> Tables, long TotalRows);
    public record DataResetBackupStateDto(bool Configured, string ConfigProblem, bool ToolsAvailable, string ToolsProblem, string TargetId, string TargetLabel, string TargetPath, bool TargetAvailable, string TargetNote, string LastRunAt, string LastVerifiedAt, bool FreshBackupExists);
}
