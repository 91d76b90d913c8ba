/*
 * Gates document submission by running the credit-control check and then the approval check,
 * returning the first non-null result.
 */
using System.Text.Json;
using System.Threading;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{

    // Callers that already hold a connection and transaction stay on them.
    static async Task<IResult?> CheckSubmitPolicyAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid docId, TalroriaUser? actor, bool confirmWarnings, CancellationToken ct,
        bool garage = false)
    {
        // A non-null result stops here, so approval runs only when credit control returns null;
        // the garage flag reaches only this check.
        if (await CheckCreditControlAsync(conn, tx, companyId, docId, actor, confirmWarnings, ct, garage)
            is { } creditBlocked)
        {
            return creditBlocked;
        }

        // The approval check's result, null included, becomes the overall result.
        return await CheckApprovalAsync(conn, tx, companyId, docId, actor, ct);
    }
}
