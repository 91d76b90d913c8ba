/*
 * Holds the result of a visit operation; a non-null Code marks failure, otherwise Id and Created
 * describe the success.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class SalesActivityApi
{
    private sealed partial record RepArgs;

    internal sealed record VisitOutcome(Guid? Id, bool Created, string? Code, string? Message)
    {
        /// <summary>
        /// A Message with a null Code still counts as success.
        /// </summary>
        public bool Failed => Code is not null;
        public static VisitOutcome Fail(string code, string message) => new(null, false, code, message);
    }
}
