/*
 * Immutable records for recycle-bin data: entity kinds with labels, deleted rows with deletion
 * time and deleter, a combined listing, and action results.
 */
namespace Talroria.Edge.Api;

public record RecycleBinEntityDto(string Entity, string Label);

public record RecycleBinRowDto(string Entity, string Label, Guid Id, string Code, string Name, DateTime DeletedAt, string DeletedBy);

public record RecycleBinListDto(List<RecycleBinEntityDto> Entities, List<RecycleBinRowDto> Rows);

/// <summary>
/// Action is a plain string, so the allowed values are not fixed by this record.
/// </summary>
public record RecycleBinActionDto(string Entity, string Label, Guid Id, string Code, string Name, string Action);
