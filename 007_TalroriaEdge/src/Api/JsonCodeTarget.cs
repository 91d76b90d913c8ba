/*
 * An immutable record that groups a table, a column, a scope SQL text and a descriptive label.
 */
namespace Talroria.Edge.Api;

internal sealed record JsonCodeTarget(
    string Table,
    string Column,
    string ScopeSql,
    string What);
