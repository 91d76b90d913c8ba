/*
 * Value records for code handling: an import mode, and a decision holding either a code or an
 * error result.
 */
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

internal readonly record struct ImportMode(bool Active, bool Migration = false)
{
    /// <summary>
    /// A plain bool converts to a mode that is never a migration.
    /// </summary>
    public static implicit operator ImportMode(bool active)
        => new(active, false);
}

internal readonly record struct CodeDecision(
    string? Code,
    IResult? Error = null,
    bool Generated = false,
    bool Taken = false,
    string? TakenMessage = null);
