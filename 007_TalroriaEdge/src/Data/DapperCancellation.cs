using System.Data;
using Dapper;

namespace Talroria.Edge;

/// <summary>
/// The Dapper calls throughout the Edge pass <c>cancellationToken:</c> next to the usual sql, param and
/// transaction arguments; Dapper takes a token only through a <see cref="CommandDefinition"/>, so these
/// overloads build one. Declared in the root Edge namespace, they are found before Dapper's own.
/// </summary>
public static class DapperCancellation
{
    private static CommandDefinition Def(string sql, object? param, IDbTransaction? transaction,
        int? commandTimeout, CommandType? commandType, CancellationToken ct) =>
        new(sql, param, transaction, commandTimeout, commandType, CommandFlags.Buffered, ct);

    public static Task<int> ExecuteAsync(this IDbConnection cnn, string sql, object? param = null,
        IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null,
        CancellationToken cancellationToken = default) =>
        SqlMapper.ExecuteAsync(cnn, Def(sql, param, transaction, commandTimeout, commandType, cancellationToken));

    public static Task<T?> ExecuteScalarAsync<T>(this IDbConnection cnn, string sql, object? param = null,
        IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null,
        CancellationToken cancellationToken = default) =>
        SqlMapper.ExecuteScalarAsync<T>(cnn, Def(sql, param, transaction, commandTimeout, commandType, cancellationToken));

    public static Task<object?> ExecuteScalarAsync(this IDbConnection cnn, string sql, object? param = null,
        IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null,
        CancellationToken cancellationToken = default) =>
        SqlMapper.ExecuteScalarAsync(cnn, Def(sql, param, transaction, commandTimeout, commandType, cancellationToken));

    public static Task<IEnumerable<T>> QueryAsync<T>(this IDbConnection cnn, string sql, object? param = null,
        IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null,
        CancellationToken cancellationToken = default) =>
        SqlMapper.QueryAsync<T>(cnn, Def(sql, param, transaction, commandTimeout, commandType, cancellationToken));

    public static Task<IEnumerable<dynamic>> QueryAsync(this IDbConnection cnn, string sql, object? param = null,
        IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null,
        CancellationToken cancellationToken = default) =>
        SqlMapper.QueryAsync(cnn, Def(sql, param, transaction, commandTimeout, commandType, cancellationToken));

    public static Task<T> QuerySingleAsync<T>(this IDbConnection cnn, string sql, object? param = null,
        IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null,
        CancellationToken cancellationToken = default) =>
        SqlMapper.QuerySingleAsync<T>(cnn, Def(sql, param, transaction, commandTimeout, commandType, cancellationToken));

    public static Task<dynamic> QuerySingleAsync(this IDbConnection cnn, string sql, object? param = null,
        IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null,
        CancellationToken cancellationToken = default) =>
        SqlMapper.QuerySingleAsync(cnn, Def(sql, param, transaction, commandTimeout, commandType, cancellationToken));

    public static Task<T?> QuerySingleOrDefaultAsync<T>(this IDbConnection cnn, string sql, object? param = null,
        IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null,
        CancellationToken cancellationToken = default) =>
        SqlMapper.QuerySingleOrDefaultAsync<T>(cnn, Def(sql, param, transaction, commandTimeout, commandType, cancellationToken));

    public static Task<dynamic?> QuerySingleOrDefaultAsync(this IDbConnection cnn, string sql, object? param = null,
        IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null,
        CancellationToken cancellationToken = default) =>
        SqlMapper.QuerySingleOrDefaultAsync(cnn, Def(sql, param, transaction, commandTimeout, commandType, cancellationToken));

    public static Task<T?> QueryFirstOrDefaultAsync<T>(this IDbConnection cnn, string sql, object? param = null,
        IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null,
        CancellationToken cancellationToken = default) =>
        SqlMapper.QueryFirstOrDefaultAsync<T>(cnn, Def(sql, param, transaction, commandTimeout, commandType, cancellationToken));

    public static Task<dynamic?> QueryFirstOrDefaultAsync(this IDbConnection cnn, string sql, object? param = null,
        IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null,
        CancellationToken cancellationToken = default) =>
        SqlMapper.QueryFirstOrDefaultAsync(cnn, Def(sql, param, transaction, commandTimeout, commandType, cancellationToken));
}
