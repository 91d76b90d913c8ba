/*
 * Search result row: kind, id, optional code, title, subtitle and route.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

public sealed record SearchHitDto(string Kind, string Id, string? Code, string Title, string? Subtitle, string Route);
